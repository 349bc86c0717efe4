using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Android.Content;
using Android.Graphics;
using Android.Support.V4.App;
using Android.Support.V7.Widget;
using Android.Views;
using Android.Widget;
using Autofac;
using Obbevan.eApp.Entities;
using Obbevan.eApp.Mobile.UI.Common;
using Obbevan.eApp.Mobile.UI.Skins.Mobapps;
using Obbevan.eApp.Mobile.UI.Utils;
using Obbevan.eApp.Services;
using AlertDialog = Android.Support.V7.App.AlertDialog;
using SizeF = System.Drawing.SizeF;

namespace Obbevan.eApp.Mobile.UI.Skins
{
    /// <summary>
    /// The rows of a form, one a field: its label, then its value shown and entered as the field's
    /// type asks. Text is typed, lists are chosen in a dialog, a switch is tapped, dates and times
    /// are picked with DatePickerFragment and a timer gets its entries from TimerDialogFragment.
    /// Values are the strings that a record's Values hold, keyed by field id, as the server sends
    /// and takes them: dates "yyyy-MM-dd", date-times "yyyy-MM-dd HH:mm:ss", times "HH:mm:ss",
    /// switches "true" or "false", a multi-select list its items joined by '·', an owner,
    /// reference or relationship item "id·name" once chosen here (the server sends the bare id,
    /// whose name is then looked up), a timer the entries that TimerDialogFragment writes. The
    /// survey's module fields use the same rows, so everything here comes from the rows' views and
    /// the container; the owner form may be null.
    /// </summary>
    public class FormAdapter : RecyclerView.Adapter
    {
        /// <summary>
        /// TimerDialogFragment asks for the timer field at its position by this id, whatever the
        /// field's own id is.
        /// </summary>
        private const string TimerFieldId = "_timer";
        private const string DateFormat = "yyyy-MM-dd";
        private const string DateTimeFormat = "yyyy-MM-dd HH:mm:ss";
        private const string TimeFormat = "HH:mm:ss";
        private const char Separator = '·';
        private const float PictureSize = 256;

        private readonly IList<FieldInfo> _fields;
        private readonly int _skinId;
        private readonly BaseMobappFragment _owner;
        // Owner, reference and relationship items by field id, read once per form.
        private readonly Dictionary<string, IList<ParsableLegacyEntity>> _choices = new Dictionary<string, IList<ParsableLegacyEntity>>();
        // Names of the items that values hold as bare ids, by "fieldId·id"; each is asked for once.
        private readonly Dictionary<string, string> _names = new Dictionary<string, string>();
        private readonly HashSet<string> _lookups = new HashSet<string>();
        private readonly Dictionary<string, Bitmap> _pictures = new Dictionary<string, Bitmap>();
        private readonly Dictionary<string, TimerSettings> _timerSettings = new Dictionary<string, TimerSettings>();
        private IDictionary<string, string> _fieldValues = new Dictionary<string, string>();
        private bool _readOnly;
        private bool _timerRunning;
        private Context _context;
        private IMobappService _service;
        private IMobappProvider _provider;

        public FormAdapter(IList<FieldInfo> fields, int skinId, BaseMobappFragment owner)
        {
            _fields = fields ?? new List<FieldInfo>();
            _skinId = skinId;
            _owner = owner;
        }

        /// <summary>
        /// Raised after the user changed a value.
        /// </summary>
        public event EventHandler ValueChanged;

        /// <summary>
        /// The values shown and edited, the bound record's own dictionary. Null (a record whose
        /// values never arrived) shows an empty form.
        /// </summary>
        public IDictionary<string, string> FieldValues
        {
            get => _fieldValues;
            set => _fieldValues = value ?? new Dictionary<string, string>();
        }

        /// <summary>
        /// Shows every value without letting it change.
        /// </summary>
        public bool READONLY
        {
            get => _readOnly;
            set
            {
                _readOnly = value;
                NotifyDataSetChanged();
            }
        }

        /// <summary>
        /// When the running timer entry started; TimerDialogFragment keeps it here between its
        /// dialogs.
        /// </summary>
        public DateTime StartingTime { get; set; }

        /// <summary>
        /// Set by TimerDialogFragment while its stopwatch runs; the timer's row says so.
        /// </summary>
        public bool TimerRunning
        {
            get => _timerRunning;
            set
            {
                _timerRunning = value;
                NotifyDataSetChanged();
            }
        }

        public override int ItemCount => _fields.Count;

