/*
 * Shows one app's dashboard of three gauge slots, four summary slots and a report list with up to
 * two filters, and lets the user open forms, cache data for offline use and sync. When connected,
 * the dashboard is fetched from AppService, saved through AppProvider and then read back from
 * AppProvider to be bound. Without a connection it is read from AppProvider straight away. The
 * shared state is _app, _selectedReportIndex and _reportAdapter, and _dashboardTask and _syncTask
 * stop a second load or sync from starting while one runs. Forms are started for a result so that
 * a returned "requiresUpdate" flag can rebuild the report and trigger a sync on the next resume.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Android.Animation;
using Android.Content;
using Android.Graphics;
using Android.OS;
using Android.Support.V4.App;
using Android.Support.V7.Widget;
using Android.Text;
using Android.Text.Style;
using Android.Util;
using Android.Views;
using Android.Views.Animations;
using Android.Widget;
using Obbevan.eApp.Entities;
using Obbevan.eApp.Mobile.UI.Common;
using Obbevan.eApp.Mobile.UI.Skins.Mobapps;
using Obbevan.eApp.Mobile.UI.Skins.Surveys;
using Obbevan.eApp.Mobile.UI.Utils;
using Obbevan.eApp.Mobile.UI.Widgets;
using Obbevan.eApp.Services;
using Obbevan.eApp.Sync;

namespace Obbevan.eApp.Mobile.UI.Apps {
    public class AppFragment : BaseFragment {
        private static readonly AbsoluteSizeSpan LargeSizeSpan = new AbsoluteSizeSpan(16, true);

        private static readonly AbsoluteSizeSpan SmallSizeSpan = new AbsoluteSizeSpan(12, true);

        /// <summary>
        /// Zero-height layouts that ToggleDashboard swaps in to collapse the gauge and summary
        /// groups while keeping their full width.
        /// </summary>
        private readonly LinearLayout.LayoutParams _gaugeCollapsedLayoutParameters =
            new LinearLayout.LayoutParams(LinearLayout.LayoutParams.MatchParent, 0);

        private readonly LinearLayout.LayoutParams _summaryCollapsedLayoutParameters =
            new LinearLayout.LayoutParams(LinearLayout.LayoutParams.MatchParent, 0);

        /// <summary>
        /// One request code covers both skin forms and report rows, so OnActivityResult treats
        /// every form the same way.
        /// </summary>
        internal const int SkinRequestCode = 1;

        /// <summary>
        /// Null until the first load finishes. RetainInstance keeps it across configuration
        /// changes, so OnActivityCreated rebinds it instead of loading it again.
        /// </summary>
        private App _app;

        /// <summary>
        /// Comes from the "appId" intent extra, defaulting to 0. It keys the remote and local
        /// dashboard loads and is used to ignore sync events for other apps.
        /// </summary>
        private int _appId;

        private CancellationTokenSource _dashboardCancellationTokenSource;

        /// <summary>
        /// A task that is not completed means a dashboard load is in flight. Both load methods then
        /// return at once, and OnActivityCreated shows the progress bar again.
        /// </summary>
        private Task<App> _dashboardTask;

        private Button _filter1Button;

        private DialogFragment _filter1DialogFragment;

        private Button _filter2Button;

        private DialogFragment _filter2DialogFragment;

        private LinearLayout _gaugeGroup;

        private LinearLayout.LayoutParams _gaugeExpandedLayoutParameters;

        private IList<ViewGroup> _gauges;

        private ViewGroup _mainView;

        private ListPopupWindow _moreMenu;

        private MoreMenuAdapter _moreMenuAdapter;

        private ProgressBar _progressBar;

        /// <summary>
        /// Index into _app.Reports. -1 means no report has been selected yet; BindDashboardData
        /// turns it into 0.
        /// </summary>
        private int _selectedReportIndex = -1;

        private ReportAdapter _reportAdapter;

        private LinearLayout _reportHeader;

        private RecyclerView _reportRecycler;

        private TextView _reportTitle;

        /// <summary>
        /// Set from a form's result and for the length of a sync. While true, SelectReport builds a
        /// new ReportAdapter even for the report that is already selected.
        /// </summary>
        private bool _requiresDataUpdate;

        /// <summary>
        /// Taken from the "showDashboard" extra, defaulting to true, and flipped by the toggle menu
        /// action.
        /// </summary>
        private bool _showDashboard;

        private IList<ViewGroup> _summaries;

        private LinearLayout.LayoutParams _summaryExpandedLayoutParameters;

        private LinearLayout _summaryGroup;

        private CancellationTokenSource _syncCancellationTokenSource;

        private IMenuItem _syncMenuItem;

        private Task _syncTask;

        public IAppProvider AppProvider { get; set; }

        public IAppService AppService { get; set; }

        public IMobappProvider MobappProvider { get; set; }

        public IMobappService MobappService { get; set; }

        public ISurveyProvider SurveyProvider { get; set; }

        public ISurveyService SurveyService { get; set; }

        public SyncManager SyncManager { get; set; }

        /// <summary>
        /// Assigned in OnCreateView. NoNetworkBar is built in OnCreate, before this view exists,
        /// and gets the bar view later through its BarView property.
        /// </summary>
        public LinearLayout _noNetworkRedBar;
        private NoNetworkBar _noNetworkBar;


        /// <summary>
        /// async void lifecycle override. The popup menu and layout manager are set up before any
        /// await on a dashboard load, because BindDashboardData dismisses and fills _moreMenu.
        /// </summary>
        public override async void OnActivityCreated(Bundle savedInstanceState) {
            base.OnActivityCreated(savedInstanceState);

            try {
                var settings  = await AppProvider.GetSettings();
                SettingsManager.ProcessSettings(settings);
            } catch {
                // Any failure reading or applying the stored settings falls back to a font size of
                // 1, so the rest of the screen still loads.
                SettingsManager.FontSize = 1;
            }

            _moreMenu = new ListPopupWindow(Activity) {Modal = true};
            _moreMenu.ItemClick += OnMoreMenuItemClick;

            // A span count of 1 lays the report rows out in a single column.
            _reportRecycler.SetLayoutManager(new GridLayoutManager(Activity, 1) { AutoMeasureEnabled = false });

            // With a retained instance, a load started before a rotation may still be running, so
            // the new views show progress until it ends.
            if(_dashboardTask != null && !_dashboardTask.IsCompleted)
                ShowProgress();

            // A retained _app from before a configuration change is only rebound. LoadDashboard
            // itself falls back to the local copy on a network error.
            if(_app == null) {
                if(IsConnected)
                    await LoadDashboard();
                else
                    await LoadDashboardOffline(false);
            } else {
                BindDashboardData();
            }
        }

        /// <summary>
        /// The flag is set to the result of the check, not only raised. A cancelled form, or one
        /// that does not return "requiresUpdate" as true, clears any earlier pending update.
        /// </summary>
        public override void OnActivityResult(int requestCode, int resultCode, Intent data) {
            base.OnActivityResult(requestCode, resultCode, data);

            if(requestCode == SkinRequestCode)
                _requiresDataUpdate = resultCode == (int) global::Android.App.Result.Ok && data != null && data.GetBooleanExtra("requiresUpdate", false);
        }

        public override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            HasOptionsMenu = true;
            // RetainInstance keeps this object, with its loaded app and running tasks, across
            // activity recreation, so OnCreate and the intent reads run once per retained
            // instance.
            RetainInstance = true;

            _appId = Activity.Intent.GetIntExtra("appId", 0);
            _showDashboard = Activity.Intent.GetBooleanExtra("showDashboard", true);
           
            // The bar is created once and is given TrySync as the action to run. Its view is still
            // null at this point.
            if(_noNetworkBar == null)
            {
                _noNetworkBar = new NoNetworkBar(_noNetworkRedBar, Context, AppProvider, TrySync);
            }
        }

        /// <summary>
        /// Runs again on every InvalidateOptionsMenu. The old sync action view's animation is
        /// cleared before the field is replaced, and the new action view gets its own click
        /// handler.
        /// </summary>
        public override void OnCreateOptionsMenu(IMenu menu, MenuInflater inflater) {
            inflater.Inflate(Resource.Menu.apps, menu);

            _syncMenuItem?.ActionView.ClearAnimation();
            _syncMenuItem = menu.FindItem(Resource.Id.menuActionSync);
            _syncMenuItem.ActionView.Click += async (sender, e) => {
                await CheckForSyncAppFragment(true);
            };

            base.OnCreateOptionsMenu(menu, inflater);
        }

        /// <summary>
        /// Each filter button opens the dialog that SelectReport built for the current report.
        /// Failures such as no dialog having been created yet are swallowed.
        /// </summary>
        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState) {
            View view = inflater.Inflate(Resource.Layout.app, container, false);

            _filter1Button = view.FindViewById<Button>(Resource.Id.filter1Button);
            _filter1Button.Click += (a, b) => {
                try {
                    _filter1DialogFragment.Show(FragmentManager, "reportFilter1Dialog");
                } catch {
                    //ignored
                }
            };

            _filter2Button = view.FindViewById<Button>(Resource.Id.filter2Button);
            _filter2Button.Click += (a, b) => {
                try {
                    _filter2DialogFragment.Show(FragmentManager, "reportFilter2Dialog");
                } catch {
                    //ignored
                }
            };

            _gaugeGroup = view.FindViewById<LinearLayout>(Resource.Id.gaugeGroup);
            _mainView = view.FindViewById<ViewGroup>(Resource.Id.mainView);
            _progressBar = view.FindViewById<ProgressBar>(Resource.Id.progressBar);
            _reportHeader = view.FindViewById<LinearLayout>(Resource.Id.reportHeader);
            _reportRecycler = view.FindViewById<RecyclerView>(Resource.Id.reportRecycler);
            _reportTitle = view.FindViewById<TextView>(Resource.Id.reportTitle);
            FontHelper.SetFontSize(_reportTitle);
            _summaryGroup = view.FindViewById<LinearLayout>(Resource.Id.summaryGroup);

            // Lets the main view animate the height change when ToggleDashboard swaps the group
            // layouts.
            _mainView.LayoutTransition.EnableTransitionType(LayoutTransitionType.Changing);
            // The expanded layouts must be captured from the inflated XML before ToggleDashboard
            // can replace them with the collapsed ones; otherwise the full-height state could not
            // be restored.
            _gaugeExpandedLayoutParameters = (LinearLayout.LayoutParams) _gaugeGroup.LayoutParameters;
            _summaryExpandedLayoutParameters = (LinearLayout.LayoutParams) _summaryGroup.LayoutParameters;

            // Fixed slots that BindDashboardData fills by position from _app.Gauges and
            // _app.Summaries. The click handlers look them up by position.
            _gauges = new[] {
                view.FindViewById<ViewGroup>(Resource.Id.gauge1),
                view.FindViewById<ViewGroup>(Resource.Id.gauge2),
                view.FindViewById<ViewGroup>(Resource.Id.gauge3)
            };

            _summaries = new[] {
                view.FindViewById<ViewGroup>(Resource.Id.summary1),
                view.FindViewById<ViewGroup>(Resource.Id.summary2),
                view.FindViewById<ViewGroup>(Resource.Id.summary3),
                view.FindViewById<ViewGroup>(Resource.Id.summary4)
            };

            // Applies the current _showDashboard to the new views, which also restores the
            // collapsed state after a rotation.
            ToggleDashboard();

            _noNetworkRedBar = view.FindViewById<LinearLayout>(Resource.Id.noNetworkLinearLayout);
            _noNetworkBar.BarView = _noNetworkRedBar;
            // The offline banner is shown only when the offline status is the empty string and the
            // bar reports no connection.
            if(OfflineManager.Offline_Status == "" && _noNetworkBar != null && _noNetworkBar.NoConnection())
                _noNetworkBar.ShowOfflineMessage();

            Console.WriteLine(string.Format("Report Index: {0}", _selectedReportIndex));

            return view;
        }

        /// <summary>
        /// The ItemClick handler is removed here because OnActivityCreated builds a new
        /// ListPopupWindow and attaches a new handler for each view.
        /// </summary>
        public override void OnDestroyView() {
            base.OnDestroyView();

            if(_moreMenu != null)
                _moreMenu.ItemClick -= OnMoreMenuItemClick;
        }

        public override bool OnOptionsItemSelected(IMenuItem item) {
            switch(item.ItemId) {
                case Resource.Id.menuActionMore:
                    ShowMoreMenu(item);
                    return true;

                case Resource.Id.menuActionToggleDashboard:
                    _showDashboard = !_showDashboard;
                    ToggleDashboard();
                    return true;
            }

            return base.OnOptionsItemSelected(item);
        }

        /// <summary>
        /// Unsubscribing here pairs with the subscription in OnResume, so sync events are handled
        /// only while the fragment is resumed.
        /// </summary>
        public override void OnPause() {
            base.OnPause();

            if(_moreMenu.IsShowing)
                _moreMenu.Dismiss();

            SyncManager.SyncStatusChanged -= OnSyncStatusChanged;
        }

        /// <summary>
        /// While an app sync is unavailable, the sync action is disabled and spins. More is enabled
        /// only once an app is loaded, because its menu is built from _app.
        /// </summary>
        public override void OnPrepareOptionsMenu(IMenu menu)
        {
            if(SyncManager.IsAppSyncAvailable)
            {
                _syncMenuItem.ActionView.ClearAnimation();
                _syncMenuItem.ActionView.Enabled = true;
            }
            else
            {
                _syncMenuItem.ActionView.Enabled = false;
                _syncMenuItem.ActionView.StartAnimation(AnimationUtils.LoadAnimation(Activity, Resource.Animator.spin_around));
            }

            menu.FindItem(Resource.Id.menuActionMore).SetEnabled(_app != null);
            base.OnPrepareOptionsMenu(menu);
        }

        /// <summary>
        /// A pending data update is applied only when a sync is available. Otherwise the flag stays
        /// set until a later resume.
        /// </summary>
        public override async void OnResume() {
            base.OnResume();

            SyncManager.SyncStatusChanged += OnSyncStatusChanged;

            if(SyncManager.IsAppSyncAvailable) {
                if(_requiresDataUpdate) {
                    // Rebuilds the current report adapter because _requiresDataUpdate is still
                    // true, then clears the flag after the sync check. An app without reports
                    // has none selected (-1) to rebuild.
                    if(_selectedReportIndex != -1)
                        SelectReport(_selectedReportIndex, false);
                    if(IsConnected)
                        await CheckForSyncAppFragment();
                    _requiresDataUpdate = false;
                }
            }
        }

        /// <summary>
        /// Called by MoreMenuAdapter with an index into _app.Skins. The row shows as caching while
        /// the skin's lookup data is downloaded and saved locally, and the finally block always
        /// clears that state.
        /// </summary>
        async void CacheSkin(int index) {
            if(!IsConnected || OfflineManager.Offline_Status == "offline")
                return;

            int skinId = _app.Skins[index].Id;
            _moreMenuAdapter.SetCachingItem(skinId, true);
            _moreMenuAdapter.NotifyDataSetChanged();

            try {
                List<Task> taskList = new List<Task>();
                var skinResult = await SurveyService.GetSkinForCachingAsync(skinId);

                // For non-Mobapp skins the survey parents are saved first. Each relationship loop
                // has its own try, so a failure stops only the rest of that loop.
                if(skinResult.Skin.Type != SkinType.Mobapp) {
                    var surveyParents = await SurveyService.GetSurveyParentsAsync(skinId);
                    await SurveyProvider.SaveSurveyParentsAsync(surveyParents, skinId);
                    try {
                        foreach(var relationshipList in (skinResult.Skin as Survey).QuestionRelationships)
                            await SurveyProvider.SaveRelationshipItemsAsync(relationshipList.Value.ToList(), skinResult.Skin.Id, relationshipList.Key);
                    } catch {
                        //ignored
                    }
                    try {
                        foreach(var relationshipList in (skinResult.Skin as Survey).PrimaryRelationships)
                            await SurveyProvider.SaveRelationshipItemsAsync(relationshipList.Value.ToList(), skinResult.Skin.Id, relationshipList.Key);
                    } catch {
                        //ignored
                    }
                }

                // Each dictionary entry becomes one save task, and null collections are skipped.
                // Owner items are saved under the skin only, while the other two also pass the
                // entry key.
                if(skinResult.OwnerItems != null)
                    taskList.AddRange(skinResult.OwnerItems.Select(list => SurveyProvider.SaveOwnerItemsAsync(list.Value, skinId)));
                if(skinResult.ReferenceItems != null)
                    taskList.AddRange(skinResult.ReferenceItems.Select(list => SurveyProvider.SaveReferenceItemsAsync(list.Value, skinId, list.Key)));
                if(skinResult.RelationshipItems != null)
                    taskList.AddRange(skinResult.RelationshipItems.Select(list => SurveyProvider.SaveRelationshipItemsAsync(list.Value, skinId, list.Key)));

                taskList.Add(SurveyProvider.UpdateSkinAsCachedAsync(skinId));
                // Marking the skin as cached runs alongside the item saves. If any task fails, the
                // await throws, SetCachedItem is skipped and the error goes to the catch blocks.
                await Task.WhenAll(taskList);

                _moreMenuAdapter.SetCachedItem(skinId);
            } catch(System.Net.WebException e) {
                ShowNetworkError(e);
            } catch(Exception e) {
                ShowError(e);
            } finally {
                _moreMenuAdapter.SetCachingItem(skinId, false);
                _moreMenuAdapter.NotifyDataSetChanged();
            }
        }

        /// <summary>
        /// Date columns get a date-range dialog that calls FilterReportsByDate. Any other type gets
        /// the generic dialog, which also needs the report id and calls FilterReportsByString.
        /// </summary>
        private DialogFragment CreateReportFilterDialogFragment(ReportFilter filter, Report report) {
            return filter.Type == ReportColumnDataType.Date
                       ? new ReportDateFilterDialogFragment {
                           DoneCallback = FilterReportsByDate,
                           Filter = filter
                       }
                       : new ReportGenericFilterDialogFragment {
                           DoneCallback = FilterReportsByString,
                           Filter = filter,
                           ReportId = report.Id
                       };
        }

        /// <summary>
        /// Skipped while the activity is missing or being recreated; OnActivityCreated on the new
        /// activity rebinds the retained _app.
        /// </summary>
        private void BindDashboardData() {
            if(Activity == null || Activity.IsChangingConfigurations)
                return;

            Activity.Title = _app.Name;
            Activity.InvalidateOptionsMenu();

            if(_moreMenu.IsShowing)
                _moreMenu.Dismiss();

            _moreMenuAdapter = new MoreMenuAdapter(_app.Skins, _app.Reports, CacheSkin, Activity);
            _moreMenu.SetAdapter(_moreMenuAdapter);

            // Each slot has its own try. If the app has fewer than three gauges, the extra slots
            // fail on the index and keep what they showed before.
            for(int i = 0, count = _gauges.Count; i < count; i++) {
                try {
                    ViewGroup gaugeGroup = _gauges[i];
                    RadialProgressView radialProgressView = gaugeGroup.FindViewById<RadialProgressView>(Resource.Id.gaugeGauge);
                    TextView gaugeTextView = gaugeGroup.FindViewById<TextView>(Resource.Id.gaugeText);
                    FontHelper.SetFontSize(gaugeTextView);

                    gaugeGroup.Click += OnGaugeClick;

                    radialProgressView.Label = _app.Gauges[i].Value.ToString(CultureInfo.InvariantCulture);
                    radialProgressView.LabelSize = FontHelper.GetNewSize(50F);
                    // The value to threshold ratio is capped at 1, so a value of 50 against a
                    // threshold of 40 draws a full ring.
                    radialProgressView.Progress = Math.Min(_app.Gauges[i].Value / _app.Gauges[i].Threshold, 1);
                    // OR-ing in the alpha byte makes the stored RGB colour fully opaque: 0x3366CC
                    // becomes 0xFF3366CC.
                    radialProgressView.ProgressColor = new Color(unchecked((int) 0xFF000000) | _app.Gauges[i].Color);

                    gaugeTextView.Text = _app.Gauges[i].Label;
                } catch {
                    //ignored
                }
            }

            for(int i = 0, count = _summaries.Count; i < count; i++) {
                try {
                    ViewGroup summaryGroup = _summaries[i];

                    string title = _app.Summaries[i].Title;
                    string value = _app.Summaries[i].Value.ToString(CultureInfo.InvariantCulture);

                    // The text is value, newline, then title. With value "12" and title "Open"
                    // (newline is "\n" here), the first span covers 0 to 2 and the second covers 2
                    // to 7, that is the newline and the title.
                    var spannableString = new SpannableString(value + System.Environment.NewLine + title);
                    spannableString.SetSpan(
                        new AbsoluteSizeSpan((int) FontHelper.GetNewSize(16F, 3), true), 0, value.Length, SpanTypes.ExclusiveExclusive);
                    spannableString.SetSpan(
                        new AbsoluteSizeSpan((int) FontHelper.GetNewSize(12F, 3), true), value.Length, value.Length + title.Length + 1, SpanTypes.ExclusiveExclusive);

                    summaryGroup.Click += OnSummaryClick;
                    Button summaryButton = summaryGroup.FindViewById<Button>(Resource.Id.summaryButton);
                    summaryButton.SetText(spannableString, TextView.BufferType.Spannable);
                    summaryGroup.SetBackgroundColor(new Color(unchecked((int) 0xFF000000) | _app.Summaries[i].Color));
                } catch {
                    //ignored
                }
            }

            // Keeps the previously selected report when it still exists. -1 becomes 0, and an
            // index past the end (for example 5 when only 3 reports now load) falls back to 0.
            if(_app.Reports.Count > 0)
                SelectReport(_selectedReportIndex < _app.Reports.Count ? Math.Max(_selectedReportIndex, 0) : 0, true);
        }

        /// <summary>
        /// The filter is matched by name within the selected report; Single throws unless exactly
        /// one matches. FilterSettings holds one slot per filter and is created on first use.
        /// Clearing both dates empties the slot, and a slot of the same type is updated in place.
        /// </summary>
        private void FilterReportsByDate(ReportFilter filter, DateTime? startDate, DateTime? endDate) {
            IList<ReportFilter> filters = _app.Reports[_selectedReportIndex].Filters;
            int filterIndex = filters.IndexOf(filters.Single(f => f.Name == filter.Name));

            if(_reportAdapter.FilterSettings == null)
                _reportAdapter.FilterSettings = new ReportFilterSetting[filters.Count];

            if(startDate.HasValue || endDate.HasValue) {
                ReportDateFilterSetting setting = _reportAdapter.FilterSettings[filterIndex] as ReportDateFilterSetting ??
                                                  new ReportDateFilterSetting { Name = filter.Name };
                setting.EndDate = endDate;
                setting.StartDate = startDate;

                _reportAdapter.FilterSettings[filterIndex] = setting;
            } else
                _reportAdapter.FilterSettings[filterIndex] = null;

            _reportAdapter.NotifyFilterSettingsChanged();
        }

        /// <summary>
        /// Same slot handling as the date filter. A null value removes the filter, and any other
        /// value, including an empty string, is stored.
        /// </summary>
        private void FilterReportsByString(ReportFilter filter, string value) {
            IList<ReportFilter> filters = _app.Reports[_selectedReportIndex].Filters;
            int filterIndex = filters.IndexOf(filters.Single(f => f.Name == filter.Name));

            if(_reportAdapter.FilterSettings == null)
                _reportAdapter.FilterSettings = new ReportFilterSetting[filters.Count];

            if(value != null) {
                ReportGenericFilterSetting setting = _reportAdapter.FilterSettings[filterIndex] as ReportGenericFilterSetting ??
                                                     new ReportGenericFilterSetting { Name = filter.Name };
                setting.Value = value;

                _reportAdapter.FilterSettings[filterIndex] = setting;
            } else
                _reportAdapter.FilterSettings[filterIndex] = null;

            _reportAdapter.NotifyFilterSettingsChanged();
        }

        private void OnMoreMenuItemClick(object sender, AdapterView.ItemClickEventArgs e) {
            // Menu position 0 is taken by a header row, then visible skins, then a second header,
            // then reports. With 3 visible skins, position 5 maps to report 0. SelectSkin takes an
            // index in _app.Skins, which includes hidden skins, so the visible skin is looked up
            // there.
            int skinCount = _app.Skins.Count(p => !p.HideSkin);
            if(e.Position - 1 < skinCount)
                SelectSkin(_app.Skins.IndexOf(_app.Skins.Where(p => !p.HideSkin).ElementAt(e.Position - 1)));
            else
                SelectReport(e.Position - skinCount - 2, true);
            
            _moreMenu.Dismiss();
        }

        /// <summary>
        /// Invalidating the menu lets OnPrepareOptionsMenu start or stop the sync spinner. A sync
        /// check runs only when sync becomes available for this fragment's app.
        /// </summary>
        private async void OnSyncStatusChanged(object sender, SyncStatusChangedEventArgs e) {
            Activity.InvalidateOptionsMenu();

            if(e.IsAppSyncAvailable && e.AppId == _appId)
                await CheckForSyncAppFragment();
        }

        /// <summary>
        /// Shows at most the first two filters. A new adapter is built when the report changes,
        /// when none exists or when an update is pending. The old adapter's handlers are removed
        /// first so it can no longer raise caching or open events.
        /// </summary>
        private void SelectReport(int index, bool loadRemotely) {
            var report = _app.Reports[index];

            // Set title and filter buttons
            _reportTitle.Text = report.Title;

            if(report.Filters.Count > 0) {
                _filter1Button.Text = report.Filters[0].Name;
                _filter1Button.Visibility = ViewStates.Visible;
                _filter1DialogFragment = CreateReportFilterDialogFragment(report.Filters[0], report);
            } else
                _filter1Button.Visibility = ViewStates.Gone;
            FontHelper.SetFontSize(_filter1Button);

            if(report.Filters.Count > 1) {
                _filter2Button.Text = report.Filters[1].Name;
                _filter2Button.Visibility = ViewStates.Visible;
                _filter2DialogFragment = CreateReportFilterDialogFragment(report.Filters[1], report);
            } else
                _filter2Button.Visibility = ViewStates.Gone;
            FontHelper.SetFontSize(_filter2Button);

            if(_selectedReportIndex != index || _reportAdapter == null || _requiresDataUpdate) {
                if(_reportAdapter != null) {
                    _reportAdapter.ReportCaching -= OnReportCaching;
                    _reportAdapter.ReportSelected -= OnReportSelected;
                }

                _reportAdapter = new ReportAdapter(report, _reportHeader, this, loadRemotely, AppService, AppProvider, "");
                _reportAdapter.ReportCaching += OnReportCaching;
                _reportAdapter.ReportSelected += OnReportSelected;
            } else {
                // Reusing the adapter keeps its loaded rows and filter settings. Only the header
                // view is reattached, since it may belong to a newly inflated layout.
                _reportAdapter.SetHeaderView(_reportHeader);
            }

            _reportRecycler.SetAdapter(_reportAdapter);
            // The index is stored last because the rebuild check above compares against the
            // previous selection.
            _selectedReportIndex = index;
        }

        /// <summary>
        /// Surveys open in create mode with selectedId 0, and other skins open in MobappActivity.
        /// Both are started for a result so that a returned update flag reaches OnActivityResult.
        /// </summary>
        private void SelectSkin(int index) {
            var skin = _app.Skins[index];
            Intent intent;
            
            if(skin is Survey)
                intent = new Intent(Activity, typeof(SurveyActivity))
                    .PutExtra("action", (int) SkinAction.Create)
                    .PutExtra("selectedId", 0);
            else
                intent = new Intent(Activity, typeof(MobappActivity));

            intent.PutExtra("appId", _app.Id)
                .PutExtra("skin", Parameter.Serialize(skin));

            StartActivityForResult(intent, SkinRequestCode);
        }

        /// <summary>
        /// Cancelling the old token before creating a new one means an earlier load, if any, is
        /// abandoned. The progress bar is hidden in finally before any fallback load starts.
        /// </summary>
        private async Task LoadDashboard() {
            if(_dashboardTask != null && !_dashboardTask.IsCompleted)
                return;

            if(!IsConnected || OfflineManager.Offline_Status == "offline") {
                await LoadDashboardOffline(false);
                return;
            }

            if(_dashboardCancellationTokenSource != null)
                _dashboardCancellationTokenSource.Cancel();
            _dashboardCancellationTokenSource = new CancellationTokenSource();

            ShowProgress();
            _dashboardTask = AppService.GetAppDashboardAsync(_appId, _dashboardCancellationTokenSource.Token);
            try {
                _app = await _dashboardTask;
            } catch(TaskCanceledException) {
                return;
            } catch(System.Net.WebException) {
                await LoadDashboardOffline(false);
                return;
            } catch(Exception e) {
                ShowError(e);
                return;
            } finally {
                HideProgress();
            }

            // The fetched dashboard is saved and then read back from local storage to be bound, so
            // the screen always shows the stored copy. A save failure is reported, but the stored
            // copy is still loaded.
            if(_app != null) {
                try {
                    await AppProvider.SaveAppDashboardAsync(_app);
                } catch(Exception e) {
                    ShowError(e);
                }
            }

            await LoadDashboardOffline(false);
        }

        /// <summary>
        /// Loads the stored dashboard for _appId. With loadRemotely set, a dashboard missing gauges
        /// or summaries is fetched remotely instead. Every call here passes false, so a successful
        /// load always ends in BindDashboardData.
        /// </summary>
        private async Task LoadDashboardOffline(bool loadRemotely) {
            if(_dashboardTask != null && !_dashboardTask.IsCompleted)
                return;

            if(_dashboardCancellationTokenSource != null)
                _dashboardCancellationTokenSource.Cancel();
            _dashboardCancellationTokenSource = new CancellationTokenSource();

            ShowProgress();
            _dashboardTask = AppProvider.GetAppDashboardAsync(_appId, _dashboardCancellationTokenSource.Token);
            try {
                _app = await _dashboardTask;
            } catch(TaskCanceledException) {
                return;
            } catch(Exception e) {
                ShowError(e);
                return;
            } finally {
                HideProgress();
            }

            if((((_app.Gauges.Count == 0) || (_app.Summaries.Count == 0)) && loadRemotely))
                await LoadDashboard();
            else
                BindDashboardData();
        }

        /// <summary>
        /// The clicked slot's position picks the gauge, whose ReportId picks the report. No
        /// matching report leaves the selection unchanged, and more than one match throws from
        /// SingleOrDefault.
        /// </summary>
        private void OnGaugeClick(object sender, EventArgs e) {
            int gaugePosition = _gauges.IndexOf((ViewGroup) sender);
            if(gaugePosition != -1) {
                var report = _app.Reports.SingleOrDefault(r => r.Id == _app.Gauges[gaugePosition].ReportId);
                if(report != null) {
                    SelectReport(_app.Reports.IndexOf(report), true);
                }
            }
        }

        /// <summary>
        /// Raised by the adapter with a row index. The row's record key comes from ItemKeys. The
        /// record and its skin data are saved locally so the row can be opened offline.
        /// </summary>
        async void OnReportCaching(object sender, ReportAdapter.ReportSelectedEventArgs e) {
            if(!IsConnected || OfflineManager.Offline_Status == "offline")
                return;

            bool cached = false;
            Report report = _app.Reports[_selectedReportIndex];
            // A report whose skin is not in the loaded app has no skin to cache the row with.
            Skin skin = _app.Skins.SingleOrDefault(s => s.Id == report.SkinId);
            if(skin == null)
                return;
            int recordId = _reportAdapter.ItemKeys[e.Index];

            _reportAdapter.SetCachingItem(recordId, true);
            _reportAdapter.NotifyDataSetChanged();

            try {
                List<Task> taskList = new List<Task>();

                var skinResult = await SurveyService.GetSkinForCachingAsync(skin.Id);

                // A Mobapp record is saved together with its row position. Survey records need
                // their parent: parentId comes from the first answer and is 0 when there are no
                // answers, in which case no record is cached.
                if(skinResult.Skin.Type == SkinType.Mobapp) {
                    MobappRecord record = await MobappService.GetMobappRecordAsync(skin.Id, recordId);
                    await MobappProvider.SaveMobappRecordAsync(record, e.Index, skin.Id);
                    cached = true;
                } else {
                    var surveyParents = await SurveyService.GetSurveyParentsAsync(skin.Id);
                    await SurveyProvider.SaveSurveyParentsAsync(surveyParents, skin.Id);

                    SurveyRecord surveyRecord = await SurveyService.GetSurveyAnswersAsync(recordId, (Survey) skin);
                    int parentId = surveyRecord == null || surveyRecord.Answers.Count == 0 ? 0 : surveyRecord.Answers[0].ParentId;
                    if(parentId != 0) {
                        // Catalog skins skip saving questions. The record is found by id among the
                        // parent's records, and its answers are saved unless the report opens
                        // forms in create mode.
                        if(skin.Type != SkinType.Catalog) {
                            var surveyQuestions = await SurveyService.GetSurveyQuestionsAsync(skin.Id, parentId);
                            await SurveyProvider.SaveSurveyQuestionsAsync(surveyQuestions, skin.Id, parentId);
                        }

                        var surveyRecords = await SurveyService.GetSurveyRecordsAsync(skin.Id, parentId);
                        SurveyRecordPrimitives record = surveyRecords.Item2.SingleOrDefault(r => r.Id == recordId);
                        if(record != null) {
                            await SurveyProvider.SaveSurveyRecordsAsync(new[] { record }, (Survey) skin, parentId);

                            if(report.SkinAction != SkinAction.Create)
                                await SurveyProvider.SaveSurveyAnswersAsync(surveyRecord, skin.Id, record);

                            cached = true;
                        }
                    }

                    try {
                        foreach(var relationshipList in ((Survey) skinResult.Skin).QuestionRelationships)
                            await SurveyProvider.SaveRelationshipItemsAsync(relationshipList.Value.ToList(), skinResult.Skin.Id, relationshipList.Key);
                    } catch {
                        //ignored
                    }
                    try {
                        foreach(var relationshipList in ((Survey) skinResult.Skin).PrimaryRelationships)
                            await SurveyProvider.SaveRelationshipItemsAsync(relationshipList.Value.ToList(), skinResult.Skin.Id, relationshipList.Key);
                    } catch {
                        //ignored
                    }
                }

                    // The same owner, reference and relationship item saves as in CacheSkin, run
                    // in parallel with marking the skin as cached.
                    if(skinResult.OwnerItems != null)
                        taskList.AddRange(skinResult.OwnerItems.Select(list => SurveyProvider.SaveOwnerItemsAsync(list.Value, skin.Id)));
                    if(skinResult.ReferenceItems != null)
                        taskList.AddRange(skinResult.ReferenceItems.Select(list => SurveyProvider.SaveReferenceItemsAsync(list.Value, skin.Id, list.Key)));
                if(skinResult.RelationshipItems != null)
                        taskList.AddRange(skinResult.RelationshipItems.Select(list => SurveyProvider.SaveRelationshipItemsAsync(list.Value, skin.Id, list.Key)));

                taskList.Add(SurveyProvider.UpdateSkinAsCachedAsync(skin.Id));
                await Task.WhenAll(taskList);

                if(cached)
                    _reportAdapter.SetCachedItem(recordId);
                else
                    _reportAdapter.SetCachingItem(recordId, false);
            } catch(System.Net.WebException ex) {
                ShowNetworkError(ex);
            } catch(Exception ex) {
                ShowError(ex);
            } finally {
                _reportAdapter.SetCachingItem(recordId, false);
                _reportAdapter.NotifyDataSetChanged();
            }
        }

        /// <summary>
        /// When the offline status is empty, a row that is not cached cannot be opened while there
        /// is no connection or the app is not online. A failure checking the cache counts as not
        /// cached.
        /// </summary>
        async void OnReportSelected(object sender, ReportAdapter.ReportSelectedEventArgs e) {
            Intent intent;

            if  (OfflineManager.Offline_Status == "")
            {
                bool cached = false;
                try
                {
                    cached = _reportAdapter.IsCachedItem(_reportAdapter.ItemKeys[e.Index]);
                }
                catch { }
                
                if(!cached && ((_noNetworkBar.NoConnection()) || (!AppProvider.GetAppOnline())))
                {
                    _noNetworkBar.ShowOfflineMessage();
                    return;
                }
            }


            Report report = _app.Reports[_selectedReportIndex];
            Skin skin = _app.Skins.SingleOrDefault(s => s.Id == report.SkinId);
            // A report whose skin is not in the loaded app has no form to open the row in.
            if(skin == null)
                return;

            // Both sync checks must pass. The && means the Mobapp check runs only after the survey
            // check returns true.
            bool synched = await AppProvider.IsSurveyRecordSynched(_reportAdapter.ItemKeys[e.Index], skin.Id)
                           && await AppProvider.IsMobileAppRecordSynched(_reportAdapter.ItemKeys[e.Index], skin.Id, CancellationToken.None);
            if(!synched) {
                MessageBox.Show(Activity, "This record has not completed the sync process", MessageBox.MessageBoxButtons.Ok);
                return;
            }

            // Surveys need only the record id. Mobapp forms get every row key and the selected
            // index, plus the report's field id.
            if(skin is Survey) {
                intent = new Intent(Activity, typeof(SurveyActivity))
                    .PutExtra("selectedId", _reportAdapter.ItemKeys[e.Index]);
            } else {
                intent = new Intent(Activity, typeof(MobappActivity))
                    .PutExtra("isReport", true)
                    .PutExtra("recordIds", Parameter.Serialize(_reportAdapter.ItemKeys))
                    .PutExtra("selectedFieldId", report.SkinFieldId)
                    .PutExtra("selectedIndex", e.Index);
            }

            intent.PutExtra("action", (int) report.SkinAction)
                .PutExtra("appId", _app.Id)
                .PutExtra("skin", Parameter.Serialize(skin));

            StartActivityForResult(intent, SkinRequestCode);
        }

        /// <summary>
        /// Same lookup as OnGaugeClick, using the clicked summary's ReportId.
        /// </summary>
        private void OnSummaryClick(object sender, EventArgs e) {
            int summaryPosition = _summaries.IndexOf((ViewGroup) sender);
            if(summaryPosition != -1) {
                var report = _app.Reports.SingleOrDefault(r => r.Id == _app.Summaries[summaryPosition].ReportId);
                if(report != null) {
                    SelectReport(_app.Reports.IndexOf(report), true);
                }
            }
        }

        /// <summary>
        /// Anchors the popup to the More action view and aligns its right edge with the fragment's
        /// right edge. The base margin is 4dp, which is 8px at density 2.
        /// </summary>
        private void ShowMoreMenu(IMenuItem item) {
            var actionViewLocation = new int[2];
            var actionView = Activity.FindViewById(item.ItemId);
            actionView.GetLocationInWindow(actionViewLocation);

            var margin = (int) (4 * Resources.DisplayMetrics.Density);
            var horizontalMargin = margin;
            var itemHeightPadding = Resources.GetDimensionPixelSize(Resource.Dimension.abc_dropdownitem_text_padding_vertical);
            var overlapLastItem = Resources.GetBoolean(Resource.Boolean.abc_config_allowActionMenuItemTextWithIcon);
            var resolvedValue = new TypedValue();
            var moreMenuWidth = Resources.GetDimensionPixelSize(Resource.Dimension.abc_config_prefDialogWidth);

            if(Activity.Theme.ResolveAttribute(global::Android.Resource.Attribute.ActionBarSize, resolvedValue, true))
                horizontalMargin = Math.Max((TypedValue.ComplexToDimensionPixelSize(resolvedValue.Data, Resources.DisplayMetrics) - actionView.Height) / 2, 0);

            var verticalMargin = overlapLastItem ? horizontalMargin * 2 : 0;

            _moreMenu.AnchorView = actionView;
            // For example, View.Right 1080, action view x 980, menu width 600 and margin 8 give
            // 1080 - 980 - 600 - 8 = -508, which moves the popup left of its anchor.
            _moreMenu.HorizontalOffset = View.Right - actionViewLocation[0] - moreMenuWidth - (horizontalMargin == 0 ? margin : horizontalMargin);
            _moreMenu.VerticalOffset = (-actionView.Height) - verticalMargin;

            // The height is capped only when the padding-based estimate for all rows is taller
            // than the fragment.
            var maxHeight = View.Bottom + verticalMargin;
            if((itemHeightPadding * _moreMenuAdapter.Count) > maxHeight)
                _moreMenu.Height = maxHeight;
            _moreMenu.SetContentWidth(moreMenuWidth);

            _moreMenu.Show();
        }

        /// <summary>
        /// ShowProgress and HideProgress swap the main content and the spinner, so only one of them
        /// is visible at a time.
        /// </summary>
        private void HideProgress() {
            _progressBar.Visibility = ViewStates.Gone;
            _mainView.Visibility = ViewStates.Visible;
        }

        private void ShowProgress() {
            _mainView.Visibility = ViewStates.Gone;
            _progressBar.Visibility = ViewStates.Visible;
        }
        /// <summary>
        /// No connection shows a message and stops. Otherwise the offline status decides: empty
        /// runs the sync, "offline" shows a message, and "saving" or any other value does nothing.
        /// </summary>
        private async Task CheckForSyncAppFragment(bool showMessage = false)
        {
            if(_noNetworkBar.NoConnection())
            {
                    MessageBox.Show(Activity, "You are currently not connected to the internet.  Sync is not available.", MessageBox.MessageBoxButtons.Ok);
                    return;
            }

            switch (OfflineManager.Offline_Status)
             {
                 case "":
                     await SyncApp();
                     break;
                 case "saving":
                     break;
                 case "offline":
                     MessageBox.Show(Activity, "Sync is not available while application is Offline", MessageBox.MessageBoxButtons.Ok);
                     break;
                 default:
                     break;
             }
        }

        /// <summary>
        /// The action given to NoNetworkBar. Exceptions from SyncApp, such as the no-connection
        /// exception, are only logged, because an exception escaping an async void method would be
        /// raised on the synchronization context.
        /// </summary>
        private async void TrySync()
        {
            try
            {
                await SyncApp();
            }
            catch(Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
        }

        private async Task SyncApp() {
            // Only one sync runs at a time: a request made while one runs, such as the check that
            // this sync's own end raises, is ignored.
            if(_syncTask != null && !_syncTask.IsCompleted)
                return;

            if(_syncCancellationTokenSource != null)
                _syncCancellationTokenSource.Cancel();
            _syncCancellationTokenSource = new CancellationTokenSource();

            Toast toast = Toast.MakeText(Activity, Resource.String.sync_in_progress, ToastLength.Long);
            toast.Show();

            // Builds the sync payload from the device log. The literal "No Connection" result
            // aborts with an exception before the update flag is set.
            string appSyncData = new DataLogInfo(Context, AppService).ToXML();
            if(appSyncData == "No Connection")
                throw new Exception("No Internet Connection Found");

            // Raised before syncing, so any report selected during the sync gets a new adapter.
            _requiresDataUpdate = true;

            try {
                // The task is stored before it is awaited, so calls made during the sync see it
                // running and return.
                await (_syncTask = SyncManager.SyncApp(appSyncData, _appId, _syncCancellationTokenSource.Token, new Progress<AllAppsSyncProgressEventArgs>()));
            } catch(TaskCanceledException) {
                //we got cancelled so we do not want to preceed with anything
                return;
            } catch(System.Net.WebException) {
                await LoadDashboardOffline(false);
                return;
            } catch(Exception e) {
                ShowError(e);
                return;
            } finally {
                // Runs on every outcome. Activity may already be gone when a long sync ends, hence
                // the null check.
                toast.Cancel();
                Activity?.InvalidateOptionsMenu();
            }

            // After a successful sync the dashboard is reloaded, and the flag is cleared only
            // after that.
            await LoadDashboard();
            _requiresDataUpdate = false;
        }

        /// <summary>
        /// Swapping the layout parameter objects, rather than changing visibility, lets the main
        /// view's layout transition animate the height change.
        /// </summary>
        private void ToggleDashboard() {
            _gaugeGroup.LayoutParameters = _showDashboard ? _gaugeExpandedLayoutParameters : _gaugeCollapsedLayoutParameters;
            _summaryGroup.LayoutParameters = _showDashboard ? _summaryExpandedLayoutParameters : _summaryCollapsedLayoutParameters;
        }
    }
}
