/*
 * Edits the records of one mobapp form one at a time, either standalone or opened from a report.
 * OnActivityCreated builds Records once, from the intent when fromReport is set, and then either
 * binds the form or loads the selected record first. Stub records that carry only an Id are filled
 * by LoadValues, which calls the remote service and falls back to the local provider when
 * disconnected or on a WebException. BindFormData links FormAdapter to Records[SelectedIndex], and
 * appends a prefilled blank record when the index runs past the end. Delete, Next and Previous
 * change the selection, rebind the form and refresh the options menu.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Android.Content;
using Android.OS;
using Android.Support.V7.App;
using Android.Support.V7.Widget;
using Android.Views;
using Obbevan.eApp.Entities;
using Obbevan.eApp.Mobile.UI.Common;

namespace Obbevan.eApp.Mobile.UI.Skins.Mobapps
{
	public class MobappFragment : BaseMobappFragment
	{
		private SkinAction _action;
		/// <summary>
		/// Each load keeps its running task and its token source; a call made while the task is
		/// still pending returns at once, and the old source is cancelled and replaced before each
		/// new load.
		/// </summary>
		private CancellationTokenSource _loadSelectedItemCancellationTokenSource;
		private Task<RelationshipItem> _loadSelectedItemTask;
		private CancellationTokenSource _loadValuesCancellationTokenSource;
		private Task<MobappRecord> _loadValuesTask;
		private string _selectedFieldId;
        /// <summary>
        /// Last relationship item loaded for the selected field; while fromReport is set,
        /// BindFormData copies its text into each record it appends.
        /// </summary>
        private RelationshipItem relationshipItem;
        private bool fromReport;
        /// <summary>
        /// Set on the first OnActivityCreated, so the intent is read and Records built only once
        /// per fragment instance.
        /// </summary>
        private bool loaded;
        /// <summary>
        /// A fragment recreated by the system comes through this constructor, so fromReport stays
        /// false and OnActivityCreated binds without reading the intent.
        /// </summary>
        public MobappFragment()
        {
            
        }

        public MobappFragment(bool fromReport)
        {
            this.fromReport = fromReport;
        }
        public override async void OnActivityCreated(Bundle savedInstanceState)
		{
			base.OnActivityCreated(savedInstanceState);
            // When ShouldRecover is set, the intent is ignored and the form is bound directly.
            if(ShouldRecover)
            {
                fromReport = false;
            }
            if (loaded == false)
            {
                loaded = true;
                if (fromReport)
                {
                    _action = (SkinAction)Activity.Intent.GetIntExtra("action", 0);
                    _selectedFieldId = Activity.Intent.GetStringExtra("selectedFieldId");
                    // recordIds arrives as a serialized string; in Add mode only its first entry
                    // is used, as the starting value of the selected field.
                    var recordIds = Parameter.Deserialize<IEnumerable<int>>(Activity.Intent.GetStringExtra("recordIds")).ToList();
                    if (_action == SkinAction.Add)
                    {
                        SelectedIndex = 0;
                        Records = new List<MobappRecord>
                    {
                        new MobappRecord
                        {
                             TempId = Guid.NewGuid().ToString(),
                            Values = new Dictionary<string, string>()
                        }
                    };
                        // Example: recordIds [42] and a selected field found in Mobapp.Fields give
                        // the new record Values[field] = "42"; an empty list or an unknown field
                        // leaves the record blank.
                        if (recordIds.Count > SelectedIndex && !string.IsNullOrEmpty(_selectedFieldId) &&
                            Mobapp.Fields.Any(f => f.Id == _selectedFieldId))
                        {
                            Records[SelectedIndex].Values[_selectedFieldId] = recordIds[SelectedIndex].ToString();
                        }
                    }
                    else
                    {
                        SelectedIndex = Activity.Intent.GetIntExtra("selectedIndex", 0);
                        // Each record starts as a stub with only an Id and null Values.
                        Records = recordIds.Select(id => new MobappRecord { Id = id }).ToList();
                    }
                    // Add mode and recovery show the form at once; a relationship field seeded
                    // with an id is then resolved to its display text.
                    if (IsRecovering || _action == SkinAction.Add)
                    {
                        BindFormData();
                        var field =
                            Mobapp.Fields.SingleOrDefault(f => f.Id == _selectedFieldId);
                        // The selected field holds an id only when the intent passed one.
                        if (field != null && field.Type == FieldType.Relationship &&
                            Records[SelectedIndex].Values.ContainsKey(_selectedFieldId))
                        {
                            await LoadSelectedRelationshipItem();
                        }
                    }
                    else
                    {
                        // Values stays null until loaded, so null means the record still has to be
                        // fetched; an empty dictionary is treated as loaded. With no record at the
                        // selected index there is nothing to show, so the screen closes.
                        if (SelectedIndex >= Records.Count)
                        {
                            Activity.Finish();
                        }
                        else if (Records[SelectedIndex].Values == null)
                        {
                            await LoadValues();
                        }
                        else
                        {
                            BindFormData();
                        }
                    }
                }
                else BindFormData();
            }
		}

		/// <summary>
		/// OnCreate runs before OnActivityCreated, so Records is never null there; the list is
		/// replaced when the intent is read.
		/// </summary>
		public override void OnCreate(Bundle savedInstanceState)
		{
			base.OnCreate(savedInstanceState);
			Records = new List<MobappRecord>();
		}

		public override void OnPrepareOptionsMenu(IMenu menu)
		{
			base.OnPrepareOptionsMenu(menu);
			// The InvalidateOptionsMenu calls after delete and navigation rerun this method, so
			// both items follow whether the selected record is empty.
			menu.FindItem(Resource.Id.mDelete).SetEnabled(!IsSelectedRecordEmpty);
			menu.FindItem(Resource.Id.mNext).SetEnabled(!IsSelectedRecordEmpty);
		}

		private void BindFormData()
		{
			// The adapter is created and subscribed once; later calls only swap its FieldValues.
			if (FormAdapter == null)
			{
				FormAdapter = new FormAdapter(Mobapp.Fields, Mobapp.Id, this);
				FormAdapter.ValueChanged += OnFieldValueChanged;
                FormRecycler.SetAdapter(FormAdapter);
			}
			if (SelectedIndex < Records.Count)
			{
				// The adapter gets the record's own dictionary, so edits made in the form go
				// straight into Records.
				FormAdapter.FieldValues = Records[SelectedIndex].Values;
			}
			else
			{
				// Past the end, for example after the only record is deleted, a blank record is
				// appended that shares the adapter's dictionary.
				FormAdapter.FieldValues = new Dictionary<string, string>();
				Records.Add(new MobappRecord
				{
					TempId = Guid.NewGuid().ToString(),
					Values = FormAdapter.FieldValues
				});
                if (fromReport && relationshipItem != null && !string.IsNullOrEmpty(_selectedFieldId))
                {
                    Records.Last().Values[_selectedFieldId] = relationshipItem.ToString();
                }
                // Carry-over from the previous record: an Increment field whose value parses as a
                // number gets that number plus one, so "7" becomes "8", and a non-numeric value
                // leaves the field blank; otherwise a Retain field copies the value. Increment
                // wins when a field has both flags.
                if (SelectedIndex > 0)
				{
					var previousValues = Records[SelectedIndex - 1].Values;
					// A field already filled above, the report's relationship item, keeps its value.
					foreach (var field in Mobapp.Fields.Where(
							field => !FormAdapter.FieldValues.ContainsKey(field.Id) &&
									 previousValues.ContainsKey(field.Id) &&
									 !string.IsNullOrEmpty(previousValues[field.Id])))
					{
						if (field.Increment)
						{
							double d;
							if (double.TryParse(previousValues[field.Id], out d))
							{
								FormAdapter.FieldValues.Add(field.Id, (d + 1).ToString(CultureInfo.InvariantCulture));
							}
						}
						else if (field.Retain)
						{
							FormAdapter.FieldValues.Add(field.Id, previousValues[field.Id]);
						}
					}
				}
			}
			FormAdapter.NotifyDataSetChanged();
		}

		protected override void OnDeleteMenuItemClick(bool confirm = true)
		{
			base.OnDeleteMenuItemClick(true);
			if (confirm)
			{
				// The Yes button runs the same delete, rebind and menu refresh as the unconfirmed
				// branch.
				new DeleteConfirmDialogFragment()
					.SetPositiveButtonClickHandler(OnDeleteDialogPositiveButtonClick)
					.Show(FragmentManager, "deleteConfirmDialog");
			}
			else
			{
				DeleteRecord();
				BindFormData();
				Activity.InvalidateOptionsMenu();
			}
		}

		private void OnDeleteDialogPositiveButtonClick(object sender, DialogClickEventArgs e)
		{
			DeleteRecord();
			BindFormData();
			Activity.InvalidateOptionsMenu();
		}

		protected override async void OnNextMenuItemClick()
		{
			// Duplicates block the move; the backup runs before validation, so the records are
			// backed up even when an invalid form stops the move.
			var hasDups = await HasDups();
			if (!hasDups)
			{
                await BackupRecords();
                if (FormIsValid() == false)
                {
		    			return;
                }
                // After the base handler runs, the form is rebound at the current SelectedIndex;
                // an index past the end gets a fresh record from BindFormData.
                base.OnNextMenuItemClick();
				BindFormData();
				Activity.InvalidateOptionsMenu();
            }
		}

		protected override async void OnPreviousMenuItemClick()
		{
			// Same order as Next: duplicate check, backup, validation, then the move.
			var hasDups = await HasDups();
			if (!hasDups)
			{
                await BackupRecords();
                if (FormIsValid() == false)
                {
                    return;
                }
                base.OnPreviousMenuItemClick();
				BindFormData();
				Activity.InvalidateOptionsMenu();
            }
		}

		private void DeleteRecord()
		{
			// Example: deleting index 2 of three records leaves index 1; deleting index 0 keeps
			// index 0, now the former second record; deleting the only record leaves an empty
			// list, and BindFormData then appends a blank record.
			Records.RemoveAt(SelectedIndex);
            if (Records.Count == 0)
			{
				SelectedIndex = 0;
			}
			else if (SelectedIndex > 0)
			{
				SelectedIndex--;
			}
		}

		private async Task LoadSelectedRelationshipItem()
		{
			if (_loadSelectedItemTask != null && !_loadSelectedItemTask.IsCompleted)
				return;
			// With no connection or an offline status, the local provider is used directly.
			if (IsConnected == false || OfflineManager.Offline_Status == "offline")
			{
				 await LoadSelectedRelationshipItemOffline(false);
                return;
			}
			_loadSelectedItemCancellationTokenSource?.Cancel();
			_loadSelectedItemCancellationTokenSource = new CancellationTokenSource();
			RelationshipItem item = null;
			var record = Records[SelectedIndex];
			// The field holds the related item's id as text, for example "15", which is parsed for
			// the request.
			_loadSelectedItemTask = MobappService.GetRelationshipItemAsync(
				int.Parse(record.Values[_selectedFieldId]), _selectedFieldId, Mobapp.Id, 
				_loadSelectedItemCancellationTokenSource.Token);
			try
			{
				item = await _loadSelectedItemTask;
                relationshipItem = item;
            }
			catch (TaskCanceledException)
			{
			}
			catch (System.Net.WebException)
			{
				 // On a WebException the local provider takes over and binds the form itself, so
				 // this method returns.
				 await LoadSelectedRelationshipItemOffline(false);
                return;
			}
			catch (Exception e)
			{
				ShowError(e);
			}
			// Cancellation or an error leaves item null, so the field keeps its id; a found item
			// replaces the id with the item's text, and the form is rebound.
			if (item == null)
				return;
			record.Values[_selectedFieldId] = item.ToString();
			BindFormData();
		}

		/// <summary>
		/// Local counterpart of the remote loader; with loadRemotely true, an empty result goes on
		/// to the remote load, and otherwise it binds whatever the record holds.
		/// </summary>
		private async Task LoadSelectedRelationshipItemOffline(bool loadRemotely)
		{
			if (_loadSelectedItemTask != null && !_loadSelectedItemTask.IsCompleted)
				return;
			_loadSelectedItemCancellationTokenSource?.Cancel();
			_loadSelectedItemCancellationTokenSource = new CancellationTokenSource();
			RelationshipItem item = null;
			var record = Records[SelectedIndex];
			_loadSelectedItemTask = MobappProvider.GetRelationshipItemAsync(
				int.Parse(record.Values[_selectedFieldId]), _selectedFieldId, Mobapp.Id, 
				_loadSelectedItemCancellationTokenSource.Token);
			try
			{
				item = await _loadSelectedItemTask;
                relationshipItem = item;
            }
			catch (TaskCanceledException)
			{
			}
			catch (Exception e)
			{
				ShowError(e);
			}
			if (item == null && loadRemotely)
			{
				await LoadSelectedRelationshipItem();
			}
			else
			{
				if (item != null)
				{
					record.Values[_selectedFieldId] = item.ToString();
				}
				BindFormData();
			}
		}

		private async Task LoadValues()
		{
			// Replaces the stub at SelectedIndex with the full record from the service.
			if (_loadValuesTask != null && !_loadValuesTask.IsCompleted) return;
			if (IsConnected == false || OfflineManager.Offline_Status == "offline")
			{
				 await LoadValuesOffline(false);
                return;
			}
			_loadValuesCancellationTokenSource?.Cancel();
			_loadValuesCancellationTokenSource = new CancellationTokenSource();
			_loadValuesTask = MobappService.GetMobappRecordAsync(
				Mobapp.Id, Records[SelectedIndex].Id, _loadValuesCancellationTokenSource.Token);
			try
			{
				Records[SelectedIndex] = await _loadValuesTask;
			}
			catch (TaskCanceledException)
			{
			}
			catch (System.Net.WebException)
			{
				 await LoadValuesOffline(false);
                return;
			}
			catch (Exception e)
			{
				ShowError(e);
			}
			// Binds first, then passes the record to SaveMobappOffline; cancellation or an error
			// leaves the stub in place.
			BindFormData();
			await SaveMobappOffline(SelectedIndex, true);
		}

		/// <summary>
		/// Local counterpart of LoadValues; when loadRemotely is true, a null or empty Values goes
		/// on to the remote load.
		/// </summary>
		private async Task LoadValuesOffline(bool loadRemotely)
		{
			if (_loadValuesTask != null && !_loadValuesTask.IsCompleted)
				return;
			_loadValuesCancellationTokenSource?.Cancel();
			_loadValuesCancellationTokenSource = new CancellationTokenSource();
			_loadValuesTask = MobappProvider.GetMobappRecordAsync(
				Mobapp.Id, Records[SelectedIndex].Id, _loadValuesCancellationTokenSource.Token);
			try
			{
				Records[SelectedIndex] = await _loadValuesTask;
			}
			catch (TaskCanceledException)
			{
			}
			catch (Exception e)
			{
				ShowError(e);
			}
			if ((Records[SelectedIndex].Values == null || Records[SelectedIndex].Values.Count == 0) && loadRemotely)
			{
				await LoadValues();
			}
			else
			{
				BindFormData();
			}
		}

		/// <summary>
		/// Confirmation dialog whose Yes button runs the handler set through
		/// SetPositiveButtonClickHandler; No only dismisses it.
		/// </summary>
		private class DeleteConfirmDialogFragment : BaseDialogFragment
		{
			private EventHandler<DialogClickEventArgs> _positiveButtonClickHandler;
			public override void OnCreate(Bundle savedInstanceState)
			{
				base.OnCreate(savedInstanceState);
				// A delegate cannot be stored in a Bundle, so the instance is retained across
				// configuration changes to keep the handler.
				RetainInstance = true;
			}
			public override global::Android.App.Dialog OnCreateDialog(Bundle savedInstanceState)
			{
				return new AlertDialog.Builder(Activity)
					.SetMessage(Resource.String.mobapp_delete_confirm)
					.SetNegativeButton(Android.Resource.String.No, (EventHandler<DialogClickEventArgs>)null)
					.SetPositiveButton(Android.Resource.String.Yes, _positiveButtonClickHandler)
					.Create();
			}
			public DeleteConfirmDialogFragment SetPositiveButtonClickHandler(
				EventHandler<DialogClickEventArgs> handler)
			{
				_positiveButtonClickHandler = handler;
				return this;
			}
		}
	}
}