        /// <summary>
        /// The value of the field fieldId; TimerDialogFragment's "_timer" names the timer field at
        /// position. Null when the field has no value.
        /// </summary>
        public string GetFieldValue(string fieldId, int position)
        {
            var field = FieldAt(position);
            var id = field != null && fieldId == TimerFieldId ? field.Id : fieldId;
            return id != null && _fieldValues.TryGetValue(id, out var value) ? value : null;
        }

        /// <summary>
        /// Sets the value of the field at position, as the user's own change.
        /// </summary>
        public void SetFieldValue(string value, int position)
        {
            var field = FieldAt(position);
            if (field == null)
            {
                return;
            }

            _fieldValues[field.Id] = value;
            NotifyItemChanged(position);
            ValueChanged?.Invoke(this, EventArgs.Empty);
        }

        public override RecyclerView.ViewHolder OnCreateViewHolder(ViewGroup parent, int viewType)
        {
            if (_service == null)
            {
                _context = parent.Context;
                var container = ((MainApplication)((Android.App.Activity)parent.Context).Application).Container;
                _service = container.Resolve<IMobappService>();
                _provider = container.Resolve<IMobappProvider>();
            }

            var holder = new FieldViewHolder(LayoutInflater.FromContext(parent.Context).Inflate(Resource.Layout.form_field_item, parent, false));
            holder.Text.TextChanged += (sender, e) => OnTextEdited(holder, holder.Text);
            holder.Secret.TextChanged += (sender, e) => OnTextEdited(holder, holder.Secret);
            holder.Button.Click += (sender, e) => OnButtonClick(holder);
            holder.Button.TextChanged += (sender, e) => OnDatePicked(holder);
            holder.Switch.CheckedChange += (sender, e) => OnSwitchTapped(holder, e.IsChecked);
            return holder;
        }

        public override void OnBindViewHolder(RecyclerView.ViewHolder viewHolder, int position)
        {
            var holder = (FieldViewHolder)viewHolder;
            holder.Field = _fields[position];
            holder.Binding = true;
            try
            {
                Bind(holder, holder.Field, position);
            }
            finally
            {
                holder.Binding = false;
            }
        }

        private void Bind(FieldViewHolder holder, FieldInfo field, int position)
        {
            var context = holder.ItemView.Context;
            var value = GetFieldValue(field.Id, position);
            var editable = !_readOnly && !field.ReadOnly;

            holder.Label.Text = field.Required ? field.Label + " *" : field.Label;
            holder.Label.Visibility = string.IsNullOrEmpty(field.Label) ? ViewStates.Gone : ViewStates.Visible;
            foreach (var view in holder.Values)
            {
                view.Visibility = ViewStates.Gone;
            }

            switch (field.Type)
            {
                case FieldType.MessageBox:
                    holder.Message.Text = field.MSG;
                    holder.Message.Visibility = ViewStates.Visible;
                    break;
                case FieldType.Password:
                    ShowText(holder.Secret, value, editable);
                    break;
                case FieldType.Switch:
                    holder.Switch.Checked = IsOn(value);
                    holder.Switch.Text = context.GetString(holder.Switch.Checked ? Resource.String.mobapp_yes : Resource.String.mobapp_no);
                    holder.Switch.Enabled = editable;
                    holder.Switch.Visibility = ViewStates.Visible;
                    break;
                case FieldType.Date:
                case FieldType.DateTime:
                case FieldType.Time:
                case FieldType.SingleSelectList:
                case FieldType.RadioList:
                case FieldType.MultiSelectList:
                case FieldType.Owner:
                case FieldType.Reference:
                case FieldType.Relationship:
                case FieldType.Timer:
                    holder.Button.Text = ButtonText(context, field, value, position);
                    holder.Button.Hint = context.GetString(Resource.String.mobapp_choose);
                    holder.Button.Enabled = editable;
                    holder.Button.Visibility = ViewStates.Visible;
                    break;
                case FieldType.Image:
                case FieldType.Signature:
                    holder.Value.Text = string.IsNullOrEmpty(value)
                        ? context.GetString(field.Type == FieldType.Signature ? Resource.String.mobapp_no_signature : Resource.String.mobapp_no_picture)
                        : System.IO.Path.GetFileName(value);
                    holder.Value.Visibility = ViewStates.Visible;
                    ShowPicture(holder, value, position);
                    break;
                case FieldType.NotesLog:
                case FieldType.HTML:
                case FieldType.PLI:
                case FieldType.TeamMembers:
                    // Kept by the server in forms of their own; the row only shows them.
                    holder.Value.Text = value;
                    holder.Value.Visibility = ViewStates.Visible;
                    break;
                default:
                    ShowText(holder.Text, value, editable);
                    break;
            }
        }

