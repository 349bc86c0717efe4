/*
 * Shows records opened from a report one at a time, read-only in View mode. OnCreate reads the
 * action, the selected field and the record ids from the intent and builds Records;
 * OnActivityCreated then binds the selected record or loads it first. Records built from ids are
 * stubs with null Values, which LoadValues fills when they are shown or reached with Next and
 * Previous. LoadValues uses the service and falls back to the local provider. The Delete item is
 * removed, so records can only be browsed and edited here.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Android.Views;
using Obbevan.eApp.Entities;
using Obbevan.eApp.Mobile.UI.Common;
using System;
using Android.OS;

namespace Obbevan.eApp.Mobile.UI.Skins.Mobapps
{
	public class ReportMobappFragment : BaseMobappFragment
	{
		private SkinAction _action;
		private string _selectedFieldId;
		private CancellationTokenSource _loadSelectedItemCancellationTokenSource;
		private Task<RelationshipItem> _loadSelectedItemTask;
		private CancellationTokenSource _loadValuesCancellationTokenSource;
		private Task<MobappRecord> _loadValuesTask;

		public override async void OnActivityCreated(Bundle savedInstanceState)
		{
			base.OnActivityCreated(savedInstanceState);
			// In View mode the adapter is made read-only before anything is bound.
			if (_action == SkinAction.View)
			{
				FormAdapter.READONLY = true;
			}
			// Add mode and recovery bind at once, then resolve a relationship field seeded with an
			// id.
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
                // With no record at the selected index there is nothing to show, so the screen
                // closes.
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

	     public ReportMobappFragment()
        {

        }

        public override void OnCreate(Bundle savedInstanceState)
		{
			base.OnCreate(savedInstanceState);
			// The intent is read here, before OnActivityCreated, so Records and SelectedIndex are
			// set when binding starts.
			_action = (SkinAction) Activity.Intent.GetIntExtra("action", 0);
			_selectedFieldId = Activity.Intent.GetStringExtra("selectedFieldId");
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
				// In Add mode the first id seeds the selected field, so [42] gives "42", but only
				// when that field exists in Mobapp.Fields.
				if (recordIds.Count > SelectedIndex && !string.IsNullOrEmpty(_selectedFieldId) &&
				    Mobapp.Fields.Any(f => f.Id == _selectedFieldId))
				{
					Records[SelectedIndex].Values[_selectedFieldId] = recordIds[SelectedIndex].ToString();
				}
			}
			else
			{
				// Other actions open at the passed index, over stubs that carry only an Id.
				SelectedIndex = Activity.Intent.GetIntExtra("selectedIndex", 0);
				Records = recordIds.Select(id => new MobappRecord {Id = id}).ToList();
			}
		}

		public override void OnCreateOptionsMenu(IMenu menu, MenuInflater inflater)
		{
			base.OnCreateOptionsMenu(menu, inflater);
			// Delete is removed outright rather than disabled.
			menu.RemoveItem(Resource.Id.mDelete);
		}

		public override void OnPrepareOptionsMenu(IMenu menu)
		{
			base.OnPrepareOptionsMenu(menu);
			// Next is enabled only outside Add and before the last record: with three records it
			// is enabled at index 1 and disabled at index 2.
			menu.FindItem(Resource.Id.mNext).SetEnabled(_action != SkinAction.Add && SelectedIndex < Records.Count - 1);
		}

		private void BindFormData()
		{
			// The adapter shares the record's dictionary, so edits go into Records; no record is
			// appended here, so SelectedIndex must point at an existing record.
			FormAdapter.FieldValues = Records[SelectedIndex].Values;
			FormAdapter.NotifyDataSetChanged();
		}

        private async Task LoadSelectedRelationshipItem()
        {
            // While a relationship load is pending, further calls return at once.
            if (_loadSelectedItemTask != null && !_loadSelectedItemTask.IsCompleted)
                return;
            if (IsConnected == false || OfflineManager.Offline_Status == "offline")
            {
                await LoadSelectedRelationshipItemOffline(false);
                return;
            }
            _loadSelectedItemCancellationTokenSource?.Cancel();
            _loadSelectedItemCancellationTokenSource = new CancellationTokenSource();
            RelationshipItem item = null;
            var record = Records[SelectedIndex];
            // The field's value is the related id as text, parsed here; a found item replaces it
            // with the item's text.
            _loadSelectedItemTask = MobappService.GetRelationshipItemAsync(
                int.Parse(record.Values[_selectedFieldId]), _selectedFieldId, Mobapp.Id,
                _loadSelectedItemCancellationTokenSource.Token);
            try
            {
                item = await _loadSelectedItemTask;
            }
            catch (TaskCanceledException)
            {
            }
            catch (System.Net.WebException)
            {
                // On a WebException the local provider takes over and does its own binding.
                await LoadSelectedRelationshipItemOffline(false);
                return;
            }
            catch (Exception e)
            {
                ShowError(e);
            }
            // Cancellation or an error leaves item null, so the field keeps its id and the form is
            // not rebound.
            if (item == null)
                return;
            record.Values[_selectedFieldId] = item.ToString();
            BindFormData();
        }

        /// <summary>
        /// Local counterpart; with loadRemotely true, an empty result goes on to the remote load,
        /// and otherwise it binds whatever the record holds.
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

		/// <summary>
		/// Replaces the stub at SelectedIndex with the full record from the service, falling back
		/// to the local provider when offline or on a WebException.
		/// </summary>
		private async Task LoadValues()
		{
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
			// The record is bound and then passed to SaveMobappOffline; the local path skips this
			// save.
			BindFormData();
			await SaveMobappOffline(SelectedIndex, true);
		}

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
			// A null or empty Values counts as not found for the remote fallback.
			if ((Records[SelectedIndex].Values == null || Records[SelectedIndex].Values.Count == 0) && loadRemotely)
			{
				await LoadValues();
			}
			else
			{
				BindFormData();
			}
		}
        protected override async void OnNextMenuItemClick()
        {
            // Duplicates stop the move; the backup runs before validation, so it happens even when
            // an invalid form keeps the user on the record.
            var hasDups = await HasDups();
            if (!hasDups)
            {  await BackupRecords();
                if (FormIsValid() == false)
                {

                    return;
                }
                base.OnNextMenuItemClick();
                // After the base handler runs, a stub at the current index is loaded before it is
                // shown; a loaded record is simply bound.
                if (Records[SelectedIndex].Values == null)
                {
                    await LoadValues();
                }
                else
                {
                    BindFormData();
                }
                // Refreshing the menu rechecks whether Next is enabled at the new index.
                Activity.InvalidateOptionsMenu();
            }
        }

        protected override async void OnPreviousMenuItemClick()
        {
            var hasDups = await HasDups();
            if (!hasDups)
            {
                await BackupRecords();
                if (FormIsValid() == false)
                {

                    return;
                }
                // As with Next, a stub's values are loaded, and a record that is already loaded is
                // bound.
                base.OnPreviousMenuItemClick();
                if (Records[SelectedIndex].Values == null)
                {
                    await LoadValues();
                }
                else
                {
                    BindFormData();
                }
                Activity.InvalidateOptionsMenu();
            }
        }
    }
}
