using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Support.V7.Widget;
using Android.Views;
using Obbevan.eApp.Entities;
using Obbevan.eApp.Mobile.UI.Common;
using Obbevan.eApp.Services;
using AlertDialog = Android.Support.V7.App.AlertDialog;

namespace Obbevan.eApp.Mobile.UI.Skins.Mobapps
{
    /// <summary>
    /// The mobile-app form shared by its two screens: the form's view and menu, the records it
    /// steps through, their checks, and keeping them. A record the user changes is backed up for
    /// crash recovery at each change, and saved on the device as unsynced when the user saves;
    /// sync then sends it. The subclasses decide which records the form holds and load their
    /// values.
    /// </summary>
    public abstract class BaseMobappFragment : BaseFragment
    {
        /// <summary>
        /// The records that the user changed and that are not saved yet, by reference: a record
        /// left as it was loaded is neither checked again nor saved.
        /// </summary>
        private readonly HashSet<MobappRecord> _changedRecords = new HashSet<MobappRecord>();
        private SkinAction _action;
        private int _appId;
        private bool _isReport;
        private string _selectedFieldId;
        private int _selectedId;
        private bool _recoveryChecked;
        private bool _saving;
        private Task _backupTask = Task.CompletedTask;

        /// <summary>
        /// Injected by the container.
        /// </summary>
        public IMobappService MobappService { get; set; }
        public IMobappProvider MobappProvider { get; set; }
        public IAppService AppService { get; set; }

        /// <summary>
        /// Set when the home screen reopens the form after a crash ("shouldRecover" extra).
        /// </summary>
        protected bool ShouldRecover { get; private set; }

        /// <summary>
        /// True once a backup was found and its records replaced those the subclass had set up, so
        /// the selected record already holds its values and needs no loading.
        /// </summary>
        protected bool IsRecovering { get; private set; }

        protected int SelectedIndex { get; set; }

        protected List<MobappRecord> Records { get; set; }

        /// <summary>
        /// The form, from the "skin" extra. FormAdapter reads the module id for its timers.
        /// </summary>
        protected internal Skin Mobapp { get; private set; }

        protected FormAdapter FormAdapter { get; set; }

        protected RecyclerView FormRecycler { get; private set; }

        /// <summary>
        /// True when no record is selected or the selected one holds no value yet.
        /// </summary>
        protected bool IsSelectedRecordEmpty => SelectedRecord == null || IsEmpty(SelectedRecord);

        private MobappRecord SelectedRecord => Records != null && SelectedIndex >= 0 && SelectedIndex < Records.Count ? Records[SelectedIndex] : null;

        /// <summary>
        /// True when a record that holds values has changes that are not saved yet.
        /// </summary>
        private bool HasUnsavedChanges => Records.Any(r => _changedRecords.Contains(r) && !IsEmpty(r));

        public override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            HasOptionsMenu = true;
            // The records and loads in flight outlive a rotation; the subclasses rely on it.
            RetainInstance = true;

            var intent = Activity.Intent;
            Mobapp = Parameter.Deserialize<Skin>(intent.GetStringExtra("skin"));
            if (Mobapp.Fields == null)
            {
                Mobapp.Fields = new List<FieldInfo>();
            }

            _action = (SkinAction)intent.GetIntExtra("action", 0);
            _appId = intent.GetIntExtra("appId", 0);
            _isReport = intent.GetBooleanExtra("isReport", false);
            _selectedFieldId = intent.GetStringExtra("selectedFieldId");
            _selectedId = intent.GetIntExtra("selectedId", 0);
            ShouldRecover = intent.GetBooleanExtra("shouldRecover", false);
            Records = new List<MobappRecord>();
        }

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            var view = inflater.Inflate(Resource.Layout.fragment_mobapp, container, false);
            FormRecycler = view.FindViewById<RecyclerView>(Resource.Id.formRecycler);
            FormRecycler.SetLayoutManager(new LinearLayoutManager(Activity));

            // Made here rather than when data arrives, as ReportMobappFragment sets it read-only
            // and binds to it without making one.
            if (FormAdapter == null)
            {
                FormAdapter = new FormAdapter(Mobapp.Fields, Mobapp.Id, this);
                FormAdapter.ValueChanged += OnFieldValueChanged;
            }