        private static void ShowText(EditText text, string value, bool editable)
        {
            text.Text = value;
            text.Enabled = editable;
            text.Visibility = ViewStates.Visible;
        }

        private string ButtonText(Context context, FieldInfo field, string value, int position)
        {
            switch (field.Type)
            {
                case FieldType.MultiSelectList:
                    return string.Join(", ", SplitList(value));
                case FieldType.Owner:
                case FieldType.Reference:
                case FieldType.Relationship:
                    return ItemName(field, value, position);
                case FieldType.Timer:
                    return TimerText(context, value, position);
                default:
                    return value;
            }
        }

        private void OnTextEdited(FieldViewHolder holder, EditText text)
        {
            if (holder.Binding || holder.Field == null)
            {
                return;
            }

            // Typing does not rebind the row, so the text field keeps its place.
            _fieldValues[holder.Field.Id] = text.Text;
            ValueChanged?.Invoke(this, EventArgs.Empty);
        }

        private void OnSwitchTapped(FieldViewHolder holder, bool isChecked)
        {
            if (holder.Binding || holder.Field == null)
            {
                return;
            }

            SetFieldValue(isChecked ? "true" : "false", holder.AdapterPosition);
        }

        /// <summary>
        /// DatePickerFragment writes the picked date and time into the button that opened it, as
        /// "MM/dd/yyyy hh:mm:ss tt" in the phone's culture; the field keeps it in its own format.
        /// </summary>
        private void OnDatePicked(FieldViewHolder holder)
        {
            var field = holder.Field;
            if (holder.Binding || field == null || !IsDateField(field))
            {
                return;
            }

            if (!DateTime.TryParse(holder.Button.Text, out var date))
            {
                return;
            }

            var format = field.Type == FieldType.Date ? DateFormat : field.Type == FieldType.Time ? TimeFormat : DateTimeFormat;
            var value = date.ToString(format, CultureInfo.InvariantCulture);
            if (value == GetFieldValue(field.Id, holder.AdapterPosition))
            {
                // The picker closed on the date it opened with: the button shows it as before.
                NotifyItemChanged(holder.AdapterPosition);
            }
            else
            {
                SetFieldValue(value, holder.AdapterPosition);
            }
        }

        private async void OnButtonClick(FieldViewHolder holder)
        {
            var field = holder.Field;
            var position = holder.AdapterPosition;
            if (field == null || position < 0 || _readOnly || field.ReadOnly)
            {
                return;
            }

            var context = holder.ItemView.Context;
            switch (field.Type)
            {
                case FieldType.Date:
                case FieldType.DateTime:
                case FieldType.Time:
                    // The picker starts at the date the button shows, and writes the picked one
                    // back to it when it closes.
                    DatePickerFragment.FromButton = holder.Button;
                    new DatePickerFragment().Show(FragmentManagerOf(context), "datePickerDialog");
                    break;
                case FieldType.SingleSelectList:
                case FieldType.RadioList:
                    var items = ItemsOf(field);
                    ShowChoices(context, field, items, index => SetFieldValue(index >= 0 ? items[index] : string.Empty, position));
                    break;
                case FieldType.MultiSelectList:
                    ShowMultipleChoices(context, field, position);
                    break;
                case FieldType.Owner:
                case FieldType.Reference:
                case FieldType.Relationship:
                    holder.Button.Enabled = false;
                    IList<ParsableLegacyEntity> choices;
                    try
                    {
                        choices = await ChoicesAsync(field);
                    }
                    finally
                    {
                        holder.Button.Enabled = true;
                    }

                    ShowChoices(context, field, choices.Select(c => c.Name ?? c.Id.ToString()).ToList(),
                        index => SetFieldValue(index >= 0 ? choices[index].ToString() : string.Empty, position));
                    break;
                case FieldType.Timer:
                    // TimerDialogFragment works on its statics, set before it shows.
                    TimerDialogFragment.FormAdapter = this;
                    TimerDialogFragment.Position = position;
                    TimerDialogFragment.TIMERSETTINGS = TimerSettingsOf(field);
                    TimerDialogFragment.value = GetFieldValue(TimerFieldId, position);
                    new TimerDialogFragment().Show(FragmentManagerOf(context), "timerDialog");
                    break;
            }
        }

