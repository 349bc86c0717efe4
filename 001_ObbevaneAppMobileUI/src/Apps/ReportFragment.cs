/*
 * Shows one report of an app, with up to two filter buttons and a list of records. When online it
 * fetches the app dashboard from AppService and saves it through AppProvider, then reads the local
 * copy back and binds it. Otherwise it binds only the local copy. Each rebind creates a new
 * ReportAdapter. Its events either open a record in a survey or mobapp activity, or cache that
 * record's data for offline use. Syncing goes through SyncManager and finishes by reloading the
 * dashboard. The fields _app, SelectedReport, _reportAdapter and _requiresDataUpdate are shared by
 * all these paths, and _dashboardTask and _syncTask stop overlapping loads and syncs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

using Android.OS;
using Android.Content;
using Android.Util;
using Android.Views;
using Android.Views.Animations;
using Android.Widget;
using Android.Animation;

using Newtonsoft.Json;

using Plugin.CurrentActivity;

using Obbevan.eApp.Entities;
using Obbevan.eApp.Extensions;
using Obbevan.eApp.Mobile.UI;
using Obbevan.eApp.Mobile.UI.Common;
using Obbevan.eApp.Mobile.UI.Skins.Mobapps;
using Obbevan.eApp.Mobile.UI.Utils;
using Obbevan.eApp.Mobile.UI.Skins.Surveys;
using Obbevan.eApp.Services;
using Obbevan.eApp.Sync;

using Android.Support.V4.App;
using Android.Graphics;
using Android.Support.V7.Widget;
using Android.Content.Res;
using Android.Text;
using Android.Text.Style;
using Android.Support.V7.App;

using Android.Support.V7.Widget.Helper;
using Android.Support.V4.Content;

namespace Obbevan.eApp.Mobile.UI.Apps
{
    public class ReportFragment : BaseFragment
    {
		/// <summary>
		/// Request code passed to StartActivityForResult in OnReportSelected; OnActivityResult
		/// reads the result only when this code comes back.
		/// </summary>
		internal const int SkinRequestCode = 1;

		/// <summary>
		/// Full width and zero height, so ToggleDashboard can collapse the summary group while
		/// keeping it in the layout.
		/// </summary>
		private readonly LinearLayout.LayoutParams _summaryCollapsedLayoutParameters = new LinearLayout.LayoutParams(ViewGroup.LayoutParams.MatchParent, 0);
		private readonly LinearLayout.LayoutParams _gaugeCollapsedLayoutParameters = new LinearLayout.LayoutParams(ViewGroup.LayoutParams.MatchParent, 0);		
		private readonly int _selectedReportIndex = -1;

		private Obbevan.eApp.Entities.App _app;
        private int _appId;
        private int _reportId;
        /// <summary>
        /// Cancelled and replaced each time a dashboard load starts, so only the newest load can
        /// complete.
        /// </summary>
        private CancellationTokenSource _dashboardCancellationTokenSource;
        private CancellationTokenSource _syncCancellationTokenSource;
        /// <summary>
        /// Holds the running dashboard load, remote or local. While it is not completed, both load
        /// methods return at once and OnActivityCreated shows progress.
        /// </summary>
        private Task<Entities.App> _dashboardTask;
        private Button _filter1Button;
		private Button _filter2Button;
        private LinearLayout _gaugeGroup;
        private LinearLayout _reportHeader;
        /// <summary>
        /// Captured from the inflated layout in OnCreateView, so ToggleDashboard can restore the
        /// designed size.
        /// </summary>
        private LinearLayout.LayoutParams _summaryExpandedLayoutParameters;
        private LinearLayout _summaryGroup;		
		private RecyclerView _reportRecycler;
		private TextView _reportTitle;
		private ProgressBar _progressBar;
		private Android.Widget.ListPopupWindow _moreMenu;
        private DialogFragment _filter1DialogFragment;
		private DialogFragment _filter2DialogFragment;
		private LinearLayout.LayoutParams _gaugeExpandedLayoutParameters;
        private ViewGroup _mainView;     
		private MoreMenuAdapter _moreMenuAdapter;
        private ReportAdapter _reportAdapter;
        private IList<ViewGroup> _summaries;
		private IList<ViewGroup> _gauges;
        /// <summary>
        /// Set by a skin activity result or by a running sync. OnResume uses it to rebind the
        /// report and sync again.
        /// </summary>
        private bool _requiresDataUpdate;
		private bool _showDashboard;
        private IMenuItem _syncMenuItem;
        private Task _syncTask;
        private ReportActivity activity;
        private Obbevan.eApp.Entities.Report SelectedReport;
        private Obbevan.eApp.Entities.ReportSet CurrentReport;
		public IAppProvider AppProvider { get; set; }
		public IAppService AppService { get; set; }
		public IMobappProvider MobappProvider { get; set; }
		public IMobappService MobappService { get; set; }
        public ISurveyProvider SurveyProvider { get; set; }
        public ISurveyService SurveyService { get; set; }        
        public SyncManager SyncManager { get; set; }

        /// <summary>
        /// RetainInstance keeps _app and _dashboardTask across configuration changes while the
        /// views are recreated. This method reconnects them: progress shows while a load still
        /// runs, a loaded app is rebound, and with no app a remote or local load starts.
        /// </summary>
        public override async void OnActivityCreated(Bundle savedInstanceState)
        {
            base.OnActivityCreated(savedInstanceState);
            
            _moreMenu = new Android.Widget.ListPopupWindow(Activity)
            {
                Modal = true
            };            
            _moreMenu.ItemClick += OnMoreMenuItemClick;

            // A one-column vertical grid, so the report rows stack as a plain list.
            _reportRecycler.SetLayoutManager(new GridLayoutManager(Activity, 1, GridLayoutManager.Vertical, false)
            {
                AutoMeasureEnabled = false
            });
			

			if (_dashboardTask != null && !_dashboardTask.IsCompleted)
            {
                ShowProgress();
            }

            if (_app == null)
            {
                if (IsConnected)
                {
                    await LoadDashboard();
                }
                else
                {
                    await LoadDashboardOffline();
                }
            }
            else
            {
                BindDashboardData();
            }
        }

        public override void OnActivityResult(int requestCode, int resultCode, Intent data)
        {
            base.OnActivityResult(requestCode, resultCode, data);

            if (requestCode == SkinRequestCode)
            {
                // Only an Ok result with a true "requiresUpdate" extra sets the flag. A cancel,
                // missing data or a false extra clears it.
                _requiresDataUpdate = (resultCode == (int)Android.App.Result.Ok && data != null && data.GetBooleanExtra("requiresUpdate", false));
            }
        }

        public override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

			HasOptionsMenu = true;
			// Keeps this instance, with its loaded app and tasks, across activity recreation.
			RetainInstance = true;
            
            // The host must be a ReportActivity; its AppId, ReportId and ReportTitle decide what
            // is loaded and shown.
            activity = Activity as ReportActivity;
            _appId = activity.AppId;
            _reportId = activity.ReportId;

			// The dashboard starts collapsed; ToggleDashboard in OnCreateView applies this.
			_showDashboard = false;
        }
                
		public override void OnCreateOptionsMenu(IMenu menu, MenuInflater inflater)
        {
            inflater.Inflate(Resource.Menu.report, menu);

            // The menu can be inflated again, so the animation on the previous sync view is
            // cleared before the reference is replaced.
            _syncMenuItem?.ActionView.ClearAnimation();
            _syncMenuItem = menu.FindItem(Resource.Id.menu_sync);

            // A tap passes showMessage true, so the user is told when syncing is refused while
            // offline.
            _syncMenuItem.ActionView.Click += async (sender, e) =>
            {
                await CheckForSync(true);
            };

            base.OnCreateOptionsMenu(menu, inflater);
        }

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            var view = inflater.Inflate(Resource.Layout.fragment_report, container, false);

			_filter1Button = view.FindViewById<Button>(Resource.Id.app_filter_1);
			// Opens whichever dialog SelectReport last built for the first filter.
			_filter1Button.Click += (sender, e) => 
			{
				_filter1DialogFragment.Show(FragmentManager, "reportFilter1Dialog");
			};

			FontHelper.SetFontSize(_filter1Button, (int)FontSize.Medium);


			_filter2Button = view.FindViewById<Button>(Resource.Id.app_filter_2);
			_filter2Button.Click += (sender, e) => 
			{
				_filter2DialogFragment.Show(FragmentManager, "reportFilter2Dialog");
			};

			FontHelper.SetFontSize(_filter2Button, (int)FontSize.Medium);

			_gaugeGroup = view.FindViewById<LinearLayout>(Resource.Id.gauge_group);
			_mainView = view.FindViewById<ViewGroup>(Resource.Id.main_view);
			_progressBar = view.FindViewById<ProgressBar>(Resource.Id.progress);
		    _reportHeader = view.FindViewById<LinearLayout>(Resource.Id.report_header);
			_reportRecycler = view.FindViewById<RecyclerView>(Resource.Id.report_items);
			_reportTitle = view.FindViewById<TextView>(Resource.Id.report_title);
			_reportTitle.Text = activity.ReportTitle;
			FontHelper.SetFontSize(_reportTitle, (int)FontSize.Medium);
			_summaryGroup = view.FindViewById<LinearLayout>(Resource.Id.summary_group);

			// Animates layout changes, so swapping layout params in ToggleDashboard slides rather
			// than jumps.
			_mainView.LayoutTransition.EnableTransitionType(LayoutTransitionType.Changing);

			_gaugeExpandedLayoutParameters = (LinearLayout.LayoutParams)_gaugeGroup.LayoutParameters;
			_summaryExpandedLayoutParameters = (LinearLayout.LayoutParams)_summaryGroup.LayoutParameters;

			// Fixed slots: three gauges and four summaries, in layout order.
			_gauges = new ViewGroup[]
			{
				view.FindViewById<ViewGroup>(Resource.Id.gauge1),
				view.FindViewById<ViewGroup>(Resource.Id.gauge2),
				view.FindViewById<ViewGroup>(Resource.Id.gauge3)
			};                  

			_summaries = new ViewGroup[]
			{
				view.FindViewById<ViewGroup>(Resource.Id.summary1),
				view.FindViewById<ViewGroup>(Resource.Id.summary2),
				view.FindViewById<ViewGroup>(Resource.Id.summary3),
				view.FindViewById<ViewGroup>(Resource.Id.summary4)
			};

            ToggleDashboard();

            return view;
        }

        public override void OnDestroyView()
        {
            base.OnDestroyView();

            // Detaches the handler so the retained popup no longer calls into a destroyed view
            // hierarchy.
            if (_moreMenu != null)
            {
                _moreMenu.ItemClick -= OnMoreMenuItemClick;
            }
        }

        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            return base.OnOptionsItemSelected(item);
        }

        public override void OnPause()
        {
            base.OnPause();

            if (_moreMenu.IsShowing)
            {
                _moreMenu.Dismiss();
            }

            // Pairs with the subscription in OnResume, so sync events are handled only while
            // resumed.
            SyncManager.SyncStatusChanged -= OnSyncStatusChanged;
        }

        public override void OnPrepareOptionsMenu(IMenu menu)
        {
            // While sync is unavailable the sync button is disabled and spins with the rotate
            // animation. Once sync is available again, the animation stops and the button is
            // enabled.
            if (SyncManager.IsAppSyncAvailable)
            {
                _syncMenuItem.ActionView.ClearAnimation();
                _syncMenuItem.ActionView.Enabled = true;
            }
            else
            {
                _syncMenuItem.ActionView.Enabled = false;
                _syncMenuItem.ActionView.StartAnimation(AnimationUtils.LoadAnimation(Activity, Resource.Animation.rotate));
            }

            base.OnPrepareOptionsMenu(menu);
        }

        public override async void OnResume()
        {
            base.OnResume();            

            SyncManager.SyncStatusChanged += OnSyncStatusChanged;

            // Acts only when an update is pending and sync is available. It rebinds the current
            // report from local data (loadRemotely false), syncs when connected, then clears the
            // flag.
            if (SyncManager.IsAppSyncAvailable && _requiresDataUpdate)
            {
                SelectReport(SelectedReport, false);

                if (IsConnected)
                {
                    await CheckForSync();
                }

                _requiresDataUpdate = false;
            }
        }

		/// <summary>
		/// Sizes in density-independent pixels, because the second argument is true.
		/// </summary>
		static readonly AbsoluteSizeSpan LargeSizeSpan = new AbsoluteSizeSpan(16, true);
		static readonly AbsoluteSizeSpan SmallSizeSpan = new AbsoluteSizeSpan(12, true);

		/// <summary>
		/// Date-typed filters get a date-range dialog that calls FilterReportsByDate. Every other
		/// type gets a generic dialog that calls FilterReportsByString and also needs the report
		/// id.
		/// </summary>
		private DialogFragment CreateReportFilterDialogFragment(ReportFilter filter, Report report)
		{
			if (filter.Type == ReportColumnDataType.Date)
			{
				return new ReportDateFilterDialogFragment
				{
					DoneCallback = FilterReportsByDate,
					Filter = filter
				};
			}

			else
			{
				return new ReportGenericFilterDialogFragment
				{
					DoneCallback = FilterReportsByString,
					Filter = filter,
					ReportId = report.Id
				};
			}
		}

        private void BindDashboardData()
        {
            // Rebinding UI to dashboard data not allowed while activity is changing configuration
            if (Activity == null || Activity.IsChangingConfigurations)
            {
                return;
            }

            // Rebuilds the options menu so OnPrepareOptionsMenu refreshes the sync button state.
            Activity.InvalidateOptionsMenu();

            if (_moreMenu.IsShowing)
            {
                _moreMenu.Dismiss();
            }
          
            // Finds the report the host asked for by id. If the app has no such report, nothing is
            // rebound and the list keeps its previous adapter.
            SelectedReport = _app.Reports.FirstOrDefault(x => x.Id == _reportId);

            if (SelectedReport != null)
            {
                SelectReport(SelectedReport, true);
            }
        }

		/// <summary>
		/// FilterSettings is an array parallel to SelectedReport.Filters, with one slot per filter
		/// found by name. With filters [Date, Region], a date range chosen for Date fills slot 0
		/// and leaves slot 1 alone. Single throws when no filter, or more than one, has that name.
		/// </summary>
		private void FilterReportsByDate(ReportFilter filter, DateTime? startDate, DateTime? endDate)
		{
			IList<ReportFilter> filters = SelectedReport.Filters;
            
        	var filterValueIndex = filters.IndexOf(filters.Single(f => f.Name == filter.Name));
            
			if (_reportAdapter.FilterSettings == null)
			{
				_reportAdapter.FilterSettings = new ReportFilterSetting[filters.Count()];
			}

			// Either bound being set stores the range. Both null clears the slot, which removes
			// this filter.
			if (startDate != null || endDate != null)
			{
                // Reuses the slot's setting when it is already a date setting; otherwise creates a
                // new one named after the filter.
                var filterValue = _reportAdapter.FilterSettings[filterValueIndex] as ReportDateFilterSetting ?? new ReportDateFilterSetting { Name = filter.Name };

                filterValue.EndDate = endDate;
                filterValue.StartDate = startDate;
				
                _reportAdapter.FilterSettings[filterValueIndex] = filterValue;
			}

			else
			{
				_reportAdapter.FilterSettings[filterValueIndex] = null;
			}

			// Makes the adapter reapply every slot's setting to its rows.
			_reportAdapter.NotifyFilterSettingsChanged();
		}

        private void FilterReportsByString(ReportFilter filter, string value)
        {
            
                IList<ReportFilter> filters = SelectedReport.Filters;
                // Same slot lookup as the date path; Single throws when the name is missing or
                // repeated.
                var filterValueIndex = filters.IndexOf(filters.Single(f => f.Name == filter.Name));

                if (_reportAdapter.FilterSettings == null)
                {
                    _reportAdapter.FilterSettings = new ReportFilterSetting[filters.Count()];
                }

				// Only null clears the slot; an empty string is stored as a value.
				if (value != null)
				{
                    var filterValue = _reportAdapter.FilterSettings[filterValueIndex] as ReportGenericFilterSetting ?? new ReportGenericFilterSetting { Name = filter.Name };

                    filterValue.Value = value;

                    _reportAdapter.FilterSettings[filterValueIndex] = filterValue;
				}

                else
                {
                    _reportAdapter.FilterSettings[filterValueIndex] = null;
                }

                _reportAdapter.NotifyFilterSettingsChanged();
           

        }

        private void OnMoreMenuItemClick(object sender, AdapterView.ItemClickEventArgs e)
        {


                // Compares the clicked position minus one with the skin count. With three skins,
                // positions 4 and up rebind the selected report with remote loading, and position
                // 3 does nothing but close the menu.
                if (e.Position - 1 >= _app.Skins.Count)
                {
                    SelectReport(SelectedReport, true);
                }
                // Any click closes the popup.
                _moreMenu.Dismiss();
        }

        private async void OnSyncStatusChanged(object sender, SyncStatusChangedEventArgs e)
        {
            // Every status change refreshes the sync button, even for other apps.
            Activity.InvalidateOptionsMenu();

            // Syncs only when the event reports sync available for this fragment's app.
            if (e.IsAppSyncAvailable && e.AppId == _appId)
            {
                await CheckForSync();
            }
        }

		/// <summary>
		/// Builds at most two filter buttons; filters after the second get none. A hidden button
		/// keeps its older dialog, but it cannot be tapped.
		/// </summary>
		private void SelectReport(Report report, bool loadRemotely)
		{
			if (report.Filters.Count > 0)
			{
				_filter1Button.Text = report.Filters[0].Name;
				_filter1Button.Visibility = ViewStates.Visible;
				_filter1DialogFragment = CreateReportFilterDialogFragment(report.Filters[0], report);
			}
			else
			{
				_filter1Button.Visibility = ViewStates.Gone;
			}

			if (report.Filters.Count > 1)
			{
				_filter2Button.Text = report.Filters[1].Name;
				_filter2Button.Visibility = ViewStates.Visible;
				_filter2DialogFragment = CreateReportFilterDialogFragment(report.Filters[1], report);
			}
			else
			{
				_filter2Button.Visibility = ViewStates.Gone;
            }

			// Detaches the old adapter's events so a replaced adapter no longer raises them into
			// this fragment.
			if (_reportAdapter != null)
			{
				_reportAdapter.ReportSelected -= OnReportSelected;
				_reportAdapter.ReportCaching -= OnReportCaching;
			}

			_reportAdapter = new ReportAdapter(report, _reportHeader, this, loadRemotely, AppService, AppProvider, "");
			_reportAdapter.ReportSelected += OnReportSelected;
			_reportAdapter.ReportCaching += OnReportCaching;
			// The header view is handed to the adapter, which builds its header into it.
			_reportAdapter.SetHeaderView(_reportHeader);
			_reportRecycler.SetAdapter(_reportAdapter);			
		}

		/// <summary>
		/// Remote load. On success it saves the dashboard locally and then always binds from the
		/// local copy through LoadDashboardOffline.
		/// </summary>
		private async Task LoadDashboard()
        {
            if (_dashboardTask != null && !_dashboardTask.IsCompleted)
            {
                return;
            }

            // No connection or an "offline" status both fall back to the local store.
            if ((!IsConnected) || (OfflineManager.Offline_Status == "offline"))
            {
                await LoadDashboardOffline();
                return;
            }
            else
            {
                // Cancels any earlier load before starting a new one with a fresh token.
                _dashboardCancellationTokenSource?.Cancel();
                _dashboardCancellationTokenSource = new CancellationTokenSource();
                _dashboardTask = AppService.GetAppDashboardAsync(_appId, _dashboardCancellationTokenSource.Token);

                try
                {
                    _app = await _dashboardTask;
                }
                catch (TaskCanceledException)
                {
                    return;
                }
                catch (WebException)
                {
                    await LoadDashboardOffline();
                    return;
                }
                catch (Exception ex)
                {
                    ShowError(ex);
                    return;
                }
                finally
                {
                    // Ends the progress that OnActivityCreated shows while this load runs.
                    HideProgress();
                }

                // A failed local save is reported, but the local reload below still runs.
                if (_app != null)
                {
                    try
                    {
                        await AppProvider.SaveAppDashboardAsync(_app);
                    }
                    catch (Exception ex)
                    {
                        ShowError(ex);
                    }
                }
            }
            // Replaces _app with the stored copy and binds it, so the screen always shows what is
            // on the device.
            await LoadDashboardOffline();
        }

        /// <summary>
        /// Local load. It binds only on success; a cancel or error leaves the screen as it was.
        /// </summary>
        private async Task LoadDashboardOffline(bool loadRemotely = false)
        {
            if (_dashboardTask != null && !_dashboardTask.IsCompleted)
            {
                return;
            }
            // Cancels any earlier load before starting this one with a fresh token.
            _dashboardCancellationTokenSource?.Cancel();
            _dashboardCancellationTokenSource = new CancellationTokenSource();
            _dashboardTask = AppProvider.GetAppDashboardAsync(_appId, _dashboardCancellationTokenSource.Token);

            try
            {
                _app = await _dashboardTask;
            }
            catch (TaskCanceledException)
            {
                return;
            }
            catch (Exception ex)
            {
                ShowError(ex);
                return;
            }
            finally
            {
                HideProgress();
            }
            
            BindDashboardData();
        }

		/// <summary>
		/// Caches one report row for offline use, and only when online. The row is marked as
		/// caching, then the skin is fetched with its lookup lists. A mobapp skin saves its record.
		/// A survey skin saves parents, questions, the matching record and its answers. The lookup
		/// lists are saved last.
		/// </summary>
		private async void OnReportCaching(object sender, ReportAdapter.ReportSelectedEventArgs e)
		{
            if ((!IsConnected) || (OfflineManager.Offline_Status == "offline"))
            {
                return;
            }
            
			var report = SelectedReport;
			// e.Index indexes the adapter's ItemKeys to get the record id.
			var recordId = _reportAdapter.ItemKeys[e.Index];
			// A report whose skin is not in the loaded app has no skin to cache the row with, so
			// the row is left as it is.
			var skin = _app.Skins.SingleOrDefault(s => s.Id == report.SkinId);
			if (skin == null)
			{
				return;
			}
			_reportAdapter.SetCachingItem(recordId, true);
			_reportAdapter.NotifyDataSetChanged();

			// True only once the row's own record is stored; the lookup lists are saved either
			// way.
			bool saved = false;
			var taskList = new List<Task>();

			try
			{
				var skinTuple = await SurveyService.GetSkinForCachingAsync(skin.Id);

				if (skinTuple.Skin.Type == SkinType.Mobapp)
				{
					MobappRecord mobappRecord = await MobappService.GetMobappRecordAsync(skin.Id, recordId);

					await MobappProvider.SaveMobappRecordAsync(mobappRecord, e.Index, skin.Id, true);

					saved = true;
				}
				else
				{
					// Save parents
					IList<SurveyParent> parents = await SurveyService.GetSurveyParentsAsync(skin.Id);

					await SurveyProvider.SaveSurveyParentsAsync(parents, skin.Id);

					SurveyRecord answers = await SurveyService.GetSurveyAnswersAsync(recordId, (Survey)skin);
					// The parent comes from the first answer. No answers gives 0, which skips the
					// record lookup and leaves saved false.
					int parentId = answers == null || answers.Answers.Count == 0 ? 0 : answers.Answers[0].ParentId;
					if (parentId != 0)
					{
						// Save a copy of the questions to ensure all read-only entity fields are cached, also so report captions like Active Status are known to the user
						if (skin.Type != SkinType.Survey)
						{
							var questions = await SurveyService.GetSurveyQuestionsAsync(skin.Id, parentId);

							await SurveyProvider.SaveSurveyQuestionsAsync(questions, skin.Id, parentId);
						}

						var surveyRecords = await SurveyService.GetSurveyRecordsAsync(skin.Id, parentId);

						// A record missing from the parent's records leaves saved false; the row
						// then ends as not cached.
						SurveyRecordPrimitives surveyRecord = surveyRecords.Item2.SingleOrDefault(r => r.Id == recordId);

						if (surveyRecord != null)
						{
							await SurveyProvider.SaveSurveyRecordsAsync(new SurveyRecordPrimitives[] { surveyRecord }, (Survey)skin, parentId);

							// Answers are stored only when the report opens records for an action
							// other than View.
							if (report.SkinAction != SkinAction.View)
							{
								await SurveyProvider.SaveSurveyAnswersAsync(answers, skin.Id, surveyRecord);
							}

							saved = true;
						}
					}

					// Each relationship group has its own try, so a failure here neither stops
					// caching nor reaches the handlers below.
					try
					{
						foreach (var list in (skinTuple.Skin as Survey).QuestionRelationships)
						{
							await SurveyProvider.SaveRelationshipItemsAsync(list.Value.ToList(), skinTuple.Skin.Id, list.Key);
						}
					}
					catch
					{
					}

					try
					{
						foreach (var list in (skinTuple.Skin as Survey).PrimaryRelationships)
						{
							await SurveyProvider.SaveRelationshipItemsAsync(list.Value.ToList(), skinTuple.Skin.Id, list.Key);
						}
					}
					catch
					{
					}
				}

				// Each non-null group in the tuple becomes one save task. All of them, plus
				// marking the skin as cached, run together under Task.WhenAll. Any failure goes to
				// the catches below.
				if (skinTuple.OwnerItems != null)
				{
					taskList.AddRange(skinTuple.OwnerItems.Select(list => SurveyProvider.SaveOwnerItemsAsync(list.Value, skin.Id)));
				}

				if (skinTuple.ReferenceItems != null)
				{
					taskList.AddRange(skinTuple.ReferenceItems.Select(list => SurveyProvider.SaveReferenceItemsAsync(list.Value, skin.Id, list.Key)));
				}

				if (skinTuple.RelationshipItems != null)
				{
					taskList.AddRange(skinTuple.RelationshipItems.Select(list => SurveyProvider.SaveRelationshipItemsAsync(list.Value, skinTuple.Skin.Id, list.Key)));
				}

				taskList.Add(SurveyProvider.UpdateSkinAsCachedAsync(skin.Id));
				await Task.WhenAll(taskList);

				// A row counts as cached only when its own record was stored.
				if (saved)
				{
					_reportAdapter.SetCachedItem(recordId);
				}
				else
				{
					_reportAdapter.SetCachingItem(recordId, false);
				}
			}
			catch (WebException ex)
			{
				ShowNetworkError(ex);
			}
			catch (Exception ex)
			{
				ShowError(ex);
			}
			finally
			{
				// Runs on success and failure alike, so the row never stays marked as caching, and
				// the list is redrawn.
				_reportAdapter.SetCachingItem(recordId, false);
				_reportAdapter.NotifyDataSetChanged();
            }
		}

		/// <summary>
		/// Opens the tapped row. A survey skin gets only the selected id. Other skins get every row
		/// key serialized, plus the tapped index and the skin field id. Both kinds get the action,
		/// app id and serialized skin.
		/// </summary>
		private void OnReportSelected(object sender, ReportAdapter.ReportSelectedEventArgs e)
		{
			var report = SelectedReport;
			var recordId = _reportAdapter.ItemKeys[e.Index];
			var skin = _app.Skins.SingleOrDefault(s => s.Id == report.SkinId);
            Intent intent;

			if (skin is Survey)
			{
				intent = new Intent(Activity, typeof(SurveyActivity))
				.PutExtra("selectedId", _reportAdapter.ItemKeys[e.Index]);
			}
			else
			{

				intent = new Intent(Activity, typeof(MobappActivity))
				.PutExtra("isReport", true)
				.PutExtra("recordIds", Parameter.Serialize(_reportAdapter.ItemKeys))
				.PutExtra("selectedFieldId", report.SkinFieldId)
				.PutExtra("selectedIndex", e.Index);
			}

			intent.PutExtra("action", (int)report.SkinAction)
			.PutExtra("appId", _app.Id)
			.PutExtra("skin", Parameter.Serialize(skin));
			
			// The result returns through OnActivityResult under SkinRequestCode.
			StartActivityForResult(intent, SkinRequestCode);
		}

        /// <summary>
        /// Places the popup relative to the overflow item. With density 2 the unit is 8px. A 56dp
        /// action bar (112px) with a 96px-tall anchor gives padding (112 - 96) / 2 = 8.
        /// </summary>
        private void ShowMoreMenu(IMenuItem item)
        {
            int[] location = new int[2];
            // Anchor ListPopupWindow to overflow menu item
            View moreMenu = Activity.FindViewById(item.ItemId);
            moreMenu.GetLocationInWindow(location);

            // ListPopupWindow includes top and bottom padding in popup window size calculation
            int paddingUnit = (int)(4 * Resources.DisplayMetrics.Density);

            int padding = paddingUnit;

            int itemHeight = Resources.GetDimensionPixelSize(Resource.Dimension.single_line_item_height);
            bool displayAbove = Resources.GetBoolean(Resource.Boolean.display_popup_above);

            // getSupportActionBarSize not available until API 21- use themeAttributes approach instead
            var typedValue = new TypedValue();
            int popupWidth = Resources.GetDimensionPixelSize(Resource.Dimension.popup_window_width);

            if (Activity.Theme.ResolveAttribute(Android.Resource.Attribute.ActionBarSize, typedValue, true))
            {
                // Centres the gap between the action bar height and the anchor height; a negative
                // result is clamped to 0.
                padding = Math.Max((TypedValue.ComplexToDimensionPixelSize(typedValue.Data, Resources.DisplayMetrics) - moreMenu.Height) / 2, 0);
            }

            int totalHeight = (displayAbove ? (padding * 2) : 0);

            _moreMenu.AnchorView = moreMenu;
            // Aligns the popup's right edge with the fragment view's right edge, inset by the
            // padding, or by one unit when the padding is 0.
            _moreMenu.HorizontalOffset = View.Right - location[0] - popupWidth - (padding == 0 ? paddingUnit : padding);

            _moreMenu.VerticalOffset = (-moreMenu.Height - totalHeight);
            var popupBottom = ((View.Bottom + totalHeight));

            // When all items at item height would be taller than the fragment bottom plus padding,
            // the popup height is capped there.
            if ((itemHeight * _moreMenuAdapter.Count) > popupBottom)
            {
                _moreMenu.Height = popupBottom;
            }

            _moreMenu.SetContentWidth(popupWidth);

            _moreMenu.Show();
        }

		private void HideProgress()
		{
			_progressBar.Visibility = ViewStates.Gone;
			_mainView.Visibility = ViewStates.Visible;
		}

		private void ShowProgress()
		{
			_mainView.Visibility = ViewStates.Gone;
			_progressBar.Visibility = ViewStates.Visible;
		}

        private async Task CheckForSync(bool showMessage = false)
        {
            // An empty status syncs. "offline" refuses, with a message only for user taps. Any
            // other status does nothing.
            if (OfflineManager.Offline_Status == "")
            {
                await SyncApp();
            }
            else if (OfflineManager.Offline_Status == "offline")
            {
                if (showMessage)
                {
                    ShowError("Cannot sync while offline");
                }
                return;
            }
        }

        private async Task SyncApp()
        {
            // A sync still running absorbs further requests.
            if (_syncTask != null && !_syncTask.IsCompleted)
            {
                return;
            }

            _syncCancellationTokenSource?.Cancel();
            _syncCancellationTokenSource = new CancellationTokenSource();

            Toast toast = Toast.MakeText(Activity, Resource.String.toastSyncing, ToastLength.Long);
            toast.Show();

            var dataLogInfo = new DataLogInfo(Context, AppService);
            // DataLogInfo turns the app's data log into XML. The "No Connection" result ends the
            // call before any sync starts.
            string appSyncData = dataLogInfo.ToXML();

            if (appSyncData == "No Connection")
            {
                return;
            }

            // Set before the sync and cleared only after it and the reload succeed, so any early
            // return leaves OnResume to sync again.
            _requiresDataUpdate = true;
            // The progress object has no handler attached, so progress reports are dropped.
            _syncTask = SyncManager.SyncApp(appSyncData, _appId, _syncCancellationTokenSource.Token, new Progress<AllAppsSyncProgressEventArgs>());

            try
            {
                await _syncTask;
            }
            catch (TaskCanceledException)
            {
                return;
            }
            catch (WebException)
            {
                // A network failure during sync falls back to the local dashboard.
                await LoadDashboardOffline();
                return;
            }
            catch (Exception ex)
            {
                ShowError(ex);
                return;
            }
            finally
            {
                toast.Cancel();
                // Activity can be null if the fragment detached during the sync.
                Activity?.InvalidateOptionsMenu();
            }
            // Reloads the dashboard so the screen shows the synced data.
            await LoadDashboard();

            _requiresDataUpdate = false;
        }

		/// <summary>
		/// Applies _showDashboard by swapping in the expanded or the zero-height parameters for
		/// both groups; the main view's Changing transition animates the swap.
		/// </summary>
		private void ToggleDashboard()
		{
			_gaugeGroup.LayoutParameters = _showDashboard ? _gaugeExpandedLayoutParameters : _gaugeCollapsedLayoutParameters;
			_summaryGroup.LayoutParameters = _showDashboard ? _summaryExpandedLayoutParameters : _summaryCollapsedLayoutParameters;
		}
	}
}
