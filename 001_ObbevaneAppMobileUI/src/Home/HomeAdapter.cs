/*
 * Binds a home list that shows one header row followed by one row per app, where adapter position
 * 0 is the header and position n maps to _apps[n - 1]. Each row shows data and media progress in
 * one of two modes: download progress, from the dictionaries given to SetSyncProgress, or pending
 * uploads, from the counts given to SetUnsyncedItemsCount. Both setters only store their
 * dictionaries and call NotifyDataSetChanged, so every visible row is rebound from the latest
 * state. The view holders find their widgets once, when created, and send button clicks to private
 * handlers. Those handlers raise the public events with the position shifted back by one, so
 * subscribers receive an index into the app list.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

using Android.App;
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Support.V4.Content;
using Android.Support.V4.View;
using Android.Support.V7.Widget;
using Android.Views;
using Android.Widget;

using Obbevan.eApp.Entities;

using Obbevan.eApp.Mobile.UI.Apps;
using Obbevan.eApp.Mobile.UI.Common;

namespace Obbevan.eApp.Mobile.UI.Home
{
    public class HomeAdapter : RecyclerView.Adapter
    {
        private readonly IList<AppInfo> _apps;
        private readonly Context _context;
        /// <summary>
        /// Per-app counts keyed by app Id, all four set together by SetSyncProgress. Whenever a
        /// completed dictionary is non-null, binding also reads the matching total dictionary
        /// without a null check, so the four are expected to arrive together with the same keys.
        /// </summary>
        private IDictionary<int, short> _completedRecordsPerApp;
        private IDictionary<int, short> _completedMediaPerApp;
        private IDictionary<int, short> _totalRecordsPerApp;
        private IDictionary<int, short> _totalMediaPerApp;
        /// <summary>
        /// Pending upload counts per app Id, used for an app only when there is no download
        /// progress for it.
        /// </summary>
        private IDictionary<int, int> _unsyncedMediaCountPerApp;
        private IDictionary<int, int> _unsyncedRecordCountPerApp;

        public HomeAdapter(IList<AppInfo> apps, Context context)
        {
            _apps = apps;
            _context = context;
        }

        /// <summary>
        /// The position itself is the view type, and OnCreateViewHolder only tells 0 (header) apart
        /// from the rest. As a result, rows at different positions never share recycled holders.
        /// </summary>
        public override int GetItemViewType(int position)
        {
            return position;
        }

        /// <summary>
        /// Position 0 fills the header with totals across all apps and returns early. Every other
        /// position fills a single app row, checking data and media separately.
        /// </summary>
        public override void OnBindViewHolder(RecyclerView.ViewHolder holder, int position)
        {
            if (position == 0) {
                var headerHolder = holder as HeaderViewHolder;
                // The header shows download mode only when both completed dictionaries are set,
                // and otherwise falls back to upload mode.
                if (_completedRecordsPerApp != null && _completedMediaPerApp != null) {
                    int completedMedia = _completedMediaPerApp.Sum(d => d.Value);
                    int completedRecords = _completedRecordsPerApp.Sum(d => d.Value);
                    int completed = completedRecords + completedMedia;

                    int totalRecords = _totalRecordsPerApp.Sum(d => d.Value);
                    int totalMedia = _totalMediaPerApp.Sum(d => d.Value);
                    int total = totalRecords + totalMedia;
                    
                    // The ring shows combined progress over records and media. For example, 3 of
                    // 10 records and 1 of 2 media give 4/12, which is about 0.333, and the label
                    // shows "33%". When the total is zero, the progress is 0 rather than a
                    // division by zero.
                    float mainProgress = total != 0 ? (float) completed / total : 0;

                    // Math.Min(completed + 1, total) shows the 1-based number of the item now
                    // downloading, capped at the total. So 3 of 10 done shows 4 of 10, and 10 of
                    // 10 done still shows 10 of 10.
                    headerHolder.DataProgressText.Text = string.Format(_context.Resources.GetString(Resource.String.DashboardDownloadDataProgress), Math.Min(completedRecords + 1, totalRecords), totalRecords);
                    // The percentage runs from 0 to 100, matching the Max of 100 set in the
                    // holder. For example, 3/10 rounds to 30.
                    headerHolder.DataProgress.Progress = (int) Math.Round((totalRecords != 0 ? (float) completedRecords / totalRecords : 0 ) * 100);
                    SetProgressBarColor(headerHolder.DataProgress, new Color(ContextCompat.GetColor(_context, Resource.Color.colorPrimary)));

                    headerHolder.MediaProgressText.Text = string.Format(_context.Resources.GetString(Resource.String.DashboardDownloadMediaProgress), Math.Min(completedMedia + 1, totalMedia), totalMedia);
                    headerHolder.MediaProgress.Progress = (int) Math.Round(( totalMedia != 0 ? (float) completedMedia / totalMedia : 0) * 100);
                    SetProgressBarColor(headerHolder.MediaProgress, new Color(ContextCompat.GetColor(_context, Resource.Color.colorPrimary)));

                    headerHolder.MainProgress.Label = $"{Math.Round(mainProgress * 100f)}%";
                    headerHolder.MainProgress.ProgressColor = new Color(ContextCompat.GetColor(_context, Resource.Color.colorPrimary));
                    headerHolder.MainProgress.Progress = mainProgress;
                }
                else {
                    // In upload mode, a null dictionary counts as zero pending items.
                    int mediaCount = _unsyncedMediaCountPerApp?.Values.Sum() ?? 0;
                    int recordCount = _unsyncedRecordCountPerApp?.Values.Sum() ?? 0;
                    bool recordNones = recordCount == 0;
                    bool mediaNones = mediaCount == 0;

                    // The format gets the count plus an "s" suffix only when the count is above
                    // one, so 1 gives a singular wording and 5 a plural.
                    headerHolder.MediaProgressText.Text = mediaNones ? _context.Resources.GetString(Resource.String.DashboardUploadMediaNone) : string.Format(_context.Resources.GetString(Resource.String.DashboardUploadMediaRequired), mediaCount, mediaCount > 1 ? "s" : string.Empty);
                    // The bar is always full, and its color carries the state: orange when nothing
                    // is pending, red when uploads are pending.
                    headerHolder.MediaProgress.Progress = 100;
                    SetProgressBarColor(headerHolder.MediaProgress, mediaNones ? new Color(ContextCompat.GetColor(_context, Resource.Color.colorOrange)) : Color.Red);

                    headerHolder.DataProgressText.Text = recordNones ? _context.Resources.GetString(Resource.String.DashboardUploadDataNone) : string.Format(_context.Resources.GetString(Resource.String.DashboardUploadDataRequired), recordCount, recordCount > 1 ? "s" : string.Empty);
                    headerHolder.DataProgress.Progress = 100;
                    SetProgressBarColor(headerHolder.DataProgress, recordNones ? new Color(ContextCompat.GetColor(_context, Resource.Color.colorOrange)) : Color.Red);
                    
                    // The ring label reads "100%" when nothing is pending, and otherwise shows the
                    // combined pending count formatted with invariant culture. For example, 2
                    // records and 3 media give "5".
                    headerHolder.MainProgress.Label = mediaNones && recordNones ? "100%" : (mediaCount + recordCount).ToString(CultureInfo.InvariantCulture);
                    headerHolder.MainProgress.ProgressColor = mediaNones && recordNones ? new Color(ContextCompat.GetColor(_context, Resource.Color.colorOrange)) : Color.Red;
                    headerHolder.MainProgress.Progress = 1f;
                }
                // The return stops the header from falling through into the app-row binding below.
                return;
            }

            // The index is shifted by one to skip the header row.
            AppInfo app = _apps[position - 1];

            var itemHolder = holder as ItemViewHolder;

            itemHolder.DescriptionText.Text = app.Description;
            itemHolder.TitleButton.Text = app.Name;
            // ORing with 0xFF000000 sets the alpha byte to full, so the app color is always drawn
            // opaque. For example, 0x3366CC becomes 0xFF3366CC. The unchecked cast lets that
            // constant, which exceeds int.MaxValue, become a negative int.
            itemHolder.TitleLayout.SetBackgroundColor(new Color(unchecked((int) 0xFF000000 | app.Color)));

            // Data state priority for this app: download progress if its Id has an entry,
            // otherwise pending uploads if listed, otherwise "none" in orange.
            if (_completedRecordsPerApp != null && _completedRecordsPerApp.ContainsKey(app.Id)) {
                short completed = _completedRecordsPerApp[app.Id];
                short total = _totalRecordsPerApp[app.Id];
                itemHolder.DataProgressText.Text = string.Format(_context.Resources.GetString(Resource.String.DashboardDownloadDataProgress), Math.Min(completed + 1, total), total);
                itemHolder.DataProgress.Progress = (int) Math.Round((total != 0 ? (float) completed / total : 0 ) * 100);
                SetProgressBarColor(itemHolder.DataProgress, new Color(ContextCompat.GetColor(_context, Resource.Color.colorPrimary)));
            }
            else if (_unsyncedRecordCountPerApp != null && _unsyncedRecordCountPerApp.ContainsKey(app.Id)) {
                itemHolder.DataProgressText.Text = string.Format(_context.Resources.GetString(Resource.String.DashboardUploadDataRequired), _unsyncedRecordCountPerApp[app.Id], _unsyncedRecordCountPerApp[app.Id] > 1 ? "s" : string.Empty);
                itemHolder.DataProgress.Progress = 100;
                SetProgressBarColor(itemHolder.DataProgress, Color.Red);
            }
            else {
                itemHolder.DataProgressText.Text = _context.Resources.GetString(Resource.String.DashboardUploadDataNone);
                itemHolder.DataProgress.Progress = 100;
                SetProgressBarColor(itemHolder.DataProgress, new Color(ContextCompat.GetColor(_context, Resource.Color.colorOrange)));
            }

            // Media follows the same three-way priority as data, using the media dictionaries.
            if (_completedMediaPerApp != null && _completedMediaPerApp.ContainsKey(app.Id)) {
                short completed = _completedMediaPerApp[app.Id];
                short total = _totalMediaPerApp[app.Id];
                itemHolder.MediaProgressText.Text = string.Format(_context.Resources.GetString(Resource.String.DashboardDownloadMediaProgress), Math.Min(completed + 1, total), total);
                itemHolder.MediaProgress.Progress = (int) Math.Round((total != 0 ? (float) completed / total : 0) * 100);
                SetProgressBarColor(itemHolder.MediaProgress, new Color(ContextCompat.GetColor(_context, Resource.Color.colorPrimary)));
            }
            else if (_unsyncedMediaCountPerApp != null && _unsyncedMediaCountPerApp.ContainsKey(app.Id)) {
                itemHolder.MediaProgressText.Text = string.Format(_context.Resources.GetString(Resource.String.DashboardUploadMediaRequired), _unsyncedMediaCountPerApp[app.Id], _unsyncedMediaCountPerApp[app.Id] > 1 ? "s" : string.Empty);
                itemHolder.MediaProgress.Progress = 100;
                SetProgressBarColor(itemHolder.MediaProgress, Color.Red);
            }
            else {
                itemHolder.MediaProgressText.Text = _context.Resources.GetString(Resource.String.DashboardUploadMediaNone);
                itemHolder.MediaProgress.Progress = 100;
                SetProgressBarColor(itemHolder.MediaProgress, new Color(ContextCompat.GetColor(_context, Resource.Color.colorOrange)));
            }
        }

        /// <summary>
        /// The position carried by these event args is the app index (adapter position minus one),
        /// not the adapter position.
        /// </summary>
        public event EventHandler<AdapterItemTouchInterceptEventArgs> AddButtonClick;
        public event EventHandler<DashboardButtonClickEventArgs> DashboardButtonClick;
        public event EventHandler PurgeButtonClick;
        public event EventHandler OfflineButtonClick;

        /// <summary>
        /// Copying the event to a local before the null check means an unsubscribe between the
        /// check and the call cannot leave a null delegate to invoke.
        /// </summary>
        void HandleAddButtonClick(int position)
        {
            var handler = AddButtonClick;
            if (handler != null)
                handler(this, new AdapterItemTouchInterceptEventArgs(position - 1));
        }

        /// <summary>
        /// showDashboard is true from the dashboard and title buttons, and false from the view-data
        /// button.
        /// </summary>
        void HandleDashboardButtonClick(int position, bool showDashboard)
        {
            var handler = DashboardButtonClick;
            if (handler != null)
                handler(this, new DashboardButtonClickEventArgs(position - 1, showDashboard));
        }

        /// <summary>
        /// Header button clicks are re-raised with the adapter as the sender.
        /// </summary>
        void OnPurgeButtonClick(object sender, EventArgs e)
        {
            var handler = PurgeButtonClick;
            if (handler != null)
                handler(this, EventArgs.Empty);
        }

        void OnGoOfflineClick(object sender, EventArgs e)
        {
            var handler = OfflineButtonClick;
            if (handler != null)
                handler(this, EventArgs.Empty);
        }

        /// <summary>
        /// viewType equals the position (see GetItemViewType), so 0 always gets the header layout.
        /// </summary>
        public override RecyclerView.ViewHolder OnCreateViewHolder(ViewGroup parent, int viewType)
        {
            if (viewType == 0) {
                return new HeaderViewHolder(LayoutInflater.FromContext(parent.Context).Inflate(Resource.Layout.fragment_home_header, parent, false), OnPurgeButtonClick, OnGoOfflineClick);
            }

            var view = LayoutInflater.FromContext(parent.Context).Inflate(Resource.Layout.fragment_home_list_item, parent, false);
            return new ItemViewHolder(view, HandleDashboardButtonClick, HandleAddButtonClick);
        }

        /// <summary>
        /// The header is always counted, so a null or empty app list still gives one row.
        /// </summary>
        public override int ItemCount => 1 + (_apps?.Count ?? 0);

        /// <summary>
        /// The dictionaries are stored by reference, so later changes the caller makes to them show
        /// up on the next bind. Upload counts are only displayed for apps, or for the header, that
        /// have no download progress set.
        /// </summary>
        public void SetUnsyncedItemsCount(IDictionary<int, int> unsyncedRecordCountPerApp, IDictionary<int, int> unsyncedMediaCountPerApp)
        {
            _unsyncedMediaCountPerApp = unsyncedMediaCountPerApp;
            _unsyncedRecordCountPerApp = unsyncedRecordCountPerApp;
            NotifyDataSetChanged();
        }

        /// <summary>
        /// While the completed dictionaries are non-null, download mode takes precedence over
        /// unsynced counts. Passing nulls returns the rows to upload mode.
        /// </summary>
        public void SetSyncProgress(IDictionary<int, short> completedRecordsPerApp, IDictionary<int, short> completedMediaPerApp, IDictionary<int, short> totalRecordsPerApp, IDictionary<int, short> totalMediaPerApp)
        {
            _completedMediaPerApp = completedMediaPerApp;
            _completedRecordsPerApp = completedRecordsPerApp;
            _totalMediaPerApp = totalMediaPerApp;
            _totalRecordsPerApp = totalRecordsPerApp;
            NotifyDataSetChanged();
        }

        /// <summary>
        /// The progress drawable is cast to a LayerDrawable and its third layer (index 2) is tinted
        /// with SrcIn, so the color replaces that layer's own color but keeps its shape. A drawable
        /// that is not a LayerDrawable, or that has fewer layers, would throw here.
        /// </summary>
        private void SetProgressBarColor(ProgressBar progressBar, Color color) => ((LayerDrawable) progressBar.ProgressDrawable).GetDrawable(2).SetColorFilter(color, PorterDuff.Mode.SrcIn);

        /// <summary>
        /// Holds the header widgets and subscribes the purge and offline buttons once, at creation,
        /// so rebinding never adds duplicate handlers.
        /// </summary>
        private class HeaderViewHolder : RecyclerView.ViewHolder
        {
            public HeaderViewHolder(View itemView, EventHandler purgeButtonHandler, EventHandler offlineButtonHandler) : base(itemView)
            {
                DataProgress = itemView.FindViewById<ProgressBar>(Resource.Id.dataProgress);
                // Max is 100 because binding sets Progress as a rounded percentage.
                DataProgress.Max = 100;
                DataProgressText = itemView.FindViewById<TextView>(Resource.Id.dataProgressText);

                MainProgress = itemView.FindViewById<Widgets.RadialProgressView>(Resource.Id.mainProgress);
                // The ring label size is replaced by the value FontHelper.GetNewSize returns for
                // the current size and 0.
                MainProgress.LabelSize = FontHelper.GetNewSize(MainProgress.LabelSize, 0);

                FontHelper.SetFontSize(DataProgressText, 3);

                MediaProgress = itemView.FindViewById<ProgressBar>(Resource.Id.mediaProgress);
                MediaProgress.Max = 100;
                MediaProgressText = itemView.FindViewById<TextView>(Resource.Id.mediaProgressText);

                FontHelper.SetFontSize(MediaProgressText, 3);

                PurgeButton = itemView.FindViewById<Button>(Resource.Id.purgeButton);
                PurgeButton.Click += purgeButtonHandler;

                FontHelper.SetFontSize(PurgeButton, 3);

                OfflineButton = itemView.FindViewById<Button>(Resource.Id.offlineButton);
                OfflineButton.Click += offlineButtonHandler;

                FontHelper.SetFontSize(OfflineButton, 3);
            }

            public ProgressBar DataProgress { get; }
            public TextView DataProgressText { get; }
            public Widgets.RadialProgressView MainProgress { get; }
            public ProgressBar MediaProgress { get; }
            public TextView MediaProgressText { get; }
            Button PurgeButton { get; }
            Button OfflineButton { get; }
        }

        /// <summary>
        /// Holds one app row's widgets and wires its buttons to the adapter's callbacks; only the
        /// progress, text and title views are exposed for binding.
        /// </summary>
        private class ItemViewHolder : RecyclerView.ViewHolder
        {
            public ItemViewHolder(View itemView, Action<int, bool> dashboardButtonClickHandler, Action<int> addButtonClickHandler) : base(itemView)
            {
                AddButton = itemView.FindViewById<Button>(Resource.Id.addButton);

                FontHelper.SetFontSize(AddButton, 3);

                DashboardButton = itemView.FindViewById<Button>(Resource.Id.dashboardButton);

                FontHelper.SetFontSize(DashboardButton, 3);

                DataProgress = itemView.FindViewById<ProgressBar>(Resource.Id.dataProgress);
                DataProgress.Max = 100;
                DataProgressText = itemView.FindViewById<TextView>(Resource.Id.dataProgressText);

                FontHelper.SetFontSize(DataProgressText, 3);

                DescriptionText = itemView.FindViewById<TextView>(Resource.Id.descriptionText);

                FontHelper.SetFontSize(DescriptionText, 0);

                MediaProgress = itemView.FindViewById<ProgressBar>(Resource.Id.mediaProgress);
                MediaProgress.Max = 100;
                MediaProgressText = itemView.FindViewById<TextView>(Resource.Id.mediaProgressText);

                FontHelper.SetFontSize(MediaProgressText, 3);

                TitleButton = itemView.FindViewById<Button>(Resource.Id.titleButton);

                FontHelper.SetFontSize(TitleButton, 0);

                TitleLayout = itemView.FindViewById(Resource.Id.titleLayout);

                ViewDataButton = itemView.FindViewById<Button>(Resource.Id.viewDataButton);

                FontHelper.SetFontSize(ViewDataButton, 3);

                // AdapterPosition is read when the click happens, not when the holder is built, so
                // the callback gets the holder's current position. The adapter then subtracts one
                // to get the app index.
                AddButton.Click += (sender, e) => addButtonClickHandler(base.AdapterPosition);
                DashboardButton.Click += (sender, e) => dashboardButtonClickHandler(base.AdapterPosition, true);
                ViewDataButton.Click += (sender, e) => dashboardButtonClickHandler(base.AdapterPosition, false);

                var expandButton = itemView.FindViewById<Button>(Resource.Id.expandButton);

                FontHelper.SetFontSize(expandButton, 3);

                var syncLayout = itemView.FindViewById(Resource.Id.syncLayout);
                // The expand button toggles the sync section between Visible and Gone.
                // OnBindViewHolder never touches this view, so the toggle survives rebinds.
                expandButton.Click += (sender, e) => syncLayout.Visibility = syncLayout.Visibility == ViewStates.Visible ? ViewStates.Gone : ViewStates.Visible;

                // Tapping the title opens the same dashboard view as the dashboard button.
                TitleButton.Click += (sender, e) => dashboardButtonClickHandler(base.AdapterPosition, true);
            }

            Button AddButton { get; }
            Button DashboardButton { get; }
            public ProgressBar DataProgress { get; }
            public TextView DataProgressText { get; }
            public TextView DescriptionText { get; }
            public ProgressBar MediaProgress { get; }
            public TextView MediaProgressText { get; }
            public Button TitleButton { get; }
            public View TitleLayout { get; }
            Button ViewDataButton { get; }
        }
    }
}