        /// <summary>
        /// A list to pick one item from, with Clear (index -1) and Cancel.
        /// </summary>
        private static void ShowChoices(Context context, FieldInfo field, IList<string> names, Action<int> chosen)
        {
            if (names.Count == 0)
            {
                Toast.MakeText(context, Resource.String.mobapp_no_choices, ToastLength.Short).Show();
                return;
            }

            new AlertDialog.Builder(context)
                .SetTitle(field.Label)
                .SetItems(names.ToArray(), (sender, e) => chosen(e.Which))
                .SetNeutralButton(Resource.String.clear, (sender, e) => chosen(-1))
                .SetNegativeButton(Android.Resource.String.Cancel, (EventHandler<DialogClickEventArgs>)null)
                .Create()
                .Show();
        }

        /// <summary>
        /// A list whose rows are ticked and unticked by tapping them; OK keeps the ticked items in
        /// the field's own order.
        /// </summary>
        private void ShowMultipleChoices(Context context, FieldInfo field, int position)
        {
            var items = ItemsOf(field);
            if (items.Count == 0)
            {
                Toast.MakeText(context, Resource.String.mobapp_no_choices, ToastLength.Short).Show();
                return;
            }

            var chosen = new HashSet<string>(SplitList(GetFieldValue(field.Id, position)));
            var list = (RecyclerView)LayoutInflater.FromContext(context).Inflate(Resource.Layout.dialog_recycler_view, null);
            list.SetLayoutManager(new LinearLayoutManager(context));
            list.SetAdapter(new CheckListAdapter(items, chosen));
            new AlertDialog.Builder(context)
                .SetTitle(field.Label)
                .SetView(list)
                .SetNegativeButton(Android.Resource.String.Cancel, (EventHandler<DialogClickEventArgs>)null)
                .SetPositiveButton(Android.Resource.String.Ok,
                    (sender, e) => SetFieldValue(string.Join(Separator.ToString(), items.Where(chosen.Contains)), position))
                .Create()
                .Show();
        }

        /// <summary>
        /// The name of an owner, reference or relationship value: the name part of "id·name", or
        /// for a bare id the name looked up from the field's items, the id meanwhile.
        /// </summary>
        private string ItemName(FieldInfo field, string value, int position)
        {
            if (string.IsNullOrEmpty(value))
            {
                return value;
            }

            var parts = value.Split(Separator);
            if (parts.Length > 1 && !string.IsNullOrEmpty(parts[1]))
            {
                return parts[1];
            }

            if (!int.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var id))
            {
                return value;
            }

            var key = field.Id + Separator + id;
            if (_names.TryGetValue(key, out var name))
            {
                return name;
            }

            LookUpName(field, id, key, position);
            return parts[0];
        }

        private async void LookUpName(FieldInfo field, int id, string key, int position)
        {
            if (!_lookups.Add(key))
            {
                return;
            }

            string name = null;
            try
            {
                name = field.Type == FieldType.Relationship
                    ? (await RelationshipItemAsync(field, id))?.Name
                    : (await ChoicesAsync(field)).FirstOrDefault(c => c.Id == id)?.Name;
            }
            catch (Exception)
            {
                // The row keeps showing the id.
            }

            if (!string.IsNullOrEmpty(name))
            {
                _names[key] = name;
                NotifyItemChanged(position);
            }
        }

        private async Task<RelationshipItem> RelationshipItemAsync(FieldInfo field, int id)
        {
            if (IsOnline)
            {
                try
                {
                    var item = await _service.GetRelationshipItemAsync(id, field.Id, _skinId, CancellationToken.None);
                    if (item != null)
                    {
                        return item;
                    }
                }
                catch (Exception)
                {
                    // The copy on the device answers instead.
                }
            }

            return await _provider.GetRelationshipItemAsync(id, field.Id, _skinId, CancellationToken.None);
        }

        /// <summary>
        /// The items of an owner, reference or relationship field: from the server when online,
        /// else (or when it fails) from the copy cached on the device. An empty list is asked for
        /// again next time.
        /// </summary>
        private async Task<IList<ParsableLegacyEntity>> ChoicesAsync(FieldInfo field)
        {
            if (_choices.TryGetValue(field.Id, out var cached))
            {
                return cached;
            }

            IList<ParsableLegacyEntity> items = null;
            if (IsOnline)
            {
                try
                {
                    items = await ChoicesFromAsync(_service, field);
                }
                catch (Exception)
                {
                    // The copy on the device answers instead.
                }
            }

            if (items == null || items.Count == 0)
            {
                try
                {
                    items = await ChoicesFromAsync(_provider, field);
                }
                catch (Exception)
                {
                    items = null;
                }
            }

            items = items ?? new List<ParsableLegacyEntity>();
            if (items.Count > 0)
            {
                _choices[field.Id] = items;
            }

            return items;
        }

