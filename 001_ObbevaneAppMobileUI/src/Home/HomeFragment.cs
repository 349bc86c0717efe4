/*
 * Runs the home screen: a list of apps with per-app buttons, sync progress and an online/offline
 * switch. OnActivityCreated reads settings and offline status, looks for a record to recover, then
 * loads apps from the service (LoadApps) or from local storage (LoadAppsOffline). Both pass their
 * result to BindAppBuilderData, which builds the HomeAdapter, wires its buttons and reopens any
 * recovering record. Unsynced counts are fetched in parallel and pushed to the adapter, while
 * SyncManager events, subscribed from OnResume to OnPause, drive progress bars and the sync icon.
 * The shared OfflineManager.Offline_Status string gates everything: empty is online, "saving" is
 * caching, "offline" is local only.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.Net;
using Android.OS;
using Android.Runtime;
using Android.Support.V7.App;
using Android.Support.V7.Widget;
using Android.Views;
using Android.Views.Animations;
using Android.Widget;
using Obbevan.eApp.Entities;
using Obbevan.eApp.Extensions;
using Obbevan.eApp.Mobile.UI.Apps;
using Obbevan.eApp.Mobile.UI.Common;
using Obbevan.eApp.Mobile.UI.Skins.Mobapps;
using Obbevan.eApp.Mobile.UI.Skins.Surveys;
using Obbevan.eApp.Mobile.UI.Utils;
using Obbevan.eApp.Services;
using Obbevan.eApp.Sync;
using Fragment = Android.Support.V4.App.Fragment;
using AlertDialog = Android.Support.V7.App.AlertDialog;

namespace Obbevan.eApp.Mobile.UI.Home
{
    public class HomeFragment : BaseFragment
    {
        /// <summary>
        /// Dependencies are left unset here and are expected to be filled by property injection
        /// before use.
        /// </summary>
        public IAppProvider AppProvider { get; set; }

        public IAppService AppService { get; set; }

        public IMobappService MobappService { get; set; }

        public IMobappProvider MobappProvider { get; set; }

        public ISurveyService SurveyService { get; set; }

        public ISurveyProvider SurveyProvider { get; set; }

        public SyncManager SyncManager { get; set; }

        private ProgressBar _progressBar;

        private Button _offlineButton;
        /// <summary>
        /// Public and assigned in OnCreateView, so it is null until the view exists.
        /// </summary>
        public TextView progress_percentage;
        private IMenuItem _syncMenuItem;
        /// <summary>
        /// Cancels a previous app load when a new one starts; shared by LoadApps and
        /// LoadAppsOffline.
        /// </summary>
        private System.Threading.CancellationTokenSource _cancellationTokenSource;
        private CancellationTokenSource _syncCancellationTokenSource;
        private SkinRecoveryInfo _recoveryInfo;
        private RelativeLayout _percentageContainer;
        private RecyclerView _recycler;
        private IList<AppInfo> _apps;
        private IList<Skin> _skins;
        private IList<QuickAction> _quickActions;
        /// <summary>
        /// The load in flight or last finished; LoadApps and LoadAppsOffline check it so that two
        /// loads never overlap.
        /// </summary>
        private Task<Tuple<IList<AppInfo>, IList<Skin>, IList<QuickAction>>> _loadAppsTask;
        private Task<IDictionary<int, int>[]> _unsyncedItemCountTask;
        /// <summary>
        /// Keyed by app id, mapping to counts; replaced on each LoadUnsyncedItemCountPerApp and
        /// zeroed when a sync finishes.
        /// </summary>
        private IDictionary<int, int> _unsyncedMediaCountPerApp;
        private IDictionary<int, int> _unsyncedRecordCountPerApp;
        /// <summary>
        /// Stays false until the first OnPause, so auto sync can only happen when the screen is
        /// resumed again, not on its first show.
        /// </summary>
        private bool _allowAutoSync;
        /// <summary>
        /// Set by CheckForRecovery and cleared once OpenRecoveringRecords has launched the record,
        /// so it opens at most once.
        /// </summary>
        private bool _openRecoveringRecords;
        public LinearLayout _noNetworkRedBar;
        private NoNetworkBar _noNetworkBar;

        public override async void OnActivityCreated(Bundle savedInstanceState)
        {
            base.OnActivityCreated(savedInstanceState);

            Activity.SetTitle(Resource.String.app_name);

            try
            {
                // If settings cannot be read, the fallback FontSize of 1 keeps the screen usable.
                var settings = await AppProvider.GetSettings();
                SettingsManager.ProcessSettings(settings);
            }
            catch
            {
                SettingsManager.FontSize = 1;
            }

            // While caching for offline is still running, the loaders are skipped and only the
            // current percentage and spinner are shown.
            if (OfflineManager.Offline_Status == "saving")
            {
                progress_percentage.Text = Caching.Percentage;
                ShowProgress();
            }
            else
            {
                // A load still running from before a configuration change is shown as progress
                // instead of starting another.
                if (_loadAppsTask != null && !_loadAppsTask.IsCompleted)
                {
                    ShowProgress();
                }
                var offlineStatus = await AppProvider.GetOfflineStatus();
                OfflineManager.Offline_Status = offlineStatus;
                if (OfflineManager.Offline_Status == "offline")
                {
                    Toast.MakeText(Activity, "You are offline", ToastLength.Long).Show();
                }
                // Because the fragment is retained, _apps survives rotation; then the list is
                // rebound from memory instead of reloaded.
                if (_apps == null)
                {
                    await CheckForRecovery();

                    await LoadApps(cacheQA: true);
                }
                else
                {
                    // The rebind passes an empty quick action list, so _quickActions is reset to
                    // empty here.
                    BindAppBuilderData(new Tuple<IList<AppInfo>, IList<Skin>, IList<QuickAction>>(_apps, _skins, new List<QuickAction>()));
                }
            }

        }

        public override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            this.HasOptionsMenu = true;
            // Keeps fields such as _apps and running tasks alive across configuration changes.
            this.RetainInstance = true;
            // OnCreate runs before OnCreateView, so _noNetworkRedBar is still null here;
            // OnCreateView later sets the real view through BarView.
            if (_noNetworkBar == null)
            {
                _noNetworkBar = new NoNetworkBar(_noNetworkRedBar, this.Context, AppProvider, TrySync);
            }
        }

        public override void OnCreateOptionsMenu(IMenu menu, MenuInflater inflater)
        {
            inflater.Inflate(Resource.Menu.homemenu, menu);
            // An old sync item from a previous inflation may still be animating, so its animation
            // is stopped before the reference is replaced.
            _syncMenuItem?.ActionView.ClearAnimation();
            _syncMenuItem = menu.FindItem(Resource.Id.syncButton);
            // Each inflation adds a handler to the new action view; a manual tap shows an error if
            // sync is refused while offline.
            _syncMenuItem.ActionView.Click += async (sender, e) =>
            {
                var networkInfo = ConnectionCheck.CheckNetwork(this.Context);

                if (networkInfo == null)
                {
                    var alert = new AlertDialog.Builder(Activity)
                    .SetMessage("You are currently not connected to the internet")
                    .SetPositiveButton(global::Android.Resource.String.Ok, (sender2, e2) => { })
                    .Create();

                    alert.Show();
                    return;
                }
                await CheckForSync(showMessage: true);
            };

            base.OnCreateOptionsMenu(menu, inflater);
        }
        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            var view = inflater.Inflate(Resource.Layout.fragment_home, container, false);

            _progressBar = view.FindViewById<ProgressBar>(Resource.Id.progressbar);

            _recycler = view.FindViewById<RecyclerView>(Resource.Id.recycler);
            _percentageContainer = view.FindViewById<RelativeLayout>(Resource.Id.per_container);
            progress_percentage = view.FindViewById<TextView>(Resource.Id.progress_percentage);

            _noNetworkRedBar = view.FindViewById<LinearLayout>(Resource.Id.noNetworkRedBar);
            // This runs before the null check that follows, so _noNetworkBar must already have been
            // created in OnCreate.
            _noNetworkBar.BarView = _noNetworkRedBar;
            // The offline message is shown as soon as the view exists if there is no connection.
            if (_noNetworkBar != null && _noNetworkBar.NoConnection())
            {
                _noNetworkBar.ShowOfflineMessage();
            }

            return view;
        }

        public override void OnPause()
        {
            base.OnPause();

            // Unsubscribing here pairs with the subscription in OnResume so that a paused fragment
            // gets no sync callbacks.
            SyncManager.SyncProgress -= OnAllAppsSyncProgress;
            SyncManager.SyncStatusChanged -= OnSyncStatusChanged;

            _allowAutoSync = true;
        }

        public override void OnPrepareOptionsMenu(IMenu menu)
        {
            // OnSyncStatusChanged calls InvalidateOptionsMenu, which brings control here: the icon
            // spins and is disabled while a sync runs.
            if (SyncManager.IsAppSyncAvailable)
            {
                _syncMenuItem.ActionView.ClearAnimation();
                _syncMenuItem.ActionView.Enabled = true;
            }
            else
            {
                _syncMenuItem.ActionView.Enabled = false;
                _syncMenuItem.ActionView.StartAnimation(AnimationUtils.LoadAnimation(this.Activity, Resource.Animation.rotation));
            }

            base.OnPrepareOptionsMenu(menu);
        }

        public override async void OnResume()
        {
            base.OnResume();
            SyncManager.SyncProgress += OnAllAppsSyncProgress;
            SyncManager.SyncStatusChanged += OnSyncStatusChanged;

            // Counts are refreshed on every resume; example: 2 unsynced records plus 3 media give
            // total 5, which allows an auto sync.
            await LoadUnsyncedItemCountPerApp();

            var total = 0;

            if (_unsyncedMediaCountPerApp != null)
            {
                total += _unsyncedMediaCountPerApp.Values.Sum();
            }

            if (_unsyncedRecordCountPerApp != null)
            {
                total += _unsyncedRecordCountPerApp.Values.Sum();
            }

            if (_allowAutoSync && total > 0 && SyncManager.IsAppSyncAvailable)
            {
                // Local data is bound first so the list is visible before the sync, which happens
                // only with a connection.
                await LoadAppsOffline(false, false);

                if (IsConnected)
                {
                    await CheckForSync();
                }
            }
        }

        private void BindAppBuilderData(Tuple<IList<AppInfo>, IList<Skin>, IList<QuickAction>> tuple)
        {
            // LoadAppsOffline can pass null when nothing is stored; nothing is then bound.
            if (tuple == null)
            {
                return;
            }

            _apps = tuple.Item1;
            _skins = tuple.Item2;
            _quickActions = tuple.Item3;
            // A new adapter is built on every bind, so the handlers below are attached afresh each
            // time.
            var adapter = new HomeAdapter(_apps, Activity);

            adapter.AddButtonClick += (sender, e) =>
            {
                if (_noNetworkBar.NoConnection())
                {
                    _noNetworkBar.ShowOfflineMessage();
                }
                else
                {
                    // e.Position indexes the same _apps list that built the adapter.
                    var app = _apps[e.Position];
                    // SingleOrDefault throws if two skins share the default id.
                    var skin = _skins.SingleOrDefault(s => s.Id == app.DefaultSkinId);

                    Intent intent;

                    // Survey skins open the survey screen in create mode with no selected record;
                    // other skins open the mobapp screen.
                    if (skin is Survey)
                    {
                        intent = new Intent(Activity, typeof(SurveyActivity))
                            .PutExtra("action", (int)SkinAction.Create)
                            .PutExtra("selectedId", 0);
                    }
                    else
                    {
                        intent = new Intent(Activity, typeof(MobappActivity));
                    }

                    // Any failure while preparing the app's data is swallowed, so the screen still
                    // starts.
                    try
                    {
                        var assist = new DataAssist(Activity, AppProvider, AppService);
                        assist.LoadAppIfNeeded(app.Id, skin.Id);
                    }
                    catch (Exception e2)
                    {

                    }

                    StartActivity(intent
                        .PutExtra("appId", app.Id)
                        .PutExtra("skin", Parameter.Serialize(skin)));
                }
            };

            adapter.DashboardButtonClick += (sender, e) =>
            {
                var app = _apps[e.Position];


                // Connectivity is checked only while online; when offline or saving, the dashboard
                // opens with no checks.
                if (OfflineManager.Offline_Status == "")
                {
                    if (_noNetworkBar.NoConnection() || !AppProvider.GetAppOnline())
                    {
                        _noNetworkBar.ShowOfflineMessage();
                        return;
                    }

                    var networkInfo = ConnectionCheck.CheckNetwork(this.Context);

                    if (networkInfo == null)
                    {
                        var alert = new AlertDialog.Builder(Activity)
                        .SetMessage("You are currently not connected to the internet").SetPositiveButton(global::Android.Resource.String.Ok, (sender2, e2) => { })
                        .Create();

                        alert.Show();
                        return;
                    }

                }

                StartActivity(new Intent(Activity, typeof(AppActivity))
                    .PutExtra("appId", app.Id)
                    .PutExtra("appName", app.Name)
                    .PutExtra("showDashboard", e.ShowDashboard));
            };

            adapter.PurgeButtonClick += (sender, e) =>
            {
                if (_noNetworkBar.NoConnection())
                {
                    _noNetworkBar.ShowOfflineMessage();
                    return;
                }

                var networkInfo = ConnectionCheck.CheckNetwork(this.Context);

                if (networkInfo == null)
                {
                    var alert = new AlertDialog.Builder(Activity)
                    .SetMessage("You are currently not connected to the internet")
                    .SetPositiveButton(global::Android.Resource.String.Ok, (sender2, e2) => { })
                    .Create();

                    alert.Show();
                    return;
                }

                // Confirming flushes the local sync data and reloads the app list from the
                // service.
                new DeleteConfirmDialogFragment()
                    .SetPositiveButtonClickHandler(async (s, args) =>
                    {
                        await SyncManager.Flush();

                        await LoadApps(cacheQA: true);
                    })
                    .Show(FragmentManager, "deleteConfirmDialog");
            };

            adapter.OfflineButtonClick += (sender, e) =>
            {
                if (_noNetworkBar.NoConnection())
                {
                    _noNetworkBar.ShowOfflineMessage();
                    return;
                }

                var networkInfo = ConnectionCheck.CheckNetwork(this.Context);

                if (networkInfo == null)
                {
                    var alert = new AlertDialog.Builder(Activity)
                    .SetMessage("You are currently not connected to the internet")
                    .SetPositiveButton(global::Android.Resource.String.Ok, (sender2, e2) => { })
                    .Create();

                    alert.Show();
                    return;
                }

                // An empty status means online, so this branch offers to go offline; otherwise it
                // offers to go back online.
                if (OfflineManager.Offline_Status == "")
                {
                    new OfflineConfirmDialogFragment(Context.Resources.GetString(Resource.String.goOffline))
                    .SetPositiveButtonClickHandler(async (s, args) =>
                    {
                        _offlineButton = Activity.FindViewById<Button>(Resource.Id.offlineButton);
                        _offlineButton.Text = "Go Online";


                        var caching = new Caching(DrawerActivity.AppBuilders, Activity, this);


                        // Marking "saving" before caching makes CheckForSync ignore sync requests
                        // and OnActivityCreated show progress while it runs.
                        OfflineManager.Offline_Status = "saving";

                        try
                        {
                            await caching.SaveEverything();
                        }
                        catch (Exception e2)
                        {
                            // The caching failed, so the app stays online.
                            OfflineManager.Offline_Status = "";
                            _offlineButton.Text = "Go Offline";
                            HideProgress();
                            ShowError(e2);
                            return;
                        }

                        // The status is saved only after caching succeeds, so a failed cache never
                        // leaves "offline" stored.
                        OfflineManager.Offline_Status = "offline";
                        await AppProvider.SaveOfflineStatus(OfflineManager.Offline_Status);


                        Toast.MakeText(Activity, "You are now offline", ToastLength.Long).Show();
                    })
                    .Show(FragmentManager, "offlineConfirmDialogFragment");
                }
                else
                {

                    new OfflineConfirmDialogFragment("Are you sure you want to go online and upload sync your data?")
                    .SetPositiveButtonClickHandler(async (s, args) =>
                    {
                        _offlineButton = Activity.FindViewById<Button>(Resource.Id.offlineButton);
                        _offlineButton.Text = "Go Offline";
                        // Going online clears and saves the status first, so SyncApps and LoadApps
                        // below take their online paths.
                        OfflineManager.Offline_Status = "";
                        await AppProvider.SaveOfflineStatus(OfflineManager.Offline_Status);


                        Toast.MakeText(Activity, "You are now online", ToastLength.Long).Show();



                        try
                        {

                            await SyncApps();
                            // The finished task reference is cleared before the reload below.
                            _loadAppsTask = null;

                            // The local copy is flushed only once every record has reached the
                            // server, so a record the sync could not send stays to be synced.
                            if ((await AppProvider.GetUnsyncedRecordCountPerApp()).Count == 0)
                            {
                                await SyncManager.Flush();
                            }

                            await LoadApps(cacheQA: true);

                        }
                        catch (Exception e2)
                        {

                        }

                    })
                    .Show(FragmentManager, "offlineConfirmDialogFragment");
                }
            };

            _recycler.SetAdapter(adapter);
            // Called after the adapter is set, since recovery needs _skins from this bind.
            OpenRecoveringRecords();
        }

        private void BindOverallSyncData()
        {
            // The adapter is null until the apps have been bound once; then only the counts are
            // skipped.
            var adapter = (HomeAdapter)_recycler.GetAdapter();

            if (adapter != null)
            {
                // The button is looked up on the Activity each time, and its label follows the
                // current status.
                _offlineButton = Activity.FindViewById<Button>(Resource.Id.offlineButton);

                if (_offlineButton != null)
                {
                    if (OfflineManager.Offline_Status == "")
                    {
                        _offlineButton.Text = "Go Offline";
                    }
                    else
                    {
                        _offlineButton.Text = "Go Online";
                    }
                }
            }

            adapter?.SetUnsyncedItemsCount(_unsyncedRecordCountPerApp, _unsyncedMediaCountPerApp);
        }

        private async Task CheckForRecovery()
        {
            try
            {
                _recoveryInfo = await AppProvider.GetSkinRecoveryInfoAsync();
            }
            catch (Exception e)
            {
                ShowError(e);
            }

            // A failed lookup leaves the previous _recoveryInfo, and the flag then follows
            // whatever it holds.
            _openRecoveringRecords = _recoveryInfo != null;
        }

        private async Task LoadApps(bool cacheQA)
        {
            if (_loadAppsTask.IsBusy())
            {
                return;
            }

            // With no connection or an offline status, the list comes from local storage only.
            if (!IsConnected || OfflineManager.Offline_Status == "offline")
            {
                await LoadAppsOffline(cacheQA: cacheQA, loadRemotely: false);
            }
            else
            {
                // Any earlier load is cancelled so that its result cannot overwrite this one.
                _cancellationTokenSource?.Cancel();
                _cancellationTokenSource = new CancellationTokenSource();

                ShowProgress();

                _loadAppsTask = AppService.GetAppBuildersAsync(_cancellationTokenSource.Token);

                Tuple<IList<AppInfo>, IList<Skin>, IList<QuickAction>> tuple;

                try
                {
                    tuple = await _loadAppsTask;
                }
                catch (TaskCanceledException) { return; }
                catch (System.Net.WebException)
                {
                    // A network error falls back to local data; this runs before the finally block
                    // hides the progress.
                    await LoadAppsOffline(cacheQA: cacheQA, loadRemotely: false);
                    return;
                }
                catch (Exception e)
                {
                    ShowError(e);
                    return;
                }
                finally
                {
                    HideProgress();
                }

                if (tuple != null)
                {
                    DrawerActivity.AppBuilders = tuple;
                    // The drawer's navigation is set only when there are quick actions, and those
                    // are cached for offline only when asked.
                    if (tuple.Item3.Count != 0)
                    {
                        var drawerAct = Activity as DrawerActivity;
                        drawerAct.SetNav(this);
                        if (cacheQA)
                        {

                            var caching = new Caching(DrawerActivity.AppBuilders, Activity, this);
                            caching.CacheQA();
                        }
                    }

                    BindAppBuilderData(tuple);
                }

                try
                {
                    // Saves the current fields; if the service returned null these are the values
                    // from the earlier bind.
                    await AppProvider.SaveAppBuildersAsync(_apps, _skins, _quickActions);
                }
                catch (Exception e)
                {
                    ShowError(e);
                }

                await LoadUnsyncedItemCountPerApp();
            }
        }

        private async Task LoadAppsOffline(bool cacheQA, bool loadRemotely)
        {
            // Unlike LoadApps this checks the task directly: a load still running makes this call
            // do nothing.
            if (_loadAppsTask != null && !_loadAppsTask.IsCompleted)
            {
                return;
            }

            _cancellationTokenSource?.Cancel();
            _cancellationTokenSource = new CancellationTokenSource();

            ShowProgress();

            _loadAppsTask = AppProvider.GetAppBuildersAsync(_cancellationTokenSource.Token);

            Tuple<IList<AppInfo>, IList<Skin>, IList<QuickAction>> data;

            try
            {
                data = await _loadAppsTask;
            }
            catch (TaskCanceledException) { return; }
            catch (Exception e)
            {
                ShowError(e);
                return;
            }
            finally
            {
                HideProgress();
            }


            if (data != null)
            {
                DrawerActivity.AppBuilders = data;
                if (data.Item3.Count != 0)
                {
                    var drawerAct = Activity as DrawerActivity;
                    drawerAct.SetNav(this);
                }
            }


            // Falls through to the service only when local storage has no apps and loadRemotely is
            // set; every call in this class passes false.
            if ((data == null || data.Item1.Count == 0) && loadRemotely)
            {
                await LoadApps(cacheQA: false);
            }
            else
            {
                BindAppBuilderData(data);
            }

            await LoadUnsyncedItemCountPerApp();
        }

        private async Task LoadUnsyncedItemCountPerApp()
        {
            // Media and record counts load in parallel; each lambda writes its own field as soon
            // as it finishes.
            _unsyncedItemCountTask = Task.WhenAll(
                Task.Run(async () => _unsyncedMediaCountPerApp = await SyncManager.GetUnsyncedImages()),
                Task.Run(async () => _unsyncedRecordCountPerApp = await AppProvider.GetUnsyncedRecordCountPerApp()));

            try
            {
                await _unsyncedItemCountTask;
            }
            catch (Exception)
            {
                // If either count fails, nothing is rebound, though the other field may already
                // hold new values.
                return;
            }

            BindOverallSyncData();
        }

        private void OnAllAppsSyncProgress(object sender, AllAppsSyncProgressEventArgs e)
        {
            // No adapter is set until the apps have been bound.
            var adapter = (HomeAdapter)_recycler.GetAdapter();
            adapter?.SetSyncProgress(e.CompletedRecordsPerApp, e.CompletedMediaPerApp, e.TotalRecordsPerApp, e.TotalMediaPerApp);
        }

        private async void OnSyncStatusChanged(object sender, SyncStatusChangedEventArgs e)
        {
            Activity.InvalidateOptionsMenu();

            // When sync becomes available again, progress is cleared and counts zeroed so stale
            // numbers vanish before the reload.
            if (e.IsAppSyncAvailable)
            {
                var adapter = (HomeAdapter)_recycler.GetAdapter();
                adapter?.SetSyncProgress(null, null, null, null);

                if (_unsyncedMediaCountPerApp != null)
                {
                    // Keys are copied with ToList because changing a dictionary value while
                    // enumerating Keys would throw.
                    foreach (var key in _unsyncedMediaCountPerApp.Keys.ToList())
                    {
                        _unsyncedMediaCountPerApp[key] = 0;
                    }
                }

                if (_unsyncedRecordCountPerApp != null)
                {
                    foreach (var key in _unsyncedRecordCountPerApp.Keys.ToList())
                    {
                        _unsyncedRecordCountPerApp[key] = 0;
                    }
                }

                await LoadUnsyncedItemCountPerApp();
            }
        }

        private void OpenRecoveringRecords()
        {
            if (!_openRecoveringRecords || _recoveryInfo == null)
            {
                return;
            }

            // A skin that no longer exists skips recovery, and the flag stays set.
            var skin = _skins.SingleOrDefault(s => s.Id == _recoveryInfo.SkinId);

            if (skin == null)
            {
                return;
            }

            Intent intent;

            if (skin is Survey)
            {
                intent = new Intent(Activity, typeof(SurveyActivity));
            }
            else
            {
                // Only mobapp screens get the report flag; surveys take the stored action and
                // selected id.
                intent = new Intent(Activity, typeof(MobappActivity))
                    .PutExtra("isReport", _recoveryInfo.IsReportRecord);
            }

            StartActivity(intent
                .PutExtra("action", (int)_recoveryInfo.Action)
                .PutExtra("appId", _recoveryInfo.AppId)
                .PutExtra("selectedId", _recoveryInfo.SelectedId)
                .PutExtra("shouldRecover", true)
                .PutExtra("skin", Parameter.Serialize(skin)));

            _openRecoveringRecords = false;
        }

        /// <summary>
        /// Public so that other code holding this fragment can switch between the spinner with
        /// percentage and the list.
        /// </summary>
        public void HideProgress()
        {
            _progressBar.Visibility = ViewStates.Gone;
            _percentageContainer.Visibility = ViewStates.Gone;
            _recycler.Visibility = ViewStates.Visible;
        }

        public void ShowProgress()
        {
            _recycler.Visibility = ViewStates.Gone;
            _progressBar.Visibility = ViewStates.Visible;
            _percentageContainer.Visibility = ViewStates.Visible;
        }

        private async Task CheckForSync(bool showMessage = false)
        {
            // Sync runs only when online; during "saving" the request is ignored, and while
            // offline a manual request shows an error. Other values do nothing.
            switch (OfflineManager.Offline_Status)
            {
                case "":
                    await SyncApps();
                    return;
                case "saving":
                    return;
                case "offline":
                    if (showMessage)
                    {
                        ShowError("Cannot sync while offline");
                    }

                    return;
            }
        }

        /// <summary>
        /// Async void wrapper so NoNetworkBar can trigger a sync through a plain callback.
        /// </summary>
        private async void TrySync()
        {
            await SyncApps();
        }

        private async Task SyncApps()
        {

            // A new source is created for each sync and is not cancelled in this class.
            _syncCancellationTokenSource = new CancellationTokenSource();

            var dataLogInfo = new DataLogInfo(Context, AppService);

            // The data log is built before the connection check, so it is built even when
            // the sync then stops.
            var dataLog = dataLogInfo.ToXML();

            if (_noNetworkBar.NoConnection() || !AppProvider.GetAppOnline())
            {
                _noNetworkBar.ShowOfflineMessage();
                return;
            }

            var toast = Toast.MakeText(Activity, Resource.String.syncingApps, ToastLength.Long);
            toast.Show();

            try
            {
                // Progress reaches the adapter through the SyncProgress event rather than this
                // empty Progress object.
                await SyncManager.SyncAllApps(dataLog, _syncCancellationTokenSource.Token, new Progress<AllAppsSyncProgressEventArgs>());
            }
            catch (Exception e)
            {
                ShowError(e);
                return;
            }
            finally
            {
                toast.Cancel();
                // The fragment may be detached by the time the sync ends, hence the null check on
                // Activity.
                Activity?.InvalidateOptionsMenu();
            }

            // After a 300 ms pause the list is reloaded from the service so that synced counts and
            // data are shown.
            await Task.Delay(300);
            await LoadApps(cacheQA: false);
        }

        private class DeleteConfirmDialogFragment : BaseDialogFragment
        {
            /// <summary>
            /// Not saved in the bundle; RetainInstance keeps this field alive when the dialog is
            /// recreated.
            /// </summary>
            private EventHandler<DialogClickEventArgs> _positiveButtonClickHandler;

            public override void OnCreate(Bundle savedInstanceState)
            {
                base.OnCreate(savedInstanceState);
                RetainInstance = true;
            }

            public override Dialog OnCreateDialog(Bundle savedInstanceState)
            {
                return new AlertDialog.Builder(Activity)
                    .SetMessage(Resource.String.deleteAppBuilders)
                    .SetPositiveButton(global::Android.Resource.String.Yes, _positiveButtonClickHandler)
                    .SetNegativeButton(global::Android.Resource.String.No, (EventHandler<DialogClickEventArgs>)null)
                    .Create();
            }

            /// <summary>
            /// Fluent setter that must be called before Show, since OnCreateDialog reads the field.
            /// </summary>
            public DeleteConfirmDialogFragment SetPositiveButtonClickHandler(EventHandler<DialogClickEventArgs> handler)
            {
                _positiveButtonClickHandler = handler;
                return this;
            }
        }
        private class OfflineConfirmDialogFragment : BaseDialogFragment
        {
            private EventHandler<DialogClickEventArgs> _positiveButtonClickHandler;
            private string _message = "";
            /// <summary>
            /// The message is kept in a field, and RetainInstance keeps the instance, so the text
            /// survives recreation.
            /// </summary>
            public OfflineConfirmDialogFragment(string message)
            {
                _message = message;
            }

            public override void OnCreate(Bundle savedInstanceState)
            {
                base.OnCreate(savedInstanceState);
                RetainInstance = true;
            }

            public override Dialog OnCreateDialog(Bundle savedInstanceState)
            {
                return new AlertDialog.Builder(Activity)
                    .SetMessage(_message)
                    .SetPositiveButton(global::Android.Resource.String.Yes, _positiveButtonClickHandler)
                    .SetNegativeButton(global::Android.Resource.String.No, (EventHandler<DialogClickEventArgs>)null)
                    .Create();
            }

            public OfflineConfirmDialogFragment SetPositiveButtonClickHandler(EventHandler<DialogClickEventArgs> handler)
            {
                _positiveButtonClickHandler = handler;
                return this;
            }
        }

    }
}
