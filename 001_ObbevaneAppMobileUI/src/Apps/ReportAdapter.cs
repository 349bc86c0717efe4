/*
 * Shows a report's rows in a RecyclerView one page at a time, with a trailing loader row while
 * more rows remain. Binding that loader row starts a load: LoadItems fetches a page from the app
 * service when online, stores unfiltered pages through the provider, and then reads back through
 * LoadItemsOffline. LoadItemsOffline reads the stored or filtered set, cuts it to the page,
 * optionally narrows it by ScanSortVals, and posts BindData to the main thread. BindData either
 * adopts the first set, fixing the column layout and column swaps, or appends rows, then rebuilds
 * the header and notifies inserts. _task, _cancellationTokenSource and _requestedPageIndices are
 * shared by both load paths to stop overlapping or repeated reads.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Android.Graphics;
using Android.OS;
using Android.Support.V4.Content;
using Android.Support.V7.Widget;
using Android.Views;
using Android.Widget;
using Obbevan.eApp.Entities;
using Obbevan.eApp.Mobile.UI.Common;
using Obbevan.eApp.Mobile.UI.Widgets;
using Obbevan.eApp.Services;

namespace Obbevan.eApp.Mobile.UI.Apps
{
    public class ReportAdapter : RecyclerView.Adapter
    {
        /// <summary>
        /// Format for both ends of a date filter range, which GetFilterValues joins with "-".
        /// </summary>
        private const string DateFormat = "MM·dd·yyyy";
        /// <summary>
        /// Row key that holds the record id; it is parsed as an int for cache checks and ItemKeys.
        /// </summary>
        private const string IdColumnId = "pvsid";
        /// <summary>
        /// Keyed by the record id as a string, to match the row values. True shows the row's
        /// progress bar in place of its status circle.
        /// </summary>
        private readonly IDictionary<string, bool> _cachingItems = new Dictionary<string, bool>();
        /// <summary>
        /// Holds pairs of swapped column indices in both directions, filled when the first set is
        /// bound. MapColumnIndex returns any index that has no entry unchanged.
        /// </summary>
        private readonly IDictionary<int, int> _indicesMap = new Dictionary<int, int>();
        private readonly IAppProvider _appProvider;
        private readonly IAppService _appService;
        /// <summary>
        /// Start indices whose offline read has begun, so a repeated bind of the same loader row
        /// does nothing. An entry is removed when its read fails or after a remote fetch, and all
        /// entries are cleared on a filter change.
        /// </summary>
        private readonly IDictionary<int, bool> _requestedPageIndices = new Dictionary<int, bool>();

        public event EventHandler<ReportSelectedEventArgs> ReportCaching;

        public event EventHandler<ReportSelectedEventArgs> ReportSelected;

        /// <summary>
        /// Replaced on each load, and the earlier token is cancelled first.
        /// </summary>
        private CancellationTokenSource _cancellationTokenSource;
        /// <summary>
        /// One more than the number of shown data columns, because child 0 of each row is the
        /// status circle cell.
        /// </summary>
        private int _columnCount;
        private IList<ReportColumnInfo> _columns;
        private readonly BaseFragment _fragment;
        private LinearLayout _headerView;
        private readonly bool _loadRemotely;
        private readonly Report _report;
        private ReportSet _reportSet;
        /// <summary>
        /// The current read. While it is incomplete, both load methods return at once.
        /// </summary>
        private Task<ReportSet> _task;

        /// <summary>
        /// Expected as "column,value". An empty string means rows are not narrowed.
        /// </summary>
        private string ScanSortVals = "";
        public ReportAdapter(Report report, LinearLayout headerView, BaseFragment fragment, bool loadRemotely,
            IAppService appService, IAppProvider appProvider, string scanSortVals = "")
        {
            _appProvider = appProvider;
            _appService = appService;
            _fragment = fragment;
            _headerView = headerView;
            _loadRemotely = loadRemotely;
            _report = report;

            ScanSortVals = scanSortVals;
        }

        /// <summary>
        /// Type 0 is the loader row. It is used before any set is loaded, or at the position just
        /// past the last loaded row while rows remain. Example: 20 of 50 rows loaded, so position
        /// 20 is type 0.
        /// </summary>
        public override int GetItemViewType(int position)
        {
            var reportSet = _reportSet;
            if (reportSet == null || position == reportSet.Values.Count &&
                reportSet.Values.Count < reportSet.TotalItemCount)
                return 0;
            else
                return 1;
        }

        /// <summary>
        /// async void, so any exception raised by the awaited load is not caught here. The next
        /// page starts at the loaded row count, so 20 loaded rows load from index 20.
        /// </summary>
        public override async void OnBindViewHolder(RecyclerView.ViewHolder holder, int position)
        {
            if (GetItemViewType(position) == 0)
            {
                // The offline call passes true, so an empty stored read falls back to the remote
                // fetch when connected.
                if (_loadRemotely)
                    await LoadItems(_reportSet?.Values.Count ?? 0);
                else
                    await LoadItemsOffline(_reportSet?.Values.Count ?? 0, true);
            }
            else
            {
                try
                {
                    var itemHolder = (DataItemViewHolder) holder;
                    var itemValue = _reportSet.Values[position];
                    var id = itemValue[IdColumnId];
                    var parent = itemHolder.Layout.GetChildAt(0);
                    var smallCircle = parent.FindViewById<CircleView>(Resource.Id.small_circle);
                    var progressBar = parent.FindViewById<ProgressBar>(Resource.Id.progress_bar);
                    // Alternates backgrounds by position parity.
                    itemHolder.Layout.SetBackgroundResource(position % 2 == 0
                        ? Resource.Drawable.even_list_item
                        : Resource.Drawable.odd_list_item);
                    // A record with caching in progress shows a spinner in place of the circle.
                    if (_cachingItems.ContainsKey(id) && _cachingItems[id])
                    {
                        smallCircle.Visibility = ViewStates.Invisible;
                        progressBar.Visibility = ViewStates.Visible;
                    }
                    else
                    {
                        // Red marks a pending record, the accent colour marks an id in either the
                        // set's cached list or the report's cached list, and gray marks any other
                        // record.
                        if (_reportSet.PendingItems != null && _reportSet.PendingItems.Contains(id))
                            smallCircle.FillColor = Color.Red;
                        else
                            smallCircle.FillColor = (_reportSet.CachedItems != null &&
                                                     _reportSet.CachedItems.IndexOf(int.Parse(id)) != -1 ||
                                                     _report.CachedItems.IndexOf(int.Parse(id)) != -1)
                                ? new Color(ContextCompat.GetColor(itemHolder.ItemView.Context,
                                    Resource.Color.AccentColor))
                                : Color.Gray;
                        smallCircle.Visibility = ViewStates.Visible;
                        progressBar.Visibility = ViewStates.Invisible;
                    }

                    // Text cells start at child 1, so cell index maps to column index - 1 through
                    // MapColumnIndex. A row without that column key shows an empty cell.
                    for (var index = 1; index < _columnCount; index++)
                    {
                        var column = _columns[MapColumnIndex(index - 1)];
                        var textView = (TextView) itemHolder.Layout.GetChildAt(index);
                        FontHelper.SetFontSize(textView);
                        textView.Text = ParseCellValue(itemValue.ContainsKey(column.Id)
                            ? itemValue[column.Id]
                            : string.Empty, column.DataType);
                    }
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// A data row is a first-column view plus _columnCount - 1 text cells whose weights add up
        /// to the number of text cells. Before a set is loaded, only the loader type occurs, so
        /// _columnCount has already been set when rows are built.
        /// </summary>
        public override RecyclerView.ViewHolder OnCreateViewHolder(ViewGroup parent, int viewType)
        {
            var layoutInflater = LayoutInflater.FromContext(parent.Context);
            if (viewType == 0)
                return new LoaderItemViewHolder(layoutInflater.Inflate(Resource.Layout.LoaderItem, parent, false));

            var layout = (LinearLayout) layoutInflater.Inflate(Resource.Layout.ReportItem, parent, false);
            layout.WeightSum = _columnCount - 1;
            layout.AddView(layoutInflater.Inflate(Resource.Layout.ReportItemFirstColumn, layout, false));
            for (int i = 1, count = _columnCount; i < count; i++)
                layout.AddView(layoutInflater.Inflate(Resource.Layout.ReportItemColumn, layout, false));

            return new DataItemViewHolder(layout, RaiseReportSelectedEvent, RaiseReportCachingEvent);
        }

        /// <summary>
        /// Gives 1 (the loader) before any load, the row count once all rows are loaded, and one
        /// extra for the loader otherwise. Example: 20 of 50 rows gives 21, and 50 of 50 gives 50.
        /// </summary>
        public override int ItemCount
        {
            get
            {
                if (_reportSet == null)
                    return 1;

                if (_reportSet.Values == null) return 0;

                if (_reportSet.Values.Count >= _reportSet.TotalItemCount) return _reportSet.Values.Count;

                return _reportSet.Values.Count + 1;
            }
        }

        /// <summary>
        /// Drops the set and page marks, so the count goes back to the single loader row, and
        /// binding that row reloads from index 0.
        /// </summary>
        public void NotifyFilterSettingsChanged()
        {
            _reportSet = null;
            _requestedPageIndices.Clear();
            NotifyDataSetChanged();
        }

        /// <summary>
        /// Only affects how the row looks on its next bind; no notification is raised here.
        /// </summary>
        public void SetCachingItem(int recordId, bool isCaching)
        {
            _cachingItems[recordId.ToString()] = isCaching;
        }

        /// <summary>
        /// Adds the id to both the set's list and the report's list, creating either list when it
        /// is null. The report's list therefore keeps the mark after the set is dropped by a filter
        /// change.
        /// </summary>
        public void SetCachedItem(int recordId)
        {
            if (_reportSet != null)
            {
                _reportSet.CachedItems = _reportSet.CachedItems ?? new List<int>();

                _reportSet.CachedItems.Add(recordId);
            }

            if (_report != null)
            {
                _report.CachedItems = _report.CachedItems ?? new List<int>();

                _report.CachedItems.Add(recordId);
            }
        }

        /// <summary>
        /// Checks the set's list when it has one; otherwise it falls back to the report's list.
        /// </summary>
        public bool IsCachedItem(int recordId)
        {
            if (_reportSet != null && _reportSet.CachedItems != null)
                return _reportSet.CachedItems.Contains(recordId);

            return _report?.CachedItems != null && _report.CachedItems.Contains(recordId);
        }

        /// <summary>
        /// Returns the adapter's own list object when one exists, so changes the caller makes also
        /// change the adapter's view of what is cached.
        /// </summary>
        public IList<int> GetCachedItems()
        {
            if (_reportSet != null && _reportSet.CachedItems != null) return _reportSet.CachedItems;

            if (_report.CachedItems != null) return _report.CachedItems;

            return new List<int>();
        }

        /// <summary>
        /// The header is built now only when the columns are already known; otherwise BindData
        /// builds it later.
        /// </summary>
        public void SetHeaderView(LinearLayout headerView)
        {
            _headerView = headerView;
            if (_columns != null) BindHeaderData();
        }

        public IList<ReportFilterSetting> FilterSettings { get; set; }

        /// <summary>
        /// Ids of the loaded rows in display order. Any failure, such as no set or a missing or
        /// non-numeric id, gives an empty list.
        /// </summary>
        public IList<int> ItemKeys
        {
            get
            {
                try
                {
                    var ids = _reportSet.Values.Select(item => int.Parse(item[IdColumnId])).ToList();
                    return ids;
                }
                catch
                {
                    return new List<int>();
                }
            }
        }

        private bool HasFilters => FilterSettings != null && FilterSettings.Count != 0;

        /// <summary>
        /// The first set fixes the layout and later sets are appended. All errors are swallowed,
        /// and that includes a duplicate column id hitting SingleOrDefault.
        /// </summary>
        private void BindData(ReportSet reports)
        {
            try
            {
                int previousItemCount;
                if (_reportSet == null)
                {
                    _reportSet = reports;
                    _columnCount = _fragment.Resources.GetInteger(Resource.Integer.report_item_column_count);
                    _columns = _reportSet.Columns.Where(column => column.Visible).ToList();
                    if (_columnCount > 0)
                    {
                        // Example: a resource count of 4 with 6 visible columns gives _columnCount
                        // 5, so data slots 0–3 and minCount 3.
                        _columnCount = Math.Min(_columnCount, _columns.Count) + 1;
                        var minCount = _columnCount - 2;
                        // Filter names that match no column give IndexOf(null) = -1, which falls
                        // among the visible indices and is not mapped.
                        var filterColumnIndices = _report.Filters.Select(f =>
                            _columns.IndexOf(_columns.SingleOrDefault(c => c.Id == f.Name))).ToList();
                        var notVisibleIndices = filterColumnIndices.Where(index => index > minCount).ToList();
                        var visibleIndices = filterColumnIndices.Where(index => index <= minCount).ToList();
                        // Each filter column past the last slot is swapped into a slot counted
                        // back from minCount. Example: filter columns at 5 with minCount 3 map 5→3
                        // and 3→5, so column 5 shows in the last slot.
                        for (int index = notVisibleIndices.Count - 1, offset = 0; index >= 0; index--, offset++)
                            if (!visibleIndices.Contains(notVisibleIndices[index]))
                            {
                                _indicesMap[notVisibleIndices[index]] = minCount - offset;
                                _indicesMap[minCount - offset] = notVisibleIndices[index];
                            }
                    }
                    else
                    {
                        _columnCount = _columns.Count + 1;
                    }
                    previousItemCount = 0;
                }
                else
                {
                    // Later pages are appended to the set already held, so the first set's columns
                    // and total count are kept.
                    previousItemCount = _reportSet.Values.Count;
                    foreach (var item in reports.Values) _reportSet.Values.Add(item);
                }
                BindHeaderData();

                // A count of 0 occurs only when Values is null.
                var positionStart = ItemCount;
                if (positionStart == 0)
                {
                    NotifyItemChanged(0);
                    return;
                }
                // The insert count drops by one once the set is complete, because the old loader
                // position becomes the last row. Example: 40 held, 10 added, total 50 inserts 9 at
                // position 41, and the count goes from 41 to 50. With 20 of 50 held and 20 added,
                // it inserts 20 at 21.
                var insertStart = previousItemCount + 1;
                var insertCount = _reportSet.Values.Count - previousItemCount -
                                  (_reportSet.Values.Count < _reportSet.TotalItemCount ? 0 : 1);
                // A first page of exactly one complete row computes 0 inserts: the row takes the
                // loader's place at position 0 and the count stays 1, so that position is changed.
                if (insertStart == 1 && insertCount == 0 && _reportSet.Values.Count == 1)
                {
                    NotifyItemChanged(0);
                    return;
                }
                NotifyItemRangeInserted(insertStart, insertCount);

            }
            catch
            {
            }
        }

        /// <summary>
        /// Rebuilds the header with one text view per shown data column, titled with the column id
        /// and using the same mapping as the row cells.
        /// </summary>
        private void BindHeaderData()
        {
            _headerView.RemoveAllViewsInLayout();
            _headerView.WeightSum = _columnCount - 1;
            var layoutInflater = LayoutInflater.FromContext(_headerView.Context);
            for (int index = 0, count = _columnCount - 1; index < count; index++)
            {
                var textView =
                    (TextView) layoutInflater.Inflate(Resource.Layout.HeaderColumn, _headerView, false);
                FontHelper.SetFontSize(textView);
                textView.Text = _columns[MapColumnIndex(index)].Id;
                _headerView.AddView(textView);
            }
        }

        /// <summary>
        /// Gives one value per filter setting: "start-end" for date ranges (a missing date leaves
        /// its side empty) and the value for other settings. The list is padded with nulls to at
        /// least two entries, because callers read only First() and Last(). Returns null when there
        /// are no filters.
        /// </summary>
        private IList<string> GetFilterValues()
        {
            if (HasFilters)
            {
                IList<string> values = new List<string>();
                foreach (var setting in FilterSettings)
                {
                    var dateSetting = setting as ReportDateFilterSetting;
                    if (dateSetting != null)
                        values.Add(dateSetting.StartDate?.ToString(DateFormat) + "-" +
                                   dateSetting.EndDate?.ToString(DateFormat));
                    else
                    {
                        var genericSetting = setting as ReportGenericFilterSetting;
                        values.Add(genericSetting?.Value);
                    }
                }
                while (values.Count < 2) values.Add(null);

                return values;
            }

            return null;
            }

        /// <summary>
        /// The remote path runs only when connected and the offline status is not "offline";
        /// otherwise it reads stored data.
        /// </summary>
        private async Task LoadItems(int startIndex)
        {
            if (_task != null && !_task.IsCompleted) return;

            if (!_fragment.IsConnected || OfflineManager.Offline_Status == "offline")
            {
                await LoadItemsOffline(startIndex, false);
                return;
            }

            _cancellationTokenSource?.Cancel();
            _cancellationTokenSource = new CancellationTokenSource();
            var filters = GetFilterValues();
            bool saveReportSet = true;
            // The filtered request is used when the first or last filter value is non-empty. Its
            // result is not stored.
            if (HasFilters && !(string.IsNullOrEmpty(filters?.First()) && string.IsNullOrEmpty(filters?.Last())))
            {
                saveReportSet = false;
            _task = _appService.GetReportSetFilteredAsync(_report.Id, filters.First(), filters.Last(),
                    _cancellationTokenSource.Token);
            }
            else
                _task = _appService.GetReportSetAsync(_report.Id, startIndex, _cancellationTokenSource.Token);
            // A cancelled task or any other error ends quietly. A WebException falls back to
            // stored data if the fragment is still attached.
            ReportSet reports;
            try
                {reports = await _task;
            }
            catch (TaskCanceledException)
            {
                return;
            }
            catch (WebException)
            {
                if (_fragment.IsAdded)
                    await LoadItemsOffline(startIndex, false);
                return;
            }
            catch (Exception)
            {
                return;
            }

            if (!_fragment.IsAdded || reports == null) return;

            try
            {
                // A failure to store the page is ignored, and the stored read below still runs.
                if (saveReportSet)
                    await _appProvider.SaveReportSetXMLAsync(_report.Id, reports.XML, startIndex);
            }
            catch (Exception)
            {
            }

            // The page mark must be cleared, or LoadItemsOffline would return early for this start
            // index.
            _requestedPageIndices.Remove(startIndex);
            await LoadItemsOffline(startIndex, false);
        }

        /// <summary>
        /// The page is marked before the read to block repeats, and the mark is cleared when the
        /// read fails.
        /// </summary>
        private async Task LoadItemsOffline(int startIndex, bool loadRemotely)
        {
            if (_requestedPageIndices.ContainsKey(startIndex) || _task != null && !_task.IsCompleted) return;

            _cancellationTokenSource?.Cancel();
            _cancellationTokenSource = new CancellationTokenSource();
            _requestedPageIndices[startIndex] = true;
            ReportSet reports = null;
            var filters = GetFilterValues();
            // The stored set holds every row paged in so far; the unfiltered read gets it for the
            // report and skin, and the page is its rows from startIndex on.
            _task = (!HasFilters || string.IsNullOrEmpty(filters?.First()) && string.IsNullOrEmpty(filters?.Last()))
                ? _appProvider.GetReportSetXMLAsync(_report.Id, _report.SkinId, _cancellationTokenSource.Token)
                    : _appProvider.GetReportSetFilteredXMLAsync(_report, filters.First(), filters.Last(), _cancellationTokenSource.Token);
            try
            {
                reports = await _task;
                // Example: 40 stored rows with startIndex 20 leave rows 20–39.
                if (startIndex > 0 && reports.Values != null)
                    reports.Values = reports.Values.Skip(startIndex).ToList();
            }
            catch (Exception)
            {
                _requestedPageIndices.Remove(startIndex);
            }

            if (!_fragment.IsAdded) return;
          

            // An empty or failed read goes to the remote path when allowed and connected.
            // Otherwise an empty set is bound that keeps any known columns, so the loader row goes
            // away.
            if (reports == null || reports.TotalItemCount == 0 || reports.Values == null || reports.Values.Count == 0)
            {
                if (loadRemotely && _fragment.IsConnected)
                {
                    await LoadItems(startIndex);
                    return;
                }

                reports = new ReportSet {Columns = reports?.Columns ?? new List<ReportColumnInfo>(), TotalItemCount = 0, Values = new List<Dictionary<string, string>>()};
            }      
            
            // The column name is compared after runs of whitespace in each key collapse to one
            // space. If the wanted value contains "·", the text after the first "·" is used.
            // Matching rows replace the page, and the total becomes the match count, so no loader
            // row follows. A failure, for example a string with no comma, leaves the rows
            // unchanged.
            if (ScanSortVals != "")
            {
                try
                {
                    var list = reports.Values;
                    List<Dictionary<string, string>> matchingRows = new List<Dictionary<string, string>>();
                    var scanSortColumn = ScanSortVals.Split(',')[0];
                    var scanSortValue = ScanSortVals.Split(',')[1];
                    foreach (var row in list)
                    {
                        foreach (var key in row.Keys)
                        {
                            var strippedKey = Regex.Replace(key, @"\s+", " ");
                            if (strippedKey == scanSortColumn)
                            {
                                var value = row[key];
                                var wantedValue = scanSortValue;
                                if (scanSortValue.Contains("·"))
                                    wantedValue = scanSortValue.Split('·')[1];
                                if (value == wantedValue)
                                    matchingRows.Add(row);
                            }
                        }                            
                    }
                    reports.Values = matchingRows;
                    reports.TotalItemCount = matchingRows.Count();
                }
                catch
                { }
            }
            
            // BindData changes the adapter's data and raises notifications, so it is posted to the
            // main looper rather than run on the thread that resumed after the await.
            using (var handler = new Handler(Looper.MainLooper))
            {
                handler.Post(() => { BindData(reports); });
            }
        }

        /// <summary>
        /// Returns the swapped column for a mapped display index, and the index itself otherwise.
        /// </summary>
        private int MapColumnIndex(int index)
        {
            if (!_indicesMap.ContainsKey(index))
                return index;

            return _indicesMap[index];
        }

        /// <summary>
        /// Dates are parsed with the current culture and shown as short dates, with "1/1/1900"
        /// shown as "--". Numbers parsed as float are written with the invariant culture (so "3.50"
        /// becomes "3.5"), and unparsable numbers give an empty string. Any other type is returned
        /// unchanged.
        /// </summary>
        private static string ParseCellValue(string value, ReportColumnDataType dataType)
        {
            switch (dataType)
            {
                case ReportColumnDataType.Date:
                    string text = DateTime.TryParse(value, out var result) ? result.ToShortDateString() : string.Empty;
                    if (text == "1/1/1900")
                    {
                        text = "--";
                    }
                    return text;
                case ReportColumnDataType.Number:
                    return float.TryParse(value, out var result2)
                        ? result2.ToString(CultureInfo.InvariantCulture)
                        : string.Empty;
                default:
                    return value;
            }
        }

        /// <summary>
        /// Called when a row's circle is tapped, and passes the row's adapter position.
        /// </summary>
        private void RaiseReportCachingEvent(int position)
        {
            ReportCaching?.Invoke(this, new ReportSelectedEventArgs(position));
        }

        /// <summary>
        /// Called when a row is tapped, and passes the row's adapter position.
        /// </summary>
        private void RaiseReportSelectedEvent(int position)
        {
            ReportSelected?.Invoke(this, new ReportSelectedEventArgs(position));
        }

        public class ReportSelectedEventArgs : EventArgs
        {
            public ReportSelectedEventArgs(int index)
            {
                Index = index;
            }

            public int Index { get; private set; }
        }

        /// <summary>
        /// A tap on the row calls the select callback and a tap on the status circle calls the
        /// caching callback. AdapterPosition is read at tap time, so it follows the row if it has
        /// moved.
        /// </summary>
        private class DataItemViewHolder : RecyclerView.ViewHolder
        {
            public DataItemViewHolder(View itemView, Action<int> selectCallback, Action<int> cacheCallback) :
                base(itemView)
            {
                Layout = (LinearLayout) itemView;
                Layout.Click += (sender, args) => { selectCallback(AdapterPosition); };
                Layout.GetChildAt(0).FindViewById(Resource.Id.small_circle).Click +=
                    (sender, args) => { cacheCallback(AdapterPosition); };
            }

            public LinearLayout Layout { get; }
        }

        /// <summary>
        /// The loader view needs no binding. Binding it is what makes OnBindViewHolder load the
        /// next page.
        /// </summary>
        private class LoaderItemViewHolder : RecyclerView.ViewHolder
        {
            public LoaderItemViewHolder(View itemView) : base(itemView)
            {
            }
        }
    }
}