        private async Task<IList<ParsableLegacyEntity>> ChoicesFromAsync(ISkinService source, FieldInfo field)
        {
            switch (field.Type)
            {
                case FieldType.Owner:
                    return (await source.GetOwnerItemsAsync(_skinId, CancellationToken.None)).Cast<ParsableLegacyEntity>().ToList();
                case FieldType.Reference:
                    return (await source.GetReferenceItemsAsync(_skinId, field.Id, CancellationToken.None)).Cast<ParsableLegacyEntity>().ToList();
                default:
                    // Relationship items come a page at a time, with the total count.
                    var items = new List<ParsableLegacyEntity>();
                    while (true)
                    {
                        var page = await source.GetRelationshipItemsAsync(_skinId, field.Id, string.Empty, items.Count, CancellationToken.None);
                        if (page?.Item1 == null || page.Item1.Count == 0)
                        {
                            break;
                        }

                        items.AddRange(page.Item1);
                        if (items.Count >= page.Item2)
                        {
                            break;
                        }
                    }

                    return items;
            }
        }

        /// <summary>
        /// Shows the picture of an image or signature field once it is read; each path is read
        /// once.
        /// </summary>
        private async void ShowPicture(FieldViewHolder holder, string path, int position)
        {
            if (string.IsNullOrEmpty(path))
            {
                return;
            }

            if (_pictures.TryGetValue(path, out var bitmap))
            {
                if (bitmap != null)
                {
                    holder.Image.SetImageBitmap(bitmap);
                    holder.Image.Visibility = ViewStates.Visible;
                }

                return;
            }

            _pictures[path] = null;
            try
            {
                bitmap = await ImageUtil.LoadImageAsync(path, new SizeF(PictureSize, PictureSize), holder.ItemView.Context);
            }
            catch (Exception)
            {
                bitmap = null;
            }

            if (bitmap != null)
            {
                _pictures[path] = bitmap;
                NotifyItemChanged(position);
            }
        }

        /// <summary>
        /// The total time of a timer's entries, "hh:mm:ss". An entry is "start|end|seconds|
        /// description", or "start|||description" while it runs; '¬' marks the first one. A value
        /// that is a plain duration, as the server may hold, counts as it is.
        /// </summary>
        private string TimerText(Context context, string value, int position)
        {
            double seconds = 0;
            var running = _timerRunning && position == TimerDialogFragment.Position;
            foreach (var entry in (value ?? string.Empty).Split(Separator).Select(e => e.Replace("¬", string.Empty)).Where(e => e.Length > 0))
            {
                var parts = entry.Split('|');
                if (parts.Length > 2)
                {
                    if (parts[1].Length == 0 && parts[2].Length == 0)
                    {
                        running = true;
                    }
                    else if (double.TryParse(parts[2], out var entrySeconds))
                    {
                        seconds += entrySeconds;
                    }
                }
                else if (TimeSpan.TryParse(entry, CultureInfo.InvariantCulture, out var duration))
                {
                    seconds += duration.TotalSeconds;
                }
            }

            var total = TimeSpan.FromSeconds(seconds);
            var text = string.Format(CultureInfo.InvariantCulture, "{0:00}:{1:00}:{2:00}", (int)total.TotalHours, total.Minutes, total.Seconds);
            return running ? string.Format(context.GetString(Resource.String.mobapp_timer_running), text) : text;
        }

        /// <summary>
        /// The field's own timer settings; a field that the server sent none for gets every kind of
        /// entry, with a typed description, kept for the form so its description carries over.
        /// </summary>
        private TimerSettings TimerSettingsOf(FieldInfo field)
        {
            if (field.TIMERSETTINGS != null)
            {
                return field.TIMERSETTINGS;
            }

            if (!_timerSettings.TryGetValue(field.Id, out var settings))
            {
                settings = new TimerSettings
                {
                    MODULEID = _owner?.Mobapp.ModuleId ?? 0,
                    LAYOUTID = _skinId,
                    HASTIMER = true,
                    HASMANUAL = true,
                    HASHOURLY = true,
                    HASCOMPLETE = true,
                    SHOWDESCRIPTION = true,
                    DESCRIPTIONFIELDTYPE = "Text Box",
                    DESCRIPTIONITEMS = new List<string>(),
                    DescriptionValue = string.Empty
                };
                _timerSettings[field.Id] = settings;
            }

            return settings;
        }

