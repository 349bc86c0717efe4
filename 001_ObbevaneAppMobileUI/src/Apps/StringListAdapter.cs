using System;
using System.Collections.Generic;
using Android.Graphics;
using Android.Support.V4.Content;
using Android.Support.V7.Widget;
using Android.Views;
using Android.Widget;

namespace Obbevan.eApp.Mobile.UI.Apps
{
    /// <summary>
    /// A list of texts of which one can be chosen; the chosen one shows a check mark. A tap chooses
    /// the row and reports it through SelectionChanged.
    /// </summary>
    public class StringListAdapter : RecyclerView.Adapter
    {
        private List<string> _items;
        private string _selectedItem;

        public StringListAdapter(List<string> items)
        {
            _items = items;
        }

        public event EventHandler<SelectionChangedEventArgs> SelectionChanged;

        /// <summary>
        /// The checked row's text; null checks none.
        /// </summary>
        public string SelectedItem
        {
            set
            {
                _selectedItem = value;
                NotifyDataSetChanged();
            }
        }

        public override int ItemCount => _items.Count;

        public void SetItems(List<string> items)
        {
            _items = items;
            NotifyDataSetChanged();
        }

        public override void OnBindViewHolder(RecyclerView.ViewHolder holder, int position)
        {
            var viewHolder = (ViewHolder)holder;
            viewHolder.ItemText.Text = _items[position];
            viewHolder.CheckmarkImage.Visibility = _items[position] == _selectedItem ? ViewStates.Visible : ViewStates.Invisible;
        }

        public override RecyclerView.ViewHolder OnCreateViewHolder(ViewGroup parent, int viewType)
        {
            var itemView = LayoutInflater.FromContext(parent.Context).Inflate(Resource.Layout.list_check_item, parent, false);
            return new ViewHolder(itemView, OnItemClick);
        }

        private void OnItemClick(int position)
        {
            SelectedItem = _items[position];
            SelectionChanged?.Invoke(this, new SelectionChangedEventArgs(_items[position]));
        }

        public class SelectionChangedEventArgs : EventArgs
        {
            public SelectionChangedEventArgs(string item)
            {
                Item = item;
            }

            public string Item { get; }
        }

        private class ViewHolder : RecyclerView.ViewHolder
        {
            public ViewHolder(View itemView, Action<int> clickCallback) : base(itemView)
            {
                CheckmarkImage = itemView.FindViewById<ImageView>(Resource.Id.imageView_check);
                CheckmarkImage.SetColorFilter(new Color(ContextCompat.GetColor(CheckmarkImage.Context, Resource.Color.primary)));

                ItemText = itemView.FindViewById<TextView>(Resource.Id.textView_displayText);

                // AdapterPosition is read at the tap, so the row reports the item it shows now.
                itemView.Click += (sender, e) => clickCallback(AdapterPosition);
            }

            public ImageView CheckmarkImage { get; }

            public TextView ItemText { get; }
        }
    }
}
