using System;
using System.Collections.Generic;
using System.Linq;
using Android.App;
using Android.OS;
using Android.Support.V7.Widget;
using Android.Views;
using Android.Widget;
using Obbevan.eApp.Mobile.UI.Apps;
using Obbevan.eApp.Mobile.UI.Common;
using AlertDialog = Android.Support.V7.App.AlertDialog;

namespace Obbevan.eApp.Mobile.UI.Skins.Surveys
{
    /// <summary>
    /// A list of texts to choose one from, with an optional search box that narrows the list as
    /// the user types. A tap on a row chooses it, hands it to DoneCallback and closes the dialog;
    /// the optional Clear button hands back a null item instead. One instance is kept by its
    /// screen and shown again each time, so the choices and the chosen item live in fields and
    /// the views are made anew on every show.
    /// </summary>
    public class SelectableListDialogFragment : BaseDialogFragment
    {
        private List<string> _copyOfItems = new List<string>();
        private List<string> _listValues = new List<string>();
        private string _selectedItem;

        private EditText _searchText;
        private RecyclerView _recycler;
        private SelectableListAdapter<string> _adapter;

        /// <summary>
        /// Shows the search box above the list.
        /// </summary>
        public bool SearchBar { get; set; }

        /// <summary>
        /// Gets the chosen item and its position among all the choices (not among a search's
        /// matches); the Clear button gives null and -1.
        /// </summary>
        public Action<string, int> DoneCallback { get; set; }

        public bool ShowClearButton { get; set; }

        /// <summary>
        /// The choices listed. Setting them also makes them the copy that the search filters, so
        /// a new list is searched as a whole. While a search runs this holds its matches; they go
        /// back to the whole copy when the dialog closes.
        /// </summary>
        public List<string> FragmentListValues
        {
            get
            {
                return _listValues;
            }
            set
            {
                _listValues = value ?? new List<string>();
                _copyOfItems = _listValues.ToList();
                _adapter?.SetItems(_listValues);
            }
        }

        /// <summary>
        /// The whole list that the search box filters and that FragmentListValues returns to once
        /// the search is cleared or the dialog closes.
        /// </summary>
        public List<string> CopyOfItems
        {
            set
            {
                _copyOfItems = value ?? new List<string>();
            }
        }

        /// <summary>
        /// The row shown as chosen; null shows none. Setting it calls no callback.
        /// </summary>
        public string SelectedItem
        {
            set
            {
                _selectedItem = value;
                if (_adapter != null)
                {
                    _adapter.SelectedItem = value;
                }
            }
        }

        /// <summary>
        /// Makes item the chosen one, as SelectedItem does, and adds it to the choices when they
        /// lack it, so a value that a saved record holds shows as chosen even when the configured
        /// choices no longer offer it.
        /// </summary>
        public void SetItem(string item)
        {
            if (item != null && !_copyOfItems.Contains(item))
            {
                _copyOfItems.Add(item);
                if (!ReferenceEquals(_copyOfItems, _listValues) && !_listValues.Contains(item))
                {
                    _listValues.Add(item);
                }

                _adapter?.SetItems(_listValues);
            }

            SelectedItem = item;
        }

        public override Dialog OnCreateDialog(Bundle savedInstanceState)
        {
            var dialogView = Activity.LayoutInflater.Inflate(Resource.Layout.dialog_selectable_list, null);

            // Each show starts with the whole list: a search from an earlier show is not kept.
            _listValues = _copyOfItems.ToList();

            _searchText = dialogView.FindViewById<EditText>(Resource.Id.searchText);
            _searchText.Visibility = SearchBar ? ViewStates.Visible : ViewStates.Gone;
            _searchText.TextChanged += (sender, e) => Search(_searchText.Text);

            _adapter = new SelectableListAdapter<string>(_listValues);
            _adapter.SelectedItem = _selectedItem;
            _adapter.ItemClick += (sender, e) => Choose(e.Item);

            _recycler = dialogView.FindViewById<RecyclerView>(Resource.Id.selectableListRecycler);
            _recycler.SetLayoutManager(new ListLinearLayoutManager(Activity));
            _recycler.SetAdapter(_adapter);

            var builder = new AlertDialog.Builder(Activity)
                .SetView(dialogView)
                .SetNegativeButton(Android.Resource.String.Cancel, (sender, e) => { });

            if (ShowClearButton)
            {
                builder.SetNeutralButton(Resource.String.clear, (sender, e) =>
                {
                    SelectedItem = null;
                    DoneCallback?.Invoke(null, -1);
                });
            }

            return builder.Create();
        }

        public override void OnDestroyView()
        {
            base.OnDestroyView();

            // The search ends with the dialog, so the screen that keeps this instance reads the
            // whole list again.
            _listValues = _copyOfItems.ToList();
            _adapter = null;
            _recycler = null;
            _searchText = null;
        }

        /// <summary>
        /// Lists the choices that contain the text, ignoring case; blank text lists them all.
        /// </summary>
        private void Search(string text)
        {
            _listValues = string.IsNullOrWhiteSpace(text)
                ? _copyOfItems.ToList()
                : _copyOfItems.Where(i => i != null && i.IndexOf(text.Trim(), StringComparison.OrdinalIgnoreCase) >= 0).ToList();
            _adapter?.SetItems(_listValues);
        }

        private void Choose(string item)
        {
            _selectedItem = item;
            var index = _copyOfItems.IndexOf(item);
            Dismiss();
            DoneCallback?.Invoke(item, index);
        }
    }
}