        private bool IsOnline => _context != null && ConnectionCheck.CheckNetwork(_context) != null && OfflineManager.Offline_Status != "offline";

        private FieldInfo FieldAt(int position) => position >= 0 && position < _fields.Count ? _fields[position] : null;

        private static bool IsDateField(FieldInfo field) => field.Type == FieldType.Date || field.Type == FieldType.DateTime || field.Type == FieldType.Time;

        private static bool IsOn(string value) => bool.TryParse(value, out var on) ? on : value == "1";

        private static List<string> ItemsOf(FieldInfo field) => (field.Items ?? new List<string>()).Where(i => !string.IsNullOrEmpty(i)).ToList();

        private static IEnumerable<string> SplitList(string value) => (value ?? string.Empty).Split(Separator).Where(i => i.Length > 0);

        private static FragmentManager FragmentManagerOf(Context context) => ((FragmentActivity)context).SupportFragmentManager;

        private class FieldViewHolder : RecyclerView.ViewHolder
        {
            public FieldViewHolder(View itemView) : base(itemView)
            {
                Label = itemView.FindViewById<TextView>(Resource.Id.fieldLabel);
                Text = itemView.FindViewById<EditText>(Resource.Id.fieldText);
                Secret = itemView.FindViewById<EditText>(Resource.Id.fieldSecret);
                Button = itemView.FindViewById<Button>(Resource.Id.fieldButton);
                Switch = itemView.FindViewById<Switch>(Resource.Id.fieldSwitch);
                Image = itemView.FindViewById<ImageView>(Resource.Id.fieldImage);
                Value = itemView.FindViewById<TextView>(Resource.Id.fieldValue);
                Message = itemView.FindViewById<TextView>(Resource.Id.fieldMessage);
                Values = new View[] { Text, Secret, Button, Switch, Image, Value, Message };
            }

            public FieldInfo Field { get; set; }

            /// <summary>
            /// True while the row is filled in, so that the listeners which its own changes set off
            /// take no action.
            /// </summary>
            public bool Binding { get; set; }

            public TextView Label { get; }
            public EditText Text { get; }
            public EditText Secret { get; }
            public Button Button { get; }
            public Switch Switch { get; }
            public ImageView Image { get; }
            public TextView Value { get; }
            public TextView Message { get; }

            /// <summary>
            /// The views of the value, of which the field's type shows one.
            /// </summary>
            public View[] Values { get; }
        }

        /// <summary>
        /// The rows of a multi-select list; a tap ticks or unticks a row.
        /// </summary>
        private class CheckListAdapter : RecyclerView.Adapter
        {
            private readonly IList<string> _items;
            private readonly ISet<string> _chosen;

            public CheckListAdapter(IList<string> items, ISet<string> chosen)
            {
                _items = items;
                _chosen = chosen;
            }

            public override int ItemCount => _items.Count;

            public override RecyclerView.ViewHolder OnCreateViewHolder(ViewGroup parent, int viewType)
            {
                var holder = new CheckViewHolder(LayoutInflater.FromContext(parent.Context).Inflate(Resource.Layout.list_check_item, parent, false));
                holder.ItemView.Click += (sender, e) => Toggle(holder.AdapterPosition);
                return holder;
            }

            public override void OnBindViewHolder(RecyclerView.ViewHolder viewHolder, int position)
            {
                var holder = (CheckViewHolder)viewHolder;
                holder.Text.Text = _items[position];
                holder.Check.Visibility = _chosen.Contains(_items[position]) ? ViewStates.Visible : ViewStates.Invisible;
            }

            private void Toggle(int position)
            {
                if (position < 0 || position >= _items.Count)
                {
                    return;
                }

                if (!_chosen.Remove(_items[position]))
                {
                    _chosen.Add(_items[position]);
                }

                NotifyItemChanged(position);
            }
        }

        private class CheckViewHolder : RecyclerView.ViewHolder
        {
            public CheckViewHolder(View itemView) : base(itemView)
            {
                Check = itemView.FindViewById<ImageView>(Resource.Id.imageView_check);
                Text = itemView.FindViewById<TextView>(Resource.Id.textView_displayText);
            }

            public ImageView Check { get; }
            public TextView Text { get; }
        }
    }
}
