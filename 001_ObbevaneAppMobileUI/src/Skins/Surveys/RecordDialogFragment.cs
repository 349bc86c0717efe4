using System;
using System.Collections.Generic;
using System.Linq;
using Android.App;
using Android.OS;
using Android.Support.V7.Widget;
using Android.Views;
using Android.Widget;
using Obbevan.eApp.Entities;
using Obbevan.eApp.Mobile.UI.Apps;
using Obbevan.eApp.Mobile.UI.Common;
using AlertDialog = Android.Support.V7.App.AlertDialog;

namespace Obbevan.eApp.Mobile.UI.Skins.Surveys
{
    /// <summary>
    /// Chooses the record to answer: one of the parent's records, or a new one named as the
    /// survey's record type asks: typed (Text), picked from RecordItems (List), or a date (Date,
    /// and DateTime with the time of day). DoneCallback gets an existing record with its position
    /// in Items, and a new name with -1.
    /// </summary>
    public class RecordDialogFragment : BaseDialogFragment
    {
        /// <summary>
        /// The same form QuestionFragment gives the record that it makes for today, so a date
        /// chosen here and that one read alike.
        /// </summary>
        private const string DateFormat = "MM/dd/yyyy";
        private const string DateTimeFormat = "MM/dd/yyyy hh:mm tt";

        private List<string> _items = new List<string>();
        private string _selectedItem;
        private DateTime _newRecordDate;

        private EditText _nameText;
        private Button _dateButton;

        /// <summary>
        /// Gets the chosen record's name and its position in Items, or a new name and -1.
        /// </summary>
        public Action<string, int> DoneCallback { get; set; }

        /// <summary>
        /// The names of the parent's records, in the order of the screen's own record list, so a
        /// position here is a position there. A new name chosen here is added at the end, as the
        /// screen adds its new record at the end of its list.
        /// </summary>
        public List<string> Items
        {
            set
            {
                _items = value?.ToList() ?? new List<string>();
                _selectedItem = null;
            }
        }

        /// <summary>
        /// The names offered for a new record of a List record type. It can be read because the
        /// container fills every write-only or unset property that it can resolve when the dialog
        /// is created, and it resolves any IList as an empty one: a set list must read back as
        /// set to be left alone.
        /// </summary>
        public IList<string> RecordItems { get; set; }

        public SurveyRecordType RecordType { get; set; }

        private bool IsDateType => RecordType == SurveyRecordType.Date || RecordType == SurveyRecordType.DateTime;

        public override Dialog OnCreateDialog(Bundle savedInstanceState)
        {
            var dialogView = Activity.LayoutInflater.Inflate(Resource.Layout.dialog_record, null);

            var recordAdapter = new SelectableListAdapter<string>(_items);
            recordAdapter.SelectedItem = _selectedItem;
            recordAdapter.ItemClick += (sender, e) => Choose(e.Item);
            var recordRecycler = dialogView.FindViewById<RecyclerView>(Resource.Id.recordRecycler);
            recordRecycler.SetLayoutManager(new ListLinearLayoutManager(Activity));
            recordRecycler.SetAdapter(recordAdapter);

            _nameText = dialogView.FindViewById<EditText>(Resource.Id.recordNameText);
            _nameText.Visibility = RecordType == SurveyRecordType.Text ? ViewStates.Visible : ViewStates.Gone;

            // A new dated record starts at now; the date can be changed in a picker, and a
            // DateTime record keeps the time of day that the dialog opened at.
            _newRecordDate = DateTime.Now;
            _dateButton = dialogView.FindViewById<Button>(Resource.Id.recordDateButton);
            _dateButton.Visibility = IsDateType ? ViewStates.Visible : ViewStates.Gone;
            _dateButton.Text = FormatDate(_newRecordDate);
            _dateButton.Click += (sender, e) => ShowDatePicker();

            var listAdapter = new SelectableListAdapter<string>(RecordType == SurveyRecordType.List ? RecordItems ?? new List<string>() : new List<string>());
            listAdapter.ItemClick += (sender, e) => Choose(e.Item);
            var listRecycler = dialogView.FindViewById<RecyclerView>(Resource.Id.recordItemsRecycler);
            listRecycler.Visibility = RecordType == SurveyRecordType.List ? ViewStates.Visible : ViewStates.Gone;
            listRecycler.SetLayoutManager(new ListLinearLayoutManager(Activity));
            listRecycler.SetAdapter(listAdapter);

            var builder = new AlertDialog.Builder(Activity)
                .SetTitle(Resource.String.survey_record_title)
                .SetView(dialogView)
                .SetNegativeButton(Android.Resource.String.Cancel, (sender, e) => { });

            // A List record is added by tapping one of its names, so only the typed and dated
            // kinds need the add button.
            if (RecordType != SurveyRecordType.List)
            {
                builder.SetPositiveButton(Resource.String.survey_record_add, (sender, e) =>
                {
                    var name = IsDateType ? FormatDate(_newRecordDate) : _nameText.Text?.Trim();
                    if (!string.IsNullOrEmpty(name))
                    {
                        Choose(name);
                    }
                });
            }

            return builder.Create();
        }

        public override void OnDestroyView()
        {
            base.OnDestroyView();
            _nameText = null;
            _dateButton = null;
        }

        /// <summary>
        /// A name that a listed record already has chooses that record rather than making a
        /// second one of the same name.
        /// </summary>
        private void Choose(string name)
        {
            var index = _items.IndexOf(name);
            if (index == -1)
            {
                _items.Add(name);
            }

            _selectedItem = name;
            Dismiss();
            DoneCallback?.Invoke(name, index);
        }

        private string FormatDate(DateTime date)
        {
            return date.ToString(RecordType == SurveyRecordType.DateTime ? DateTimeFormat : DateFormat);
        }

        private void ShowDatePicker()
        {
            // The picker's month counts from 0.
            new DatePickerDialog(Activity, (sender, e) =>
            {
                _newRecordDate = e.Date.Date + _newRecordDate.TimeOfDay;
                if (_dateButton != null)
                {
                    _dateButton.Text = FormatDate(_newRecordDate);
                }
            }, _newRecordDate.Year, _newRecordDate.Month - 1, _newRecordDate.Day).Show();
        }
    }
}