            FormRecycler.SetAdapter(FormAdapter);
            return view;
        }

        /// <summary>
        /// Runs after the subclass has set up its records in OnCreate and before it binds them, so
        /// recovered records take their place in time.
        /// </summary>
        public override void OnActivityCreated(Bundle savedInstanceState)
        {
            base.OnActivityCreated(savedInstanceState);
            Activity.Title = Mobapp.Name;

            if (ShouldRecover && !_recoveryChecked)
            {
                _recoveryChecked = true;
                RecoverRecords();
            }
        }

        public override void OnCreateOptionsMenu(IMenu menu, MenuInflater inflater)
        {
            base.OnCreateOptionsMenu(menu, inflater);
            inflater.Inflate(Resource.Menu.mobapp, menu);
        }

        public override void OnPrepareOptionsMenu(IMenu menu)
        {
            base.OnPrepareOptionsMenu(menu);
            menu.FindItem(Resource.Id.mPrevious).SetEnabled(SelectedIndex > 0);
            // A read-only form has nothing to save.
            menu.FindItem(Resource.Id.mSave).SetVisible(FormAdapter == null || !FormAdapter.READONLY);
        }

        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            switch (item.ItemId)
            {
                case Resource.Id.mDelete:
                    OnDeleteMenuItemClick();
                    return true;
                case Resource.Id.mNext:
                    OnNextMenuItemClick();
                    return true;
                case Resource.Id.mPrevious:
                    OnPreviousMenuItemClick();
                    return true;
                case Resource.Id.mSave:
                    Activity.RunOnUiThread(async () => { await SaveAndFinish(); });
                    return true;
                default:
                    return base.OnOptionsItemSelected(item);
            }
        }

        /// <summary>
        /// Delete is offered by the forms that may drop a record from their list; they remove it
        /// themselves. The base holds nothing to drop: it only ever saves and backs up the records
        /// still in Records, so a removed record is not kept.
        /// </summary>
        protected virtual void OnDeleteMenuItemClick(bool confirm = true)
        {
        }

        /// <summary>
        /// Moves one on; the record being left stays in Records and is saved with the others on
        /// Save. The subclass calls this once the record passed its checks, and binds the new
        /// position itself.
        /// </summary>
        protected virtual void OnNextMenuItemClick()
        {
            SelectedIndex++;
        }

        /// <summary>
        /// Moves one back; the record being left stays in Records, as on Next.
        /// </summary>
        protected virtual void OnPreviousMenuItemClick()
        {
            if (SelectedIndex > 0)
            {
                SelectedIndex--;
            }
        }

        /// <summary>
        /// Every edit marks the selected record as changed, refreshes the menu (Delete and Next
        /// depend on the record holding values) and updates the crash-recovery backup.
        /// </summary>
        protected async void OnFieldValueChanged(object sender, EventArgs e)
        {
            var record = SelectedRecord;
            if (record != null)
            {
                _changedRecords.Add(record);
            }

            Activity?.InvalidateOptionsMenu();
            await BackupRecords();
        }

        /// <summary>
        /// Returns true, after telling the user which, when the server already holds one of the
        /// selected record's values in a field that allows no duplicates. A record the user did not
        /// change, an offline device and a failed check count as no duplicates.
        /// </summary>
        protected async Task<bool> HasDups()
        {
            var record = SelectedRecord;
            if (record?.Values == null || !_changedRecords.Contains(record))
            {
                return false;
            }

            var fields = Mobapp.Fields
                .Where(f => !f.AllowDuplicates && record.Values.TryGetValue(f.Id, out var value) && !string.IsNullOrEmpty(value))
                .ToList();
            if (fields.Count == 0 || !IsConnected || OfflineManager.Offline_Status == "offline")
            {
                return false;
            }

            // The payload reads "id·value¶id·value", as the survey form sends it.
            var values = string.Join("¶", fields.Select(f => f.Id + "·" + record.Values[f.Id]));
            IList<string> duplicateIds;
            try
            {
                duplicateIds = await AppService.CheckDuplicateFields(Mobapp.ModuleId, values, record.Id.ToString());
            }
            catch (Exception)
            {
                return false;
            }

            var duplicates = fields.Where(f => duplicateIds != null && duplicateIds.Contains(f.Id)).ToList();
            if (duplicates.Count == 0)
            {
                return false;
            }

            var labels = string.Join(", ", duplicates.Select(f => "\"" + f.Label + "\""));
            ShowMessage(string.Format(GetString(duplicates.Count > 1 ? Resource.String.mobapp_duplicates : Resource.String.mobapp_duplicate), labels));
            return true;
        }

        /// <summary>
        /// Keeps a copy of the records for crash recovery while any of them has unsaved changes,
        /// and drops the copy once none has, so the home screen only offers what would be lost.
        /// Backups run one after another, so the last one written is the latest.
        /// </summary>
        protected Task BackupRecords()
        {
            var previous = _backupTask;
            _backupTask = HasUnsavedChanges
                ? BackupAfter(previous, Records.Select(Copy).ToList(), new SkinRecoveryInfo
                {
                    Action = _action,
                    AppId = _appId,
                    IsReportRecord = _isReport,
                    SelectedId = SelectedRecord?.Id ?? _selectedId,
                    SkinFieldId = _selectedFieldId,
                    SkinId = Mobapp.Id
                })
                : DropBackupAfter(previous);
            return _backupTask;
        }

        /// <summary>
        /// Returns true when every required field of the selected record holds a value; otherwise
        /// names the empty ones to the user. A record that the user did not change, or left with
        /// no value at all, is not checked, as it is not saved.
        /// </summary>
        protected bool FormIsValid()
        {
            var record = SelectedRecord;
            if (record == null || !_changedRecords.Contains(record) || IsEmpty(record))
            {
                return true;
            }

            var missing = Mobapp.Fields
                .Where(f => f.Required && f.Type != FieldType.MessageBox &&
                            (record.Values == null || !record.Values.TryGetValue(f.Id, out var value) || string.IsNullOrWhiteSpace(value)))
                .ToList();
            if (missing.Count == 0)
            {
                return true;
            }

            ShowMessage(string.Format(GetString(Resource.String.mobapp_required), string.Join(", ", missing.Select(f => "\"" + f.Label + "\""))));
            return false;
        }

        /// <summary>
        /// Saves the record at index on the device. synced is true for a record just read from the
        /// server, and false for the user's changes, which sync then sends; saving those tells the
        /// caller, whenever the form closes, that its report needs refreshing. A record whose
        /// values never arrived is not saved.
        /// </summary>
        protected async Task SaveMobappOffline(int index, bool synced)
        {
            if (index < 0 || index >= Records.Count || Records[index]?.Values == null)
            {
                return;
            }

            var record = Records[index];
            // The provider reads the values on another thread while the user may go on typing, so
            // it gets a copy; the ids that it gives a new record are copied back.
            var copy = Copy(record);
            try
            {
                await MobappProvider.SaveMobappRecordAsync(copy, index, Mobapp.Id, synced);
                record.eguid = copy.eguid;
                record.TempId = copy.TempId;
                if (!synced)
                {
                    _changedRecords.Remove(record);
                    Activity?.SetResult(Result.Ok, new Intent().PutExtra("requiresUpdate", true));
                }
            }
            catch (Exception e)
            {
                ShowError(e);
            }
        }

        /// <summary>
        /// The back key: leaving drops the crash-recovery backup. With changes not saved yet, the
        /// user is asked first.
        /// </summary>
        internal async void Close()
        {
            if (HasUnsavedChanges)
            {
                new ConfirmDialogFragment()
                    .SetMessage(Resource.String.mobapp_discard_confirm)
                    .SetPositiveButtonClickHandler(async (sender, e) => await Leave())
                    .Show(FragmentManager, "discardConfirmDialog");
                return;
            }

            await Leave();
        }

        /// <summary>
        /// Save: the selected record passes its checks, every changed record is saved, and the
        /// form closes. A save that failed keeps the form open, with the error shown.
        /// </summary>
        private async Task SaveAndFinish()
        {
            if (_saving)
            {
                return;
            }

            _saving = true;
            try
            {
                if (await HasDups() || !FormIsValid())
                {
                    return;
                }

                for (var index = 0; index < Records.Count; index++)
                {
                    var record = Records[index];
                    if (_changedRecords.Contains(record) && !IsEmpty(record))
                    {
                        await SaveMobappOffline(index, false);
                    }
                }

                if (HasUnsavedChanges)
                {
                    return;
                }

                await Leave();
            }
            finally
            {
                _saving = false;
            }
        }

        private async Task Leave()
        {
            _changedRecords.Clear();
            await BackupRecords();
            Activity?.Finish();
        }

        /// <summary>
        /// Puts the backed-up records in place of those the subclass set up. The subclass reads
        /// Records and IsRecovering as soon as this returns, so the backup is read before it does,
        /// on a worker thread that the UI thread waits for.
        /// </summary>
        private void RecoverRecords()
        {
            IList<MobappRecord> recovered = null;
            try
            {
                recovered = Task.Run(() => MobappProvider.GetUnsavedMobappRecordsAsync(Mobapp.Id, _appId)).GetAwaiter().GetResult();
            }
            catch (Exception e)
            {
                ShowError(e);
            }

            if (recovered == null || recovered.Count == 0)
            {
                return;
            }

            IsRecovering = true;
            Records = recovered.ToList();
            // What was backed up had not been saved, so it is all saved again. A record whose
            // values were never loaded comes back without them, and is loaded when it is shown.
            _changedRecords.UnionWith(Records);

            // The record that was open: the one with the recovered id, else the last one, where a
            // new record is added.
            var index = _selectedId != 0 ? Records.FindIndex(r => r.Id == _selectedId) : -1;
            SelectedIndex = index >= 0 ? index : Records.Count - 1;

            new AlertDialog.Builder(Activity)
                .SetTitle(Resource.String.mobapp_recovery_title)
                .SetMessage(Resource.String.mobapp_recovery_message)
                .SetPositiveButton(Android.Resource.String.Ok, (EventHandler<DialogClickEventArgs>)null)
                .Create()
                .Show();
        }

        private async Task BackupAfter(Task previous, IList<MobappRecord> records, SkinRecoveryInfo recoveryInfo)
        {
            await previous;
            try
            {
                await MobappProvider.BackupMobappRecordsAsync(records, recoveryInfo);
            }
            catch (Exception e)
            {
                ShowError(e);
            }
        }

        private async Task DropBackupAfter(Task previous)
        {
            await previous;
            try
            {
                await MobappProvider.DeleteRecordsBackupAsync(Mobapp.Id, _appId);
            }
            catch (Exception e)
            {
                ShowError(e);
            }
        }

        private void ShowMessage(string message)
        {
            new AlertDialog.Builder(Activity)
                .SetMessage(message)
                .SetPositiveButton(Android.Resource.String.Ok, (EventHandler<DialogClickEventArgs>)null)
                .Create()
                .Show();
        }

        private static bool IsEmpty(MobappRecord record) => record.Values == null || record.Values.Values.All(string.IsNullOrWhiteSpace);

        private static MobappRecord Copy(MobappRecord record) => new MobappRecord
        {
            Id = record.Id,
            TempId = record.TempId,
            eguid = record.eguid,
            Values = record.Values == null ? null : new Dictionary<string, string>(record.Values)
        };

        private class ConfirmDialogFragment : BaseDialogFragment
        {
            private int _messageId;
            private EventHandler<DialogClickEventArgs> _positiveButtonClickHandler;

            public override void OnCreate(Bundle savedInstanceState)
            {
                base.OnCreate(savedInstanceState);
                // Retained so the handler set in code survives a configuration change.
                RetainInstance = true;
            }

            public override Dialog OnCreateDialog(Bundle savedInstanceState)
            {
                return new AlertDialog.Builder(Activity)
                    .SetMessage(_messageId)
                    .SetNegativeButton(Android.Resource.String.No, (EventHandler<DialogClickEventArgs>)null)
                    .SetPositiveButton(Android.Resource.String.Yes, _positiveButtonClickHandler)
                    .Create();
            }

            public ConfirmDialogFragment SetMessage(int messageId)
            {
                _messageId = messageId;
                return this;
            }

            public ConfirmDialogFragment SetPositiveButtonClickHandler(EventHandler<DialogClickEventArgs> handler)
            {
                _positiveButtonClickHandler = handler;
                return this;
            }
        }
    }
}
