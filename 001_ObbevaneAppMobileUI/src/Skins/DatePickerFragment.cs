/*
 * Edits a date and time held as the text of the static FromButton. Opening the dialog parses that
 * text, falling back to now, and shows the date on a button that opens a nested
 * DateDialogFragment. The dialog also sets hour, minute and second wheels, and AM/PM buttons whose
 * opacity marks the choice. The nested picker reports through DoneCallback into SetDate, which
 * updates _selectedDate. The result is built and written back to FromButton only in OnDestroy,
 * which reads controls that OnCreateDialog creates.
 */
using System;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Obbevan.eApp.Mobile.UI.Common;
using Object = Java.Lang.Object;

namespace Obbevan.eApp.Mobile.UI.Skins
{
    public class DatePickerFragment : BaseDialogFragment
    {
        private Button DateButton;
        private DateTime _selectedDate;
        /// <summary>
        /// Static, so it must be set before the dialog is shown; its text is both the starting
        /// value and where the result is written.
        /// </summary>
        public static Button FromButton;
        private NumberPicker hours;
        private NumberPicker minutes;
        private NumberPicker seconds;
        private Button AM;
        private Button PM;

        public override void OnActivityCreated(Bundle savedInstanceState)
        {
            base.OnActivityCreated(savedInstanceState);
        }

        public override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
        }

        public override Dialog OnCreateDialog(Bundle savedInstanceState)
        {
            View view = Activity.LayoutInflater.Inflate(Resource.Layout.parish_list_cell, null);

            DateButton = view.FindViewById<Button>(Resource.Id.date1);
            DateButton.Click += (a, b) =>
                                {
                                    var newFragment = new DateDialogFragment();

                                    newFragment.Arguments = new Bundle();
                                    // SetDate takes only a new day from this picker; the time
                                    // still comes from the wheels.
                                    newFragment.DoneCallback = SetDate;

                                    newFragment.Show(FragmentManager, "datePickerDialog");
                                };
            // d seeds both the date button and the time wheels below.
            DateTime d;
            try
            {
                d = DateTime.Parse(FromButton.Text);
                _selectedDate = d;
                DateButton.Text = $"{d.Month}/{d.Day}/{d.Year}";
            }
            catch
            {
                d = DateTime.Now;
                _selectedDate = d;
                DateButton.Text = $"{d.Month}/{d.Day}/{d.Year}";
            }

            AM = view.FindViewById<Button>(Resource.Id.Am);
            AM.Click += (a, b) =>
                                {
                                    AM.Alpha = 1.0f;
                                    PM.Alpha = 0.3f;
                                };
            PM = view.FindViewById<Button>(Resource.Id.pm);
            PM.Click += (a, b) =>
            {
                AM.Alpha = 0.3f;
                PM.Alpha = 1.0f;
            };

            // Only one button is dimmed here; OnDestroy treats AM at full opacity (1.0) as AM and
            // any other value as PM.
            if (d.Hour < 12)
            {
                PM.Alpha = 0.3f;
            }
            else
            {
                AM.Alpha = 0.3f;
            }

            hours = view.FindViewById<NumberPicker>(Resource.Id.hour);
            hours.MinValue = 1;
            hours.MaxValue = 12;
            hours.WrapSelectorWheel = true;
            // Converts 24-hour time to the 1–12 wheel: 0 and 12 both show 12, and 15 shows 3.
            hours.Value = d.Hour % 12 == 0 ? 12 : d.Hour % 12;

            minutes = view.FindViewById<NumberPicker>(Resource.Id.minute);
            minutes.MinValue = 0;
            minutes.MaxValue = 59;
            minutes.WrapSelectorWheel = true;
            minutes.Value = d.Minute;


            seconds = view.FindViewById<NumberPicker>(Resource.Id.second);
            seconds.MinValue = 0;
            seconds.MaxValue = 59;
            seconds.WrapSelectorWheel = true;
            seconds.Value = d.Second;

            // The OK button has no handler and only closes the dialog; the value is written in
            // OnDestroy.
            return new AlertDialog.Builder(Activity).SetPositiveButton(Resource.String.ok, (EventHandler<DialogClickEventArgs>)null).SetView(view).Create();
        }

        public override void OnDestroy()
        {
            base.OnDestroy();
            int year = _selectedDate.Year;
            int month = _selectedDate.Month;
            int day = _selectedDate.Day;
            int hour = 0;
            // Turns the 12-hour wheel back into 0–23: 12 AM gives 0, 12 PM gives 12, 3 PM gives
            // 15.
            if (AM.Alpha == 1.0f)
            {
                if (hours.Value == 12)
                {
                    hour = 0;
                }
                else
                {
                    hour = hours.Value;
                }
            }
            else
            {
                if (hours.Value == 12)
                {
                    hour = 12;
                }
                else
                {
                    hour = hours.Value + 12;
                }
            }
            int minute = minutes.Value;
            int second = seconds.Value;
            // Only the date part of _selectedDate is used; the time comes from the wheels.
            DateTime d = new DateTime(year, month, day, hour, minute, second);
            // This 12-hour text with its AM/PM marker is what DateTime.Parse reads when the dialog
            // next opens.
            FromButton.Text = d.ToString("MM/dd/yyyy hh:mm:ss tt");
        }

        private void SetDate(DateTime date)
        {
            DateButton.Text = $"{date.Month}/{date.Day}/{date.Year}";
            _selectedDate = date;
        }

        class DateDialogFragment : BaseDialogFragment
        {
            public Action<DateTime> DoneCallback;

            public override Dialog OnCreateDialog(Bundle savedInstanceState)
            {
                DateTime date;

                // The caller passes an empty Bundle, so there is no "dateTime" string to parse and
                // the picker opens on the current date.
                if (!DateTime.TryParse(Arguments.GetString("dateTime"), out date))
                {
                    date = DateTime.Now;
                }

                EventHandler<DatePickerDialog.DateSetEventArgs> dateCallback =
                    (sender, e) => DoneCallback(new DateTime(e.Date.Year, e.Date.Month, e.Date.Day, date.Hour, date.Minute, date.Second));

                // DatePickerDialog counts months from 0, so one is subtracted.
                return new DatePickerDialog(Activity, dateCallback, date.Year, date.Month - 1, date.Day);
            }
        }
    }
}
