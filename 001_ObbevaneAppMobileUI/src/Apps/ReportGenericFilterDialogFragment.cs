/*
 * Shows a report column's possible values in a single-choice list dialog and passes the chosen one
 * to DoneCallback. OnCreateDialog builds the dialog and its RecyclerView, then OnActivityCreated
 * attaches the adapter and fills it from LoadValues. Tapping a value reports it and dismisses the
 * dialog, and Clear reports null. The instance is retained when the activity is recreated, so the
 * adapter and its handler survive while the view is rebuilt and the values are loaded again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Android.App;
using Android.OS;
using Android.Support.V7.Widget;
using Obbevan.eApp.Entities;
using Obbevan.eApp.Mobile.UI.Common;
using Obbevan.eApp.Services;
using AlertDialog = Android.Support.V7.App.AlertDialog;

namespace Obbevan.eApp.Mobile.UI.Apps
{
    /// <summary>
    /// Offers the values of a report column to filter the report by. The values come from the
    /// server, or from the stored report set when the device is offline or in offline mode.
    /// </summary>
    public class ReportGenericFilterDialogFragment : BaseDialogFragment
    {
        private RecyclerView _recycler;
        private StringListAdapter _recyclerAdapter;
        /// <summary>
        /// Belongs to the latest load: each LoadValues call replaces it, and OnDestroy cancels it.
        /// </summary>
        private CancellationTokenSource _cancellationTokenSource;

        /// <summary>
        /// Called with the chosen value, or with null when the filter is cleared.
        /// </summary>
        public Action<ReportFilter, string> DoneCallback;

        public ReportFilter Filter { get; set; }

        public int ReportId { get; set; }

        public IAppService AppService { get; set; }

        public IAppProvider AppProvider { get; set; }

        public override async void OnActivityCreated(Bundle savedInstanceState)
        {
            base.OnActivityCreated(savedInstanceState);

            // The adapter is made only once per retained instance, so a recreated activity does
            // not subscribe a second SelectionChanged handler.
            if (_recyclerAdapter == null)
            {
                _recyclerAdapter = new StringListAdapter(new List<string>());
                _recyclerAdapter.SelectionChanged += (sender, e) =>
                {
                    DoneCallback(Filter, e.Item);
                    Dismiss();
                };
            }

            // OnCreateDialog makes a new _recycler each time it runs, so the kept adapter has to
            // be attached again here.
            _recycler.SetAdapter(_recyclerAdapter);
            _recyclerAdapter.SetItems(await LoadValues());
        }

        public override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            // Keeps this instance and its adapter when the activity is recreated.
            RetainInstance = true;
        }

        public override Dialog OnCreateDialog(Bundle savedInstanceState)
        {
            var dialogView = Activity.LayoutInflater.Inflate(Resource.Layout.dialog_recycler_view, null);

            _recycler = dialogView.FindViewById<RecyclerView>(Resource.Id.recyclerView);
            _recycler.SetLayoutManager(new ListLinearLayoutManager(Activity));

            return new AlertDialog.Builder(Activity)
                .SetTitle(string.Format(GetString(Resource.String.filter_x), Filter.Name))
                .SetNeutralButton(Resource.String.clear, (sender, e) =>
                {
                    // The neutral button also closes the dialog. The adapter's selection is
                    // cleared so that no value stays checked.
                    DoneCallback(Filter, null);
                    _recyclerAdapter.SelectedItem = null;
                })
                .SetView(dialogView)
                .Create();
        }

        public override void OnDestroy()
        {
            base.OnDestroy();
            _cancellationTokenSource?.Cancel();
        }

        private async Task<List<string>> LoadValues()
        {
            // Cancels any load still in progress before a new one starts with its own token.
            _cancellationTokenSource?.Cancel();
            _cancellationTokenSource = new CancellationTokenSource();

            try
            {
                // The server is asked only when the device is connected and the offline status
                // check passes. Otherwise the values come from the copy stored on the device. Both
                // sources take the column name and the report id.
                var values = IsConnected && OfflineManager.Offline_Status == ""
                    ? await AppService.GetFilterValuesAsync(Filter.Name, ReportId, _cancellationTokenSource.Token)
                    : await AppProvider.GetFilterValuesAsync(Filter.Name, ReportId, _cancellationTokenSource.Token);
                return values.ToList();
            }
            catch (TaskCanceledException)
            {
            }
            catch (System.Net.WebException e)
            {
                // Each failure shows its message and then falls through to an empty list. A
                // cancelled load shows nothing.
                ShowNetworkError(e);
            }
            catch (Exception e)
            {
                ShowError(e);
            }

            return new List<string>();
        }
    }
}
