/*
 * Shows a dialog for recording time against one form row and stores each recorded span as text in
 * that row's "_timer" field through the shared FormAdapter. OnCreateDialog builds up to four entry
 * modes, each gated by a TIMERSETTINGS flag: a live timer, manual start and end, hours back from
 * now, and a start plus hours and minutes. Entries have the form 'start|end|seconds|description'
 * and are joined with '·'. A running timer is stored as an open 'start|||description' entry, which
 * lets a reopened dialog resume it and lets SetDescription rewrite its text. All state lives in
 * static fields, so Position, FormAdapter and TIMERSETTINGS must be assigned before the dialog is
 * shown, and every instance shares the stopwatch and label.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.Graphics.Drawables;
using Android.OS;
using Android.Runtime;
using Android.Support.V4.App;
using Android.Util;
using Android.Views;
using Android.Webkit;
using Android.Widget;
using Fragment = Android.Support.V4.App.Fragment;
using Obbevan.eApp.Entities;
using Obbevan.eApp.Mobile.UI.Common;

namespace Obbevan.eApp.Mobile.UI.Skins
{
    /// <summary>
    /// The lifecycle overrides below only pass through to the base class, so all the work happens
    /// in OnCreateDialog and its handlers.
    /// </summary>
    public class TimerDialogFragment : BaseDialogFragment
    {
        public static string value = "";
        /// <summary>
        /// Index of the form row whose "_timer" field is read and written. It is also passed to the
        /// description picker as its "position" argument.
        /// </summary>
        public static int Position = 0;
        /// <summary>
        /// Per-field configuration that is read at every step: which entry modes are enabled and
        /// how descriptions are picked. Its DescriptionValue holds the description waiting for the
        /// next saved entry and is cleared after each save.
        /// </summary>
        public static TimerSettings TIMERSETTINGS = null;
        /// <summary>
        /// Static, so a timer started in one dialog keeps running after that dialog closes and is
        /// seen by the next instance. Its IsRunning also blocks switching to the manual or hourly
        /// mode.
        /// </summary>
        static Stopwatch stopWatch = new Stopwatch();
        /// <summary>
        /// Label that the UpdateTimer loop writes to; it is reassigned each time a dialog with the
        /// timer panel is built.
        /// </summary>
        static TextView TimerLabel = null;
        /// <summary>
        /// Adapter that holds the form rows. Besides the field text it carries TimerRunning and
        /// StartingTime, which the timer handlers set and read.
        /// </summary>
        public static FormAdapter FormAdapter = null;
        /// <summary>
        /// Set when the field already holds an open '|||' entry but the timer mode is disabled, so
        /// the dialog still offers the timer just long enough to stop it. It is cleared by the stop
        /// click.
        /// </summary>
        static bool HideTimer = false;
        /// <summary>
        /// Start of a resumed open entry, parsed from the field. While it differs from
        /// DateTime.MinValue, Time() measures from it instead of from the stopwatch, so the label
        /// shows the full span since the original start. UpdateTimer resets it to the default when
        /// its loop ends.
        /// </summary>
        public static DateTime ResumedStartTime;
        
        public override void OnActivityCreated(Bundle savedInstanceState)
        {
            base.OnActivityCreated(savedInstanceState);
        }
        public override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
        }

        /// <summary>
        /// Builds the view, wires each enabled mode, resumes any open timer entry and selects the
        /// first enabled mode as the visible one. Disabled modes have their type buttons hidden. It
        /// returns an AlertDialog whose only button, Close, has no handler, so that button just
        /// dismisses the dialog.
        /// </summary>
        public override Dialog OnCreateDialog(Bundle savedInstanceState)
        {
            base.OnCreateDialog(savedInstanceState);
            var v = Activity.LayoutInflater.Inflate(Resource.Layout.fragment_timer, null);
            var timerView = v.FindViewById<LinearLayout>(Resource.Id.timerView);
            var manualView = v.FindViewById<LinearLayout>(Resource.Id.manualView);
            var hourlyView = v.FindViewById<LinearLayout>(Resource.Id.hourlyView);
            var multiView = v.FindViewById<LinearLayout>(Resource.Id.multiView);

            var timer = v.FindViewById<Button>(Resource.Id.typeTimer);
            var manual = v.FindViewById<Button>(Resource.Id.typeManual);
            var hourly = v.FindViewById<Button>(Resource.Id.typeHourly);

            // Each type button shows its state through its top compound drawable: the chosen mode
            // gets its '_select' icon, the other two get plain icons, and only the matching panel
            // stays visible.
            timer.Click += (a, b) => {
                var img = this.Context.GetDrawable(Resource.Drawable.ic_action_type_timer_select);
                timer.SetCompoundDrawablesWithIntrinsicBounds(null, img, null, null);
                var img1 = this.Context.GetDrawable(Resource.Drawable.ic_action_type_manual);
                manual.SetCompoundDrawablesWithIntrinsicBounds(null, img1, null, null);
                var img2 = this.Context.GetDrawable(Resource.Drawable.ic_action_type_hourly);
                hourly.SetCompoundDrawablesWithIntrinsicBounds(null, img2, null, null);
                timerView.Visibility = ViewStates.Visible;
                manualView.Visibility = ViewStates.Gone;
                hourlyView.Visibility = ViewStates.Gone;
            };

            manual.Click += (a, b) => {
                // Switching away is refused while the shared stopwatch runs, so an open entry
                // cannot be abandoned without a stop click. The timer button itself needs no such
                // check.
                if (stopWatch.IsRunning)
                {
                    Toast.MakeText(this.Activity, "Please stop the timer before switching type", ToastLength.Short).Show();
                    return;
                }
                var img = this.Context.GetDrawable(Resource.Drawable.ic_action_type_timer);
                timer.SetCompoundDrawablesWithIntrinsicBounds(null, img, null, null);
                var img1 = this.Context.GetDrawable(Resource.Drawable.ic_action_type_manual_select);
                manual.SetCompoundDrawablesWithIntrinsicBounds(null, img1, null, null);
                var img2 = this.Context.GetDrawable(Resource.Drawable.ic_action_type_hourly);
                hourly.SetCompoundDrawablesWithIntrinsicBounds(null, img2, null, null);
                timerView.Visibility = ViewStates.Gone;
                manualView.Visibility = ViewStates.Visible;
                hourlyView.Visibility = ViewStates.Gone;
            };

            hourly.Click += (a, b) => {
                if (stopWatch.IsRunning)
                {
                    Toast.MakeText(this.Activity, "Please stop the timer before switching type", ToastLength.Short).Show();
                    return;
                }
                var img = this.Context.GetDrawable(Resource.Drawable.ic_action_type_timer);
                timer.SetCompoundDrawablesWithIntrinsicBounds(null, img, null, null);
                var img1 = this.Context.GetDrawable(Resource.Drawable.ic_action_type_manual);
                manual.SetCompoundDrawablesWithIntrinsicBounds(null, img1, null, null);
                var img2 = this.Context.GetDrawable(Resource.Drawable.ic_action_type_hourly_select);
                hourly.SetCompoundDrawablesWithIntrinsicBounds(null, img2, null, null);
                timerView.Visibility = ViewStates.Gone;
                manualView.Visibility = ViewStates.Gone;
                hourlyView.Visibility = ViewStates.Visible;
            };

            // A '|||' anywhere in the field means an entry was started and never stopped. The text
            // after the first '|||' is that entry's description, and it is loaded into
            // DescriptionValue so the picker opens on it; for example, 'S|||Call' gives 'Call'.
            var val = FormAdapter.GetFieldValue("_timer", Position);
            if (val == null) val = "";
            if (val.Contains("|||") == true && TIMERSETTINGS.HASTIMER == false)
            {
                HideTimer = true;
            }
            if (val.Contains("|||") == true)
            {
                TIMERSETTINGS.DescriptionValue = val.Split(new string[] { "|||" }, StringSplitOptions.None)[1];
            }
            // The timer panel is built when its mode is enabled or when an open entry must be
            // stopped.
            if (TIMERSETTINGS.HASTIMER == true || HideTimer)
            {
                TimerLabel = v.FindViewById<TextView>(Resource.Id.time);
                var description = v.FindViewById<Button>(Resource.Id.descriptionTimer);
                // Every mode builds its description button the same way: it is hidden when
                // SHOWDESCRIPTION is false, and otherwise it opens a DescriptionFieldFragment that
                // reports back through SetDescription.
                if (TIMERSETTINGS.SHOWDESCRIPTION == false)
                {
                    description.Visibility = ViewStates.Gone;
                }
                else
                {
                    // Text is read before the null check. A null DescriptionValue therefore yields
                    // null text, or empty text for Relationship, and SelectedItem stays null. For
                    // Relationship descriptions the stored '::::' separator is turned back into
                    // '·' before RelationshipItem.Parse sees the text.
                    description.Click += (a, b) => {
                        var text = TIMERSETTINGS.DescriptionValue;
                        if (TIMERSETTINGS.DescriptionValue == null) TIMERSETTINGS.DescriptionValue = "";
                        if (TIMERSETTINGS.DESCRIPTIONFIELDTYPE == "Relationship")
                        {
                            text = TIMERSETTINGS.DescriptionValue.Replace("::::", "·");
                        }
                        var editDescDialogFragment = new DescriptionFieldFragment
                        {
                            Arguments = new Bundle(),
                            DoneCallback = SetDescription,
                            FieldId = "_timer",
                            SelectedItem = (string.IsNullOrEmpty(text) ? null : RelationshipItem.Parse(text, true)) ,
                            SelectedItem_dd = text,
                            SkinId = TIMERSETTINGS.MODULEID + "987789" + TIMERSETTINGS.DESCRIPTIONMODULE,
                            DescType  = TIMERSETTINGS.DESCRIPTIONFIELDTYPE,
                            Value = text,
                            Items = TIMERSETTINGS.DESCRIPTIONITEMS,
                            SelectedRels = new Dictionary<int, RelationshipItem>()
                        };
                        // The row index travels to the picker in its arguments bundle under
                        // "position".
                        editDescDialogFragment.Arguments.PutInt("position", Position);
                        editDescDialogFragment.Show(FragmentManager, "relationshipListDialog");
                    };
                }
                var start = v.FindViewById<Button>(Resource.Id.startTimer);
                // Cleared at build time. The start click sets it and the stop click measures the
                // duration from it.
                FormAdapter.StartingTime = new DateTime();
                var newEntry = "";
                // This local hides the static field of the same name inside this method. It is
                // read once here for the resume check below; the start and stop handlers reread
                // the field on each click, because other modes and SetDescription may have changed
                // it since.
                string value = FormAdapter.GetFieldValue("_timer", Position);
                start.Click += (a, b) => {
                    // The button text is the only record of which action a click means, so the
                    // stop branch runs whenever the text reads anything other than 'Start'.
                    if (start.Text == "Start")
                    {
                        FormAdapter.TimerRunning = true;
                        value = FormAdapter.GetFieldValue("_timer", Position);
                        if (value == null) value = "";
                        newEntry = "";
                        var update = false;
                        // Resume path: the open entry is taken to be the last '·' segment. Its '¬'
                        // marks are removed, and the part before the first '|' is parsed as the
                        // original start so that counting continues from it. No new entry is
                        // written.
                        if (value.Contains("|||") == true)
                        {
                            update = true;
                            var all = value.Split('·').ToList();
                            FormAdapter.StartingTime = DateTime.Parse(all.Last().Replace("¬", "").Split('|')[0]);
                            ResumedStartTime = FormAdapter.StartingTime;
                        }
                        else {
                            FormAdapter.StartingTime = DateTime.Now;
                            newEntry = "·" + FormAdapter.StartingTime.ToString("yyyy-MM-dd HH:mm:ss") + "|||" + TIMERSETTINGS.DescriptionValue;
                        }
                        var add = value + newEntry;
                        // A '¬' is written only while the field contains none. On resume it goes
                        // in front of the last segment through Replace, which prefixes every
                        // occurrence of that text in the field. On a fresh start '·¬' goes before
                        // the new entry, so an empty field becomes '·¬·S|||description'.
                        if (value.Contains('¬') == false)
                        {
                            if (update == true)
                            {
                                var all = add.Split('·').ToList();
                                // A trailing '·' leaves an empty last segment; it is dropped so
                                // that the real last entry is the one marked.
                                if (all.Last() == "") all.RemoveAt(all.Count - 1);
                                var last = all.Last();
                                value = value.Replace(last, "¬" + last);
                                add = value;
                            }
                            else {
                                add = value + "·¬" + newEntry;
                            }
                        }
                        FormAdapter.SetFieldValue(add, Position);
                        start.Text = "Stop";
                        // Start has no effect on a Stopwatch that is already running, so a resumed
                        // dialog keeps the existing count. UpdateTimer then begins refreshing
                        // TimerLabel once a second.
                        stopWatch.Start();
                        UpdateTimer();
                    }
                    else {
                        FormAdapter.TimerRunning = false;
                        var stopTime = DateTime.Now;
                        value = FormAdapter.GetFieldValue("_timer", Position);
                        // The duration is measured from FormAdapter.StartingTime rather than from
                        // the stopwatch, so a resumed timer records the whole span since its
                        // stored start.
                        var ts = stopTime - FormAdapter.StartingTime;
                        // Closing the entry turns every '|||' into '|stop|seconds|' and keeps the
                        // description after it. Seconds are the text before the first '.', so a
                        // span of 125.73 seconds is stored as 125.
                        value = value.Replace("|||", "|" + stopTime.ToString("yyyy-MM-dd HH:mm:ss") + "|" + ts.TotalSeconds.ToString().Split('.')[0] + "|");
                        TIMERSETTINGS.DescriptionValue = "";
                        FormAdapter.SetFieldValue(value, Position);
                        start.Text = "Start";
                        stopWatch.Stop();
                        // After stopping a timer that was shown only because of an open entry, the
                        // timer panel is hidden and the manual or hourly panel takes over, with
                        // manual tried first.
                        if (HideTimer == true)
                        {
                            HideTimer = false;
                            timerView.Visibility = ViewStates.Gone;
                            if (TIMERSETTINGS.HASMANUAL == true)
                            {
                                var img1 = this.Context.GetDrawable(Resource.Drawable.ic_action_type_manual_select);
                                manual.SetCompoundDrawablesWithIntrinsicBounds(null, img1, null, null);
                                manualView.Visibility = ViewStates.Visible;
                                hourlyView.Visibility = ViewStates.Gone;
                            }
                            else if (TIMERSETTINGS.HASHOURLY == true)
                            {
                                var img2 = this.Context.GetDrawable(Resource.Drawable.ic_action_type_hourly_select);
                                hourly.SetCompoundDrawablesWithIntrinsicBounds(null, img2, null, null);
                                manualView.Visibility = ViewStates.Gone;
                                hourlyView.Visibility = ViewStates.Visible;
                            }
                        }
                    }
                };
                // If the field held an open entry when the dialog was built, a programmatic Start
                // click resumes it. Otherwise the shared stopwatch is stopped so that no leftover
                // count keeps running.
                if (value != null)
                {
                    if (value.Contains("|||"))
                    {
                        start.PerformClick();
                    }
                    else
                    {
                        stopWatch.Stop();
                    }
                }
                else
                {
                    stopWatch.Stop();
                }
                // The timer type button stays hidden, so this mode cannot be picked again once the
                // entry is stopped.
                if (HideTimer)
                {
                    timer.Visibility = ViewStates.Gone;
                }
            }
            else
            {
                // Only the type button is hidden here; panel visibility is settled by the final
                // selection below.
                timer.Visibility = ViewStates.Gone;
            }
            if (TIMERSETTINGS.HASMANUAL == true)
            {
                var startTime = v.FindViewById<Button>(Resource.Id.startDate);
                var endTime = v.FindViewById<Button>(Resource.Id.endDate);
                var saveDate = v.FindViewById<Button>(Resource.Id.saveDate);
                var description = v.FindViewById<Button>(Resource.Id.descriptionManual);
                if (TIMERSETTINGS.SHOWDESCRIPTION == false)
                {
                    description.Visibility = ViewStates.Gone;
                }
                else
                {
                    description.Click += (a, b) => {
                        var text = TIMERSETTINGS.DescriptionValue;
                        if (TIMERSETTINGS.DescriptionValue == null) TIMERSETTINGS.DescriptionValue = "";
                        if (TIMERSETTINGS.DESCRIPTIONFIELDTYPE == "Relationship")
                        {
                            text = TIMERSETTINGS.DescriptionValue.Replace("::::", "·");
                        }
                        var editDescDialogFragment = new DescriptionFieldFragment
                        {
                            Arguments = new Bundle(),
                            DoneCallback = SetDescription,
                            FieldId = "_timer",
                            SelectedItem = (string.IsNullOrEmpty(text) ? null : RelationshipItem.Parse(text, true)),
                            SelectedItem_dd = text,
                            SkinId = TIMERSETTINGS.MODULEID + "987789" + TIMERSETTINGS.DESCRIPTIONMODULE,
                            DescType = TIMERSETTINGS.DESCRIPTIONFIELDTYPE,
                            Value = text,
                            Items = TIMERSETTINGS.DESCRIPTIONITEMS,
                            SelectedRels = new Dictionary<int, RelationshipItem>()
                        };
                        editDescDialogFragment.Arguments.PutInt("position", Position);
                        editDescDialogFragment.Show(FragmentManager, "relationshipListDialog");
                    };
                }

                // The static FromButton is assigned just before each Show, so it refers to
                // whichever date button was tapped last. The save handler later reads the chosen
                // value back from that button's Text.
                startTime.Click += (a, b) => {
                    DatePickerFragment.FromButton = startTime;
                    DatePickerFragment frag = new DatePickerFragment();
                    frag.Show(FragmentManager, "timerDialog");
                };

                endTime.Click += (a, b) => {
                    DatePickerFragment.FromButton = endTime;
                    DatePickerFragment frag = new DatePickerFragment();
                    frag.Show(FragmentManager, "timerDialog");
                };

                saveDate.Click += (a, b) => {
                    var startD = false;
                    DateTime startDate = DateTime.Now;
                    // Each button's text goes through DateTime.Parse. A label that fails to parse
                    // has its exception swallowed and leaves its flag false, so both dates must be
                    // picked before anything is saved.
                    try { startDate = DateTime.Parse(startTime.Text); startD = true; }
                    catch { }
                    var endD = false;
                    DateTime endDate = DateTime.Now;
                    try { endDate = DateTime.Parse(endTime.Text); endD = true; }
                    catch { }
                    if (startD && endD)
                    {
                        // An end before the start is not rejected and yields a negative duration.
                        // The full TotalSeconds text is stored here, fraction included, unlike the
                        // timer's whole seconds.
                        var ta = endDate - startDate;
                        // The labels return to their placeholders, so the next save needs fresh
                        // picks.
                        startTime.Text = "Start Time";
                        endTime.Text = "End Time";
                        var str = "";
                        str = startDate.ToString("yyyy-MM-dd HH:mm:ss") + "|" + endDate.ToString("yyyy-MM-dd HH:mm:ss") + "|" + ta.TotalSeconds.ToString() + "|" + TIMERSETTINGS.DescriptionValue;
                        // The pending description is used up by this entry.
                        TIMERSETTINGS.DescriptionValue = "";
                        var value = FormAdapter.GetFieldValue("_timer", Position);
                        if (value == null) value = "";
                        // A closed entry is appended after '·'. When the field has no '¬' yet,
                        // '·¬' is appended instead, so an empty field and a one-hour span give
                        // '·¬S|E|3600|desc'.
                        string add = value + "·" + str;
                        if (value.Contains('¬') == false)
                        {
                            add = value + "·¬" + str;
                        }
                        FormAdapter.SetFieldValue(add, Position);
                    }
                    else
                    {
                        Toast.MakeText(this.Activity, "Please enter a start and end time", ToastLength.Short).Show();
                    }
                };

            }
            else
            {
                // A disabled mode loses only its type button. Its panel is hidden by the final
                // selection whenever some other mode is enabled.
                manual.Visibility = ViewStates.Gone;
            }

            if (TIMERSETTINGS.HASHOURLY == true)
            {
                var hour = v.FindViewById<EditText>(Resource.Id.hourlyHours);
                var saveHour = v.FindViewById<Button>(Resource.Id.hourlyDate);
                var description = v.FindViewById<Button>(Resource.Id.descriptionHourly);
                if (TIMERSETTINGS.SHOWDESCRIPTION == false)
                {
                    description.Visibility = ViewStates.Gone;
                }
                else
                {
                    description.Click += (a, b) => {
                        var text = TIMERSETTINGS.DescriptionValue;
                        if (TIMERSETTINGS.DescriptionValue == null) TIMERSETTINGS.DescriptionValue = "";
                        if (TIMERSETTINGS.DESCRIPTIONFIELDTYPE == "Relationship")
                        {
                            text = TIMERSETTINGS.DescriptionValue.Replace("::::", "·");
                        }
                        var editDescDialogFragment = new DescriptionFieldFragment
                        {
                            Arguments = new Bundle(),
                            DoneCallback = SetDescription,
                            FieldId = "_timer",
                            SelectedItem = (string.IsNullOrEmpty(text) ? null : RelationshipItem.Parse(text, true)),
                            SelectedItem_dd = text,
                            SkinId = TIMERSETTINGS.MODULEID + "987789" + TIMERSETTINGS.DESCRIPTIONMODULE,
                            DescType = TIMERSETTINGS.DESCRIPTIONFIELDTYPE,
                            Value = text,
                            Items = TIMERSETTINGS.DESCRIPTIONITEMS,
                            SelectedRels = new Dictionary<int, RelationshipItem>()
                        };
                        editDescDialogFragment.Arguments.PutInt("position", Position);
                        editDescDialogFragment.Show(FragmentManager, "relationshipListDialog");
                    };
                }

                saveHour.Click += (a, b) => {
                    Double hoursBack = 0;
                    // TryParse accepts fractional hours: 1.5 sets the start 90 minutes before now
                    // and stores 5400 seconds. Convert.ToInt32 rounds the seconds to the nearest
                    // whole number.
                    if (Double.TryParse(hour.Text, out hoursBack))
                    {
                        DateTime endDate = DateTime.Now;
                        DateTime startDate = endDate.AddHours(-hoursBack);
                        var ta = endDate - startDate;
                        var str = "";
                        int toSeconds = Convert.ToInt32(ta.TotalSeconds);
                        str = startDate.ToString("yyyy-MM-dd HH:mm:ss") + "|" + endDate.ToString("yyyy-MM-dd HH:mm:ss") + "|" + toSeconds.ToString() + "|" + TIMERSETTINGS.DescriptionValue;
                        TIMERSETTINGS.DescriptionValue = "";
                        var value = FormAdapter.GetFieldValue("_timer", Position);
                        if (value == null) value = "";
                        string add = value + "·" + str;
                        if (value.Contains('¬') == false)
                        {
                            add = value + "·¬" + str;
                        }
                        FormAdapter.SetFieldValue(add, Position);
                        // The hours box is cleared only after a successful save, so a rejected
                        // entry stays available for editing.
                        hour.Text = "";
                    }
                    else {
                        Toast.MakeText(this.Activity, "Enter the number of hours", ToastLength.Short).Show();
                    }
                };
            }
            else
            {
                hourly.Visibility = ViewStates.Gone;
            }

            // Start date plus hours and minutes. This mode has no type button, and its panel is
            // shown only when no other mode is enabled.
            if (TIMERSETTINGS.HASCOMPLETE == true)
            {
                var startDateTime = v.FindViewById<Button>(Resource.Id.startDateTile);
                var hours = v.FindViewById<TextView>(Resource.Id.hoursTileText);
                var minutes = v.FindViewById<TextView>(Resource.Id.minutesTileText);
                var saveDateTime = v.FindViewById<Button>(Resource.Id.saveDateTile);
                var description = v.FindViewById<Button>(Resource.Id.descriptionComplete);
                if (TIMERSETTINGS.SHOWDESCRIPTION == false)
                {
                    description.Visibility = ViewStates.Gone;
                }
                else
                {
                    description.Click += (a, b) => {
                        var text = TIMERSETTINGS.DescriptionValue;
                        if (TIMERSETTINGS.DescriptionValue == null) TIMERSETTINGS.DescriptionValue = "";
                        if (TIMERSETTINGS.DESCRIPTIONFIELDTYPE == "Relationship")
                        {
                            text = TIMERSETTINGS.DescriptionValue.Replace("::::", "·");
                        }
                        var editDescDialogFragment = new DescriptionFieldFragment
                        {
                            Arguments = new Bundle(),
                            DoneCallback = SetDescription,
                            FieldId = "_timer",
                            SelectedItem = (string.IsNullOrEmpty(text) ? null : RelationshipItem.Parse(text, true)),
                            SelectedItem_dd = text,
                            SkinId = TIMERSETTINGS.MODULEID + "987789" + TIMERSETTINGS.DESCRIPTIONMODULE,
                            DescType = TIMERSETTINGS.DESCRIPTIONFIELDTYPE,
                            Value = text,
                            Items = TIMERSETTINGS.DESCRIPTIONITEMS,
                            SelectedRels = new Dictionary<int, RelationshipItem>()
                        };
                        editDescDialogFragment.Arguments.PutInt("position", Position);
                        editDescDialogFragment.Show(FragmentManager, "relationshipListDialog");
                    };
                }

                startDateTime.Click += (a, b) => {
                    DatePickerFragment.FromButton = startDateTime;
                    DatePickerFragment frag = new DatePickerFragment();
                    frag.Show(FragmentManager, "timerDialog");
                };

                saveDateTime.Click += (a, b) => {
                    var startD = false;
                    DateTime startDate = DateTime.Now;
                    try { startDate = DateTime.Parse(startDateTime.Text); startD = true; }
                    catch { }
                    var endD = false;
                    // The end begins at the parsed start, or at now if parsing failed, and is
                    // shifted by both boxes. Convert.ToInt32 throws on an empty or non-integer
                    // box, so both hours and minutes must hold whole numbers. A start of 09:00
                    // with 2 and 30 gives an end of 11:30 and 9000 seconds.
                    DateTime endDate = startDate;
                    try
                    {
                        endDate = endDate.AddHours(Convert.ToInt32(hours.Text)).AddMinutes(Convert.ToInt32(minutes.Text));
                        endD = true;
                    }
                    catch { }
                    if (startD && endD)
                    {
                        var ta = endDate - startDate;
                        startDateTime.Text = "Start Date/Time";
                        hours.Text = "";
                        minutes.Text = "";
                        string str = "";
                        str = startDate.ToString("yyyy-MM-dd HH:mm:ss") + "|" + endDate.ToString("yyyy-MM-dd HH:mm:ss") + "|" + ta.TotalSeconds.ToString() + "|" + TIMERSETTINGS.DescriptionValue;
                        TIMERSETTINGS.DescriptionValue = "";
                        var value = FormAdapter.GetFieldValue("_timer", Position);
                        if (value == null) value = "";
                        string add = value + "·" + str;
                        if (value.Contains('¬') == false)
                        {
                            add = value + "·¬" + str;
                        }
                        FormAdapter.SetFieldValue(add, Position);
                    }
                    else
                    {
                        Toast.MakeText(this.Activity, "Please enter a start date and time, hours, and/or minutes.", ToastLength.Short).Show();
                    }
                };
            }
            // The first enabled mode in the order timer, manual, hourly, complete is selected when
            // the dialog opens. multiView is hidden in every branch except the last.
            if (TIMERSETTINGS.HASTIMER == true || HideTimer)
            {
                var img = this.Context.GetDrawable(Resource.Drawable.ic_action_type_timer_select);
                timer.SetCompoundDrawablesWithIntrinsicBounds(null, img, null, null);
                timerView.Visibility = ViewStates.Visible;
                manualView.Visibility = ViewStates.Gone;
                hourlyView.Visibility = ViewStates.Gone;
                multiView.Visibility = ViewStates.Gone;
            }
            else if (TIMERSETTINGS.HASMANUAL == true)
            {
                var img1 = this.Context.GetDrawable(Resource.Drawable.ic_action_type_manual_select);
                manual.SetCompoundDrawablesWithIntrinsicBounds(null, img1, null, null);
                timerView.Visibility = ViewStates.Gone;
                manualView.Visibility = ViewStates.Visible;
                hourlyView.Visibility = ViewStates.Gone;
                multiView.Visibility = ViewStates.Gone;
            }
            else if (TIMERSETTINGS.HASHOURLY == true)
            {
                var img2 = this.Context.GetDrawable(Resource.Drawable.ic_action_type_hourly_select);
                hourly.SetCompoundDrawablesWithIntrinsicBounds(null, img2, null, null);
                timerView.Visibility = ViewStates.Gone;
                manualView.Visibility = ViewStates.Gone;
                hourlyView.Visibility = ViewStates.Visible;
                multiView.Visibility = ViewStates.Gone;
            }
            else if (TIMERSETTINGS.HASCOMPLETE == true)
            {
                timerView.Visibility = ViewStates.Gone;
                manualView.Visibility = ViewStates.Gone;
                hourlyView.Visibility = ViewStates.Gone;
                multiView.Visibility = ViewStates.Visible;
            }
            return new AlertDialog.Builder(Activity).SetPositiveButton(Resource.String.close, (EventHandler<DialogClickEventArgs>)null).SetView(v).Create();
        }
        /// <summary>
        /// Callback from DescriptionFieldFragment. The new text always becomes the pending
        /// description. If an entry is open, everything after the first '|||' is replaced, so
        /// 'S|||Old' becomes 'S|||New'. Without an open entry the field is left alone, and the next
        /// saved entry picks the text up.
        /// </summary>
        void SetDescription(string val)
        {
            TIMERSETTINGS.DescriptionValue = val;
            var value = FormAdapter.GetFieldValue("_timer", Position);
            if (value == null) value = "";
            if (value.Contains("|||"))
            {
                var parts = value.Split(new string[] { "|||" }, StringSplitOptions.None);
                string start = parts[0];
                string end = parts[1];
                value = start + "|||" + val;
                FormAdapter.SetFieldValue(value, Position);
            }
        }
        /// <summary>
        /// Formats elapsed time from TimeSpan.ToString, which produces [d.]hh:mm:ss[.fffffff], and
        /// splits on '.' to drop the fraction. With three parts the day count is kept, so
        /// '1.02:03:04.5' becomes '1.02:03:04', while '00:01:05.5' becomes '00:01:05'.
        /// </summary>
        string Time()
        {
            string time = "00:00:00";
            if (ResumedStartTime != DateTime.MinValue)
            {
                time = (DateTime.Now - ResumedStartTime).ToString();
            }
            else {
                time = stopWatch.Elapsed.ToString();
            }
            var parts = time.Split('.');
            if (parts.Length > 2)
            {
                time = parts[0] + "." + parts[1];
            }
            else {
                time = parts[0];
            }
            return time;
        }

        /// <summary>
        /// Async void loop that reschedules itself: it writes the label and, while the stopwatch
        /// runs, waits one second and calls itself again. A stop is noticed on the next tick, up to
        /// about a second later. The stopwatch and ResumedStartTime are then reset, so the label
        /// falls back to 00:00:00.
        /// </summary>
        async void UpdateTimer()
        {
            TimerLabel.Text = Time();
            if (stopWatch.IsRunning)
            {
                await Task.Delay(1000);
                UpdateTimer();
            }
            else
            {
                stopWatch.Reset();
                ResumedStartTime = new DateTime();
                TimerLabel.Text = Time();
            }
        }
    }
}
