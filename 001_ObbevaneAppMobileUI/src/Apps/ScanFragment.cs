/*
 * Looks up one record from a scanned or passed-in code, then shows that record's details, its
 * picture and up to seven report lists tied to it. The settings come from the hosting activity's
 * first quick action, at the activity's Index, and they supply the module, the identifier and
 * picture fields, the detail layout, the reports and the buttons. The seven report slots (header,
 * list and title) are found in OnCreateView and kept in parallel lists, which DisplayReports fills
 * by index. A load either reads the intent's "ScanCodeId" or opens the camera scanner, cuts the
 * scanned text down to an identifier and passes it to LoadValues. LoadValues asks the online
 * service, or the local provider when offline, and ShowPage then draws the result. Record and
 * value hold the current lookup, and sync, refresh and resume reuse them to reload.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Android.OS;
using Android.Views;
using Android.Views.Animations;
using Android.Widget;
using Android.Support.V7.Widget;
using ZXing.Mobile;
using ZXing;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.Util;
using Newtonsoft.Json;
using Obbevan.eApp.Services;
using Obbevan.eApp.Mobile.UI.Common;
using Obbevan.eApp.Sync;
using Obbevan.eApp.Entities;
using Obbevan.eApp.Mobile.UI.Utils;
using System.Net;
using Android.Graphics.Drawables;
using Android.Opengl;
using Java.Security.Spec;
using Android.Text.Method;

namespace Obbevan.eApp.Mobile.UI.Apps
{
    public class ScanFragment : BaseFragment
    {
        /// <summary>
        /// Passed to StartActivityForResult when a report row is opened; OnActivityResult reacts to
        /// this code only.
        /// </summary>
        internal const int SkinRequestCode = 1;

        private readonly LinearLayout.LayoutParams _gaugeCollapsedLayoutParameters = new LinearLayout.LayoutParams(LinearLayout.LayoutParams.MatchParent, 0);
        private readonly LinearLayout.LayoutParams _summaryCollapsedLayoutParameters = new LinearLayout.LayoutParams(LinearLayout.LayoutParams.MatchParent, 0);

        public IAppProvider AppProvider { get; set; }
        public IAppService AppService { get; set; }
        public SyncManager SyncManager { get; set; }
        public IMobappService MobappService { get; set; }
        public IMobappProvider MobappProvider { get; set; }

        /// <summary>
        /// Built once in SetReports; the order of the list decides which slot each report fills,
        /// and only seven slots exist.
        /// </summary>
        private List<Report> reports = new List<Report>();

        /// <summary>
        /// Starts true and is cleared by the first load. Because the instance is retained, OnCreate
        /// does not run again, so a recreated view does not reopen the scanner.
        /// </summary>
        private bool openingScan = true;

        private ScanActivity activity;

        /// <summary>
        /// The last identifier scanned or passed in; refresh, sync and resume reload with it.
        /// </summary>
        private string value = "";

        private ZXing.Mobile.MobileBarcodeScanner _scanner;

        private Button _filter1Button, _filter2Button;
        private ViewGroup _mainView;
        private ProgressBar _progressBar;
        private RecyclerView _reportRecycler;
        private RecyclerView _reportRecycler2;
        private RecyclerView _reportRecycler3;
        private RecyclerView _reportRecycler4;
        private RecyclerView _reportRecycler5;
        private RecyclerView _reportRecycler6;
        private RecyclerView _reportRecycler7;
        private TextView _reportTitle;
        /// <summary>
        /// Set from a child screen's "requiresUpdate" extra in OnActivityResult and reset in
        /// OnResume.
        /// </summary>
        private bool _requiresDataUpdate;
        private LinearLayout _summaryGroup;
        private IMenuItem _syncMenuItem;
        private CancellationTokenSource _syncCancellationTokenSource;
        private Task _syncTask;

        /// <summary>
        /// Parallel per-slot lists, indexed 0 to 6 and rebuilt in OnCreateView; adapList holds each
        /// slot's adapter so row taps can read its ItemKeys.
        /// </summary>
        private List<RecyclerView> recycleList = new List<RecyclerView>();
        private List<ReportAdapter> adapList = new List<ReportAdapter>();
        private List<LinearLayout> headList = new List<LinearLayout>();
        private List<TextView> reportTitles = new List<TextView>();
        private static readonly Android.Text.Style.AbsoluteSizeSpan LargeSizeSpan = new Android.Text.Style.AbsoluteSizeSpan(16, true);
        private static readonly Android.Text.Style.AbsoluteSizeSpan SmallSizeSpan = new Android.Text.Style.AbsoluteSizeSpan(12, true);

        protected Skin Mobapp;
        /// <summary>
        /// The record found for value; a null record, or one with no values, counts as not found in
        /// ShowPage.
        /// </summary>
        protected MobappRecord Record;

        private List<QuickAction> _quickActions;

        private View view;

        /// <summary>
        /// Scan-code settings that every lookup, display and button handler reads.
        /// </summary>
        private QuickAction.QAScanQRCode _scanCode;

        /// <summary>
        /// Runs once for the retained instance. The host must be a ScanActivity whose first quick
        /// action has a QaScanCodes entry at activity.Index; otherwise the cast yields null or the
        /// indexing throws.
        /// </summary>
        public override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            HasOptionsMenu = true;
            RetainInstance = true;            
            activity = Activity as ScanActivity;
            _quickActions = activity.QuickActions;
            _scanCode = _quickActions[0].QaScanCodes[activity.Index];
            SetReports();
            // A single scanner is created here and reused by every later Scan call.
            _scanner = new ZXing.Mobile.MobileBarcodeScanner() { BottomText = GetString(Resource.String.scan_help_message) };
        }

        /// <summary>
        /// Depends on OnCreateView having already assigned the seven recyclers; each one gets a
        /// one-column grid.
        /// </summary>
        public override void OnActivityCreated(Bundle savedInstanceState)
        {
            base.OnActivityCreated(savedInstanceState);
            _reportRecycler.SetLayoutManager(new GridLayoutManager(Activity, 1) { AutoMeasureEnabled = false });
            _reportRecycler2.SetLayoutManager(new GridLayoutManager(Activity, 1) { AutoMeasureEnabled = false });
            _reportRecycler3.SetLayoutManager(new GridLayoutManager(Activity, 1) { AutoMeasureEnabled = false });
            _reportRecycler4.SetLayoutManager(new GridLayoutManager(Activity, 1) { AutoMeasureEnabled = false });
            _reportRecycler5.SetLayoutManager(new GridLayoutManager(Activity, 1) { AutoMeasureEnabled = false });
            _reportRecycler6.SetLayoutManager(new GridLayoutManager(Activity, 1) { AutoMeasureEnabled = false });
            _reportRecycler7.SetLayoutManager(new GridLayoutManager(Activity, 1) { AutoMeasureEnabled = false });

            // An id passed in skips the camera: it is loaded after a delay, and openingScan is
            // cleared so the block below does not also start a scan.
            string scanCodeId = Activity.Intent.GetStringExtra("ScanCodeId");
            if (!string.IsNullOrWhiteSpace(scanCodeId) && openingScan)
            {
                openingScan = false;
                value = scanCodeId;
                ShowQuickScanView();
            }
            BindData(openingScan);
            // Otherwise the first load hides the content and opens the camera with exitIfNull
            // true, so cancelling the scan closes the activity.
            if (openingScan)
            {
                openingScan = false;
                ShowProgress();
                Scan(true);
            }
        }

        /// <summary>
        /// Every report opens in View mode with an empty SkinFieldId and no filters; only the id,
        /// the skin and the title come from the scan-code entry.
        /// </summary>
        private void SetReports()
        {
            foreach (var qreport in _scanCode.QaReports)
            {
                Report report = new Report();
                report.Id = qreport.REPORTID;
                report.SkinAction = SkinAction.View;
                report.SkinId = qreport.SKINID;
                report.Title = qreport.LABEL;
                report.SkinFieldId = "";
                report.Filters = new List<ReportFilter>();
                reports.Add(report);
            }
        }

        /// <summary>
        /// Waits one second, then loads with exitIfNull true, so an id that names no record
        /// finishes the activity.
        /// </summary>
        private async void ShowQuickScanView()
        {
            await Task.Delay(1000);
            await LoadValues(value, true);
        }

        public override void OnActivityResult(int requestCode, int resultCode, Intent data)
        {
            base.OnActivityResult(requestCode, resultCode, data);
            if (requestCode == SkinRequestCode)
            {
                // True only when the child returned Ok with data whose "requiresUpdate" extra is
                // true; any other result clears it.
                _requiresDataUpdate = (resultCode == (int)Android.App.Result.Ok && data != null && data.GetBooleanExtra("requiresUpdate", false));
            }
        }

        public override void OnCreateOptionsMenu(IMenu menu, MenuInflater inflater)
        {
            inflater.Inflate(Resource.Menu.sync_and_refresh, menu);

            // The menu is inflated again after each InvalidateOptionsMenu, so any animation on the
            // old sync view is stopped before the new item replaces it.
            _syncMenuItem?.ActionView.ClearAnimation();
            _syncMenuItem = menu.FindItem(Resource.Id.sync);
            // A tap on the sync view runs CheckForSync without the offline message.
            _syncMenuItem.ActionView.Click += async (sender, e) => await CheckForSync();
            base.OnCreateOptionsMenu(menu, inflater);
        }

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            view = inflater.Inflate(Resource.Layout.fragment_scan, container, false);

            _filter1Button = view.FindViewById<Button>(Resource.Id.filter1_button);
            _filter2Button = view.FindViewById<Button>(Resource.Id.filter2_button);
            _mainView = view.FindViewById<ViewGroup>(Resource.Id.main_view);
            _progressBar = view.FindViewById<ProgressBar>(Resource.Id.progress_bar);

            recycleList = new List<RecyclerView>();
            adapList = new List<ReportAdapter>();
            headList = new List<LinearLayout>();
            reportTitles = new List<TextView>();
            headList.Add(view.FindViewById<LinearLayout>(Resource.Id.header));
            headList.Add(view.FindViewById<LinearLayout>(Resource.Id.header2));
            headList.Add(view.FindViewById<LinearLayout>(Resource.Id.header3));
            headList.Add(view.FindViewById<LinearLayout>(Resource.Id.header4));
            headList.Add(view.FindViewById<LinearLayout>(Resource.Id.header5));
            headList.Add(view.FindViewById<LinearLayout>(Resource.Id.header6));
            headList.Add(view.FindViewById<LinearLayout>(Resource.Id.header7));

            _reportRecycler = view.FindViewById<RecyclerView>(Resource.Id.report_recycler);
            _reportRecycler2 = view.FindViewById<RecyclerView>(Resource.Id.report_recycler2);
            _reportRecycler3 = view.FindViewById<RecyclerView>(Resource.Id.report_recycler3);
            _reportRecycler4 = view.FindViewById<RecyclerView>(Resource.Id.report_recycler4);
            _reportRecycler5 = view.FindViewById<RecyclerView>(Resource.Id.report_recycler5);
            _reportRecycler6 = view.FindViewById<RecyclerView>(Resource.Id.report_recycler6);
            _reportRecycler7 = view.FindViewById<RecyclerView>(Resource.Id.report_recycler7);

            recycleList.Add(_reportRecycler);
            recycleList.Add(_reportRecycler2);
            recycleList.Add(_reportRecycler3);
            recycleList.Add(_reportRecycler4);
            recycleList.Add(_reportRecycler5);
            recycleList.Add(_reportRecycler6);
            recycleList.Add(_reportRecycler7);

            reportTitles.Add(view.FindViewById<TextView>(Resource.Id.report_title));
            reportTitles.Add(view.FindViewById<TextView>(Resource.Id.report_title2));
            reportTitles.Add(view.FindViewById<TextView>(Resource.Id.report_title3));
            reportTitles.Add(view.FindViewById<TextView>(Resource.Id.report_title4));
            reportTitles.Add(view.FindViewById<TextView>(Resource.Id.report_title5));
            reportTitles.Add(view.FindViewById<TextView>(Resource.Id.report_title6));
            reportTitles.Add(view.FindViewById<TextView>(Resource.Id.report_title7));
            _reportTitle = view.FindViewById<TextView>(Resource.Id.report_subtitle);
            _reportTitle.Visibility = ViewStates.Gone;
            _summaryGroup = view.FindViewById<LinearLayout>(Resource.Id.summary_group);
            _mainView.LayoutTransition.EnableTransitionType(Android.Animation.LayoutTransitionType.Changing);

            return view;
        }

        public override void OnDestroyView()
        {
            base.OnDestroyView();
        }

        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            switch (item.ItemId)
            {
                case Resource.Id.refresh:
                    // Refresh reopens the scanner with exitIfNull false, so cancelling it keeps
                    // the current screen.
                    Scan(false);
                    return true;
                default:
                    return base.OnOptionsItemSelected(item);
            }
        }

        /// <summary>
        /// Scrolls to the top and waits for the camera. A null result, such as a cancelled scan,
        /// finishes the activity only when exitIfNull is set.
        /// </summary>
        private async void Scan(bool exitIfNull)
        {
            View.ScrollTo(0, 0);
            var result = await _scanner.Scan();
            if (result == null)
            {
                if (exitIfNull)
                    Activity.Finish();
            }
            else
            {
                string resultText = result.Text;
                // Text containing that host marker keeps only its last path segment; for example
                // "x/y/AB12" gives "AB12".
                if (resultText.Contains("etrk.io")) {
                    var splits = resultText.Split('/').ToList();
                    resultText = splits.Last();
                }
                else if (Uri.TryCreate(result.Text, UriKind.Absolute, out Uri uri))
                {
                    if (string.IsNullOrWhiteSpace(uri.Query))
                    {
                        // Without a query, the Uri's canonical string form is used instead of the
                        // raw scanned text.
                        resultText = uri.ToString();
                    }
                    else
                    {
                        // Drops the leading "?" and takes the first "rf" or "sid" parameter, e.g.
                        // "?x=1&sid=42" gives "42". A matching key with no "=" keeps the link whole.
                        var query = uri.Query.Substring(1);
                        var queryPieces = query.Split('&');
                        // Keys are compared exactly and case-sensitively; if neither key is
                        // present, resultText stays as the raw scanned text.
                        var queryPiece = queryPieces.Select(p => p.Split('=')).FirstOrDefault(p => p[0] == "rf" || p[0] == "sid");
                        if (queryPiece != null && queryPiece.Length > 1)
                            resultText = queryPiece[1];
                    }
                }
                value = resultText;
                // The scanned value is loaded as a passed-in one is; a code naming no record
                // closes the screen when a cancel would.
                await LoadValues(value, exitIfNull);
            }
        }

        /// <summary>
        /// Goes offline when there is no connection or the status is "offline". The online call
        /// passes PRIMARYMODULE where the offline call passes SKIN. A cancellation or any other
        /// exception leaves Record as the earlier load set it, and the page is still shown.
        /// </summary>
        private async Task LoadValues(string value, bool exitIfNull)
        {
            if (!IsConnected || OfflineManager.Offline_Status == "offline")
            {
                await LoadValuesOffline(value, exitIfNull);
                return;
            }
            var cts = new CancellationTokenSource();
            Task<MobappRecord> recordTask = MobappService.GetMobappByFieldValue(_scanCode.PRIMARYMODULE, _scanCode.IDENTIFIERFIELD, value, cts.Token);
            try
            {
                Record = await recordTask;
            }
            catch (TaskCanceledException) { }
            catch (WebException) { await LoadValuesOffline(value, exitIfNull); return; } // internet connection... try an offline load
            catch (Exception) { }
            ShowPage(exitIfNull);
        }

        /// <summary>
        /// Queries the local provider with the same identifier field and value. Errors are
        /// swallowed in the same way as online, so Record keeps its earlier value.
        /// </summary>
        private async Task LoadValuesOffline(string value, bool exitIfNull)
        {
            var cts = new CancellationTokenSource();
            Task<MobappRecord> recordTask = MobappProvider.GetMobappByFieldValue(_scanCode.SKIN, _scanCode.IDENTIFIERFIELD, value, cts.Token);
            try
            {
                Record = await recordTask;
            }
            catch (TaskCanceledException) { }
            catch (Exception) { }
            ShowPage(exitIfNull);
        }

        /// <summary>
        /// Always hides the progress bar first. If no record is found, a toast is shown, and the
        /// activity finishes only when exitIfNull is set; an exception while drawing ends the
        /// method quietly.
        /// </summary>
        private void ShowPage(bool exitIfNull)
        {
            try
            {
                HideProgress();
                if (Record != null && Record.Values.Count != 0)
                {
                    DisplayRecord();
                    DisplayReports();
                }
                else
                {
                    var toast = Toast.MakeText(activity, "Record Does Not Exist", ToastLength.Long);
                    toast.Show();
                    if (exitIfNull)
                        Activity.Finish();
                }
            }
            catch { }
        }

        /// <summary>
        /// Requires a non-zero Record.Id as well as a non-null Record. The message flag only
        /// controls the toast shown when that check fails.
        /// </summary>
        private void DisplayRecord(bool message = true)
        {
            if (Record != null && Record.Id != 0)
            {
                TextView labels = view.FindViewById(Resource.Id.skin_record_Labels) as TextView;
                FontHelper.SetFontSize(labels, 3);
                TextView values = view.FindViewById(Resource.Id.skin_record_Values) as TextView;
                FontHelper.SetFontSize(values, 3);
                string label = "";
                string value = "";
                // Builds two matching multi-line texts, one of labels and one of values. Detail
                // fields that the record lacks are skipped in both, so each label stays on the
                // same line as its value.
                foreach (var detail in _scanCode.DETAILLAYOUT)
                {
                    if (Record.Values.ContainsKey(detail.FIELDID))
                    {
                        string val = Record.Values[detail.FIELDID];
                        // Only the text between the first and second '·' is kept; for example
                        // "7·Main Pump" shows "Main Pump".
                        if (val.Contains('·'))
                        {
                            val = val.Split('·')[1];
                        }
                        // Each entry starts with a newline, so both texts begin with an empty
                        // line.
                        label += "\n" + detail.LABEL + ":";
                        value += "\n" + val;
                    }
                }
                labels.Text = label;
                values.Text = value;

                ImageView skin_record_pic = view.FindViewById(Resource.Id.skin_record_pic) as ImageView;
                skin_record_pic.Visibility = ViewStates.Visible;
                ImageView skin_record_pic_offline = view.FindViewById(Resource.Id.skin_record_pic_offline) as ImageView;
                skin_record_pic_offline.Visibility = ViewStates.Gone;
                var picString = Record.Values[_scanCode.PICTUREFIELD];
                // An empty picture value shows the offline placeholder. A connected device
                // downloads "https:" values, and any other value is decoded as a local file path.
                if (picString == "")
                {
                    skin_record_pic.Visibility = ViewStates.Gone;
                    skin_record_pic_offline.Visibility = ViewStates.Visible;
                }
                else if (IsConnected)
                {
                    if (picString.StartsWith("https:"))
                    {
                        skin_record_pic.SetImageBitmap(GetImageBitmapFromUrl(picString));
                    }
                    else
                        skin_record_pic.SetImageBitmap(BitmapFactory.DecodeFile(picString));
                }
                else
                {
                    // Offline, an "https:" picture cannot be fetched, so the placeholder is shown
                    // instead, while local paths are still decoded.
                    if (picString.StartsWith("https:"))
                    {
                        skin_record_pic.Visibility = ViewStates.Gone;
                        skin_record_pic_offline.Visibility = ViewStates.Visible;
                    }
                    else
                        skin_record_pic.SetImageBitmap(BitmapFactory.DecodeFile(picString));
                }

                // The record's identifier, trimmed at '·' in the same way, becomes the heading.
                string identifierValue = Record.Values[_scanCode.IDENTIFIERFIELD];
                if (identifierValue.Contains('·'))
                {
                    identifierValue = identifierValue.Split('·')[1];
                }
                TextView skin_name = view.FindViewById(Resource.Id.skin_name) as TextView;
                FontHelper.SetFontSize(skin_name, 0);
                skin_name.Text = identifierValue;
            }
            else if (message)
            {
                var toast = Toast.MakeText(activity, "Record Does Not Exist", ToastLength.Long);
                toast.Show();
            }
        }

        /// <summary>
        /// Fills the slots in report order with a one-second pause between them, then hides every
        /// slot left unused. For example, three reports fill slots 0 to 2 and hide slots 3 to 6. An
        /// index past the seventh slot throws inside SelectReport, and the outer catch ends the
        /// method.
        /// </summary>
        private async void DisplayReports()
        {
            try
            {
                int i = 0;
                foreach (var item in reports)
                {

                    SelectReport(reports[i], true, i);
                    i++;
                    await Task.Delay(1000);
                    ResizeLastReport();
                }
                // The inner catch stops the hiding loop if a slot list is shorter than seven.
                while (i < 7)
                {
                    try
                    {
                        recycleList[i].Visibility = ViewStates.Gone;
                        headList[i].Visibility = ViewStates.Gone;
                        reportTitles[i].Visibility = ViewStates.Gone;
                        i++;
                    }
                    catch
                    {
                        break;
                    }
                }
                ResizeAllReports();
            }
            catch { }
        }

        /// <summary>
        /// WebClient.DownloadData blocks the caller until the download completes; DisplayRecord
        /// calls this on the UI thread. Null is returned when no bytes arrive.
        /// </summary>
        private Bitmap GetImageBitmapFromUrl(string url)
        {
            Bitmap imageBitmap = null;

            using (var webClient = new WebClient())
            {
                var imageBytes = webClient.DownloadData(url);
                if (imageBytes != null && imageBytes.Length > 0)
                {
                    imageBitmap = BitmapFactory.DecodeByteArray(imageBytes, 0, imageBytes.Length);
                }
            }
            return imageBitmap;
        }

        public override void OnPause()
        {
            base.OnPause();
            SyncManager.SyncStatusChanged -= OnSyncStatusChanged;
        }

        /// <summary>
        /// While app sync is unavailable, the sync view is disabled and spinning. When it becomes
        /// available again, the spin stops and the view is re-enabled; SyncApps and
        /// OnSyncStatusChanged reach this through InvalidateOptionsMenu.
        /// </summary>
        public override void OnPrepareOptionsMenu(IMenu menu)
        {
            if (SyncManager.IsAppSyncAvailable)
            {
                _syncMenuItem.ActionView.ClearAnimation();
                _syncMenuItem.ActionView.Enabled = true;
            }
            else
            {
                _syncMenuItem.ActionView.Enabled = false;
                _syncMenuItem.ActionView.StartAnimation(AnimationUtils.LoadAnimation(Activity, Resource.Animation.rotation));
            }
            base.OnPrepareOptionsMenu(menu);
        }

        private bool _resumedBefore;

        /// <summary>
        /// Acts only while app sync is available. The first resume just sets _resumedBefore; later
        /// ones, such as returning from a child screen, run CheckForSync to refresh.
        /// </summary>
        public override async void OnResume()
        {
            base.OnResume();
            if (SyncManager.IsAppSyncAvailable)
            {
                if (_resumedBefore)
                {
                    await CheckForSync();
                }
                _resumedBefore = true;
                _requiresDataUpdate = false;
            }
        }

        private void BindData(bool firstTime)
        {
            // Skipped while the activity is missing or being recreated for a configuration change.
            if (Activity == null || Activity.IsChangingConfigurations)
                return;

            Activity.InvalidateOptionsMenu();

            LinearLayout quickSkinsContainer = view.FindViewById<LinearLayout>(Resource.Id.quick_skin_container);
            // Adds one button per configured QA button; each call to this method adds the buttons
            // again.
            foreach (var button in _scanCode.QABUTTONS)
            {
                var skinButton = new Button(this.Context) { Id = Resource.Id.quick_skin_button, Text = button.LABEL };
                FontHelper.SetFontSize(skinButton, 0);
                quickSkinsContainer.AddView(skinButton);
                skinButton.Click += (sender, e) =>
                {
                    try
                    {
                        // The skin may be null when no id matches. It is then not a Survey, and
                        // later paths serialize it as it is.
                        var skin = activity.Skins.FirstOrDefault(x => x.Id == button.SKINID);
                        Intent intent;
                        if (skin is Survey)
                        {
                            intent = new Intent(activity, typeof(Mobile.UI.Skins.Surveys.SurveyActivity))
                                .PutExtra("action", (int)SkinAction.Create)
                                .PutExtra("selectedId", 0);
                        }
                        else if (_scanCode.SKIN == button.SKINID && Record != null)
                        {
                            intent = new Intent(Activity, typeof(Skins.Mobapps.MobappActivity))
                                .PutExtra("action", (int)SkinAction.Update)
                                .PutExtra("isReport", true)
                                .PutExtra("recordIds", Obbevan.eApp.Mobile.UI.Common.Parameter.Serialize(new List<int> { Record.Id }))
                                .PutExtra("selectedFieldId", _scanCode.IDENTIFIERFIELD)
                                .PutExtra("selectedIndex", 0);
                        }
                        else if (Record == null)
                        {
                            intent = new Intent(activity, typeof(Skins.Mobapps.MobappActivity));

                        }
                        else
                        {
                            string field;
                            try
                            {
                                // A new child record is linked to the current one through the
                                // child's identifier field. If this lookup throws, for example on
                                // a missing key or a null skin, the parent's identifier field is
                                // used instead.
                                field = _scanCode.CHILDIDENTIFIERFIELD[skin.Id];
                            }
                            catch
                            {
                                field = _scanCode.IDENTIFIERFIELD;
                            }

                            intent = new Intent(Activity, typeof(Skins.Mobapps.MobappActivity))
                                .PutExtra("isReport", true)
                                .PutExtra("recordIds", Obbevan.eApp.Mobile.UI.Common.Parameter.Serialize(new List<int> { Record.Id }))
                                .PutExtra("selectedFieldId", field)
                                .PutExtra("selectedIndex", 0)
                                .PutExtra("action", (int)SkinAction.Create)
                                .PutExtra("appId", button.APPID)
                                .PutExtra("skin", Obbevan.eApp.Mobile.UI.Common.Parameter.Serialize(skin));
                        }
                        // Every path gets the button's appId and the serialized skin before the
                        // activity starts; the last branch had already set both.
                        StartActivity(intent.PutExtra("appId", button.APPID).PutExtra("skin", Obbevan.eApp.Mobile.UI.Common.Parameter.Serialize(skin)));
                    }
                    catch { }
                };
            }

        }

        /// <summary>
        /// Rebuilds the menu so OnPrepareOptionsMenu can refresh the state of the sync view.
        /// </summary>
        private async void OnSyncStatusChanged(object sender, SyncStatusChangedEventArgs e)
        {
            Activity.InvalidateOptionsMenu();
        }

        /// <summary>
        /// Shows one report in the given slot. The adapter receives "label,value" for the loaded
        /// record, for example "Asset,A12", or an empty string when there is no record or the field
        /// is missing.
        /// </summary>
        private void SelectReport(Report report, bool loadRemotely, int index)
        {
            reportTitles[index].Text = report.Title;
            FontHelper.SetFontSize(reportTitles[index], 0);
            // Both filter buttons are hidden for every report, because reports are built without
            // filters.
            _filter1Button.Visibility = ViewStates.Gone;
            _filter2Button.Visibility = ViewStates.Gone;
            //are they viewing a particular record?
            string identifierString = "";
            if (Record != null)
            {
                try
                {
                    identifierString = _scanCode.IDENTIFIERFIELD_LABEL + "," + Record.Values[_scanCode.IDENTIFIERFIELD];
                }
                catch { }
            }
            var adapter = new ReportAdapter(report, headList[index], this, loadRemotely, AppService, AppProvider, identifierString);
            adapter.ReportSelected += (sender, e) =>
            {
                try
                {
                    // The appId always comes from the first report entry, whichever slot was
                    // tapped.
                    QuickAction.QAReport qaReport = _scanCode.QaReports[0];
                    var skin = activity.Skins.FirstOrDefault(x => x.Id == report.SkinId);
                    Intent intent;
                    if (skin is Survey)
                    {
                        // Surveys open only the tapped row's key. Other skins get every key in the
                        // slot plus the tapped index, so the child can move between rows.
                        intent = new Intent(Activity, typeof(Skins.Surveys.SurveyActivity))
                        .PutExtra("selectedId", adapList[index].ItemKeys[e.Index]);
                    }
                    else
                    {
                        intent = new Intent(Activity, typeof(Skins.Mobapps.MobappActivity))
                        .PutExtra("isReport", true)
                        .PutExtra("recordIds", Obbevan.eApp.Mobile.UI.Common.Parameter.Serialize(adapList[index].ItemKeys))
                        .PutExtra("selectedFieldId", report.SkinFieldId)
                        .PutExtra("selectedIndex", e.Index);
                    }
                       intent.PutExtra("action", (int)report.SkinAction)
                        .PutExtra("appId", qaReport.APPID)
                        .PutExtra("skin", Obbevan.eApp.Mobile.UI.Common.Parameter.Serialize(skin));
                    // Started with SkinRequestCode so that OnActivityResult reads this child's
                    // result.
                    StartActivityForResult(intent, SkinRequestCode);
                }
                catch { }
            };

            adapter.SetHeaderView(headList[index]);
            recycleList[index].SetAdapter(adapter);
            // Slots are filled in order 0, 1, 2 and so on, so an append lands at index; a later
            // pass replaces the adapter already in that slot.
            if (adapList.Count > index)
            {
                adapList[index] = adapter;
            }
            else
            {
                adapList.Add(adapter);
            }
            var layoutParams = recycleList[index].LayoutParameters;
            // The slot height is set to 160 dp in pixels; see DpToPixels.
            layoutParams.Height = DpToPixels(160);
        }

        private void ResizeLastReport()
        {

        }

        private void ResizeAllReports()
        {
        }

        /// <summary>
        /// Shows the content and hides the progress bar; ShowProgress does the reverse.
        /// </summary>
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

        /// <summary>
        /// Offline_Status "" means online: sync if connected, otherwise redisplay the current
        /// record. "saving" does nothing. "offline" reloads from local data, and _resumedBefore
        /// decides whether a missing record closes the screen.
        /// </summary>
        private async Task CheckForSync(bool showMessage = false)
        {
            var offlineStatus = OfflineManager.Offline_Status; // reduce queries
            if (offlineStatus == "")
            {
                if (IsConnected)
                {
                    await SyncApps();
                }
                else
                {
                    ShowPage(false);
                }
            }
            else if (offlineStatus == "saving")
            {
            }
            else if (offlineStatus == "offline")
            {
                if (showMessage)
                    ShowError("Cannot sync while offline");
                // The current value is reloaded from local data.
                await LoadValuesOffline(value, _resumedBefore);
            }
        }

        /// <summary>
        /// Does nothing before the menu has been created. It disables and spins the sync view,
        /// sends the data-log XML to SyncAllApps, then waits 300 ms and reloads the current value
        /// with exitIfNull false.
        /// </summary>
        private async Task SyncApps()
        {
            if (_syncMenuItem == null)
                return;

            _syncMenuItem.ActionView.Enabled = false;
            _syncMenuItem.ActionView.StartAnimation(AnimationUtils.LoadAnimation(Activity, Resource.Animation.rotation));

            _syncCancellationTokenSource = new CancellationTokenSource();
            var toast = Toast.MakeText(Activity, Resource.String.syncingApps, ToastLength.Long);
            toast.Show();
            var info = new DataLogInfo(Context, AppService);
            String inputXML = info.ToXML();
            if (inputXML == "No Connection")
            {
                // This return comes before the try block, so the toast is left to expire and the
                // menu is not rebuilt here.
                return;
            }
            try
            {
                await SyncManager.SyncAllApps(inputXML, _syncCancellationTokenSource.Token, new Progress<AllAppsSyncProgressEventArgs>());
            }
            catch (TaskCanceledException) { return; }
            catch (WebException ex) { ShowNetworkError(ex); return; }
            catch (Exception ex) { ShowError(ex); return; }
            finally
            {
                // Runs on every exit from the try block. Rebuilding the menu re-enables the sync
                // view through OnPrepareOptionsMenu once sync is available.
                toast.Cancel();
                Activity?.InvalidateOptionsMenu();
            }
            await Task.Delay(300);
            await LoadValues(value, false);
        }

        /// <summary>
        /// Converts density-independent pixels with the display metrics, and the cast truncates the
        /// result; for example, 160 dp at density 2.0 gives 320 px.
        /// </summary>
        private int DpToPixels(int dp)
        {
            return (int)TypedValue.ApplyDimension(ComplexUnitType.Dip, dp, Resources.DisplayMetrics);
        }

        public override void OnHiddenChanged(bool hidden)
        {
            base.OnHiddenChanged(hidden);
        }
    }
}
