using System;
using System.Collections.Generic;
using System.Linq;
using Android.Graphics;
using Android.Support.V4.Content;
using Android.Support.V7.Widget;
using Android.Views;
using Android.Widget;

namespace Obbevan.eApp.Mobile.UI.Skins
{
    /// <summary>
    /// Lists items of which the user chooses one, or several when AllowsMultiselect is set; a
    /// chosen row shows a check mark. A tap chooses the row (or, with multiselect, adds it to or
    /// takes it from the chosen ones) and then raises ItemClick.
    /// </summary>
    public class SelectableListAdapter<T> : RecyclerView.Adapter
    {
        public SelectableListAdapter(IList<T> items)
        {
            Items = items ?? new List<T>();
        }

        public event EventHandler<ItemClickEventArgs> ItemClick;

        public IList<T> Items { get; private set; }

        public bool AllowsMultiselect { get; set; }

        /// <summary>
        /// The position of the chosen item in Items; -1 when none is chosen, or when the chosen
        /// item is not among Items.
        /// </summary>
        public int SelectedIndex { get; private set; } = -1;

        /// <summary>
        /// Choosing by value: the row holding the item is checked. Null chooses nothing. With
        /// multiselect this replaces all chosen items with the one given.
        /// </summary>
        public T SelectedItem
        {
            set
            {
                InternalSelectedIndices.Clear();
                InternalSelectedItems.Clear();
                InternalSelectedItem = value;
                SelectedIndex = value == null ? -1 : Items.IndexOf(value);
                if (value != null)
                {
                    InternalSelectedItems.Add(value);
                    if (SelectedIndex != -1)
                    {
                        InternalSelectedIndices.Add(SelectedIndex);
                    }
                }

                NotifyDataSetChanged();
            }
        }

        public override int ItemCount => Items.Count;

        /// <summary>
        /// The item chosen in single selection; it stays chosen while a filtered list leaves it
        /// out, so it is checked again once it shows.
        /// </summary>
        protected T InternalSelectedItem { get; private set; }

        /// <summary>
        /// The positions in Items of the chosen items, with multiselect.
        /// </summary>
        protected IList<int> InternalSelectedIndices { get; } = new List<int>();

        /// <summary>
        /// The chosen items, with multiselect; like InternalSelectedItem they outlive a list that
        /// leaves them out.
        /// </summary>
        protected IList<T> InternalSelectedItems { get; } = new List<T>();

        /// <summary>
        /// Shows other items (a search's matches, for instance). The chosen items stay chosen, and
        /// their positions are found again in the new list.
        /// </summary>
        public void SetItems(IList<T> items)
        {
            Items = items ?? new List<T>();
            SelectedIndex = InternalSelectedItem == null ? -1 : Items.IndexOf(InternalSelectedItem);

            InternalSelectedIndices.Clear();
            foreach (var index in InternalSelectedItems.Select(i => Items.IndexOf(i)).Where(i => i != -1))
            {
                InternalSelectedIndices.Add(index);
            }

            NotifyDataSetChanged();
        }

        public override void OnBindViewHolder(RecyclerView.ViewHolder holder, int position)
        {
            var viewHolder = (ViewHolder)holder;
            viewHolder.ItemText.Text = GetItemText(position);
            viewHolder.CheckmarkImage.Visibility = IsSelected(position) ? ViewStates.Visible : ViewStates.Invisible;
        }

        public override RecyclerView.ViewHolder OnCreateViewHolder(ViewGroup parent, int viewType)
        {
            var itemView = LayoutInflater.FromContext(parent.Context).Inflate(Resource.Layout.list_check_item, parent, false);
            return new ViewHolder(itemView, OnItemClick);
        }

        protected virtual string GetItemText(int position)
        {
            return Items[position]?.ToString();
        }

        protected virtual bool IsSelected(int position)
        {
            if (!AllowsMultiselect)
            {
                return SelectedIndex == position;
            }

            return InternalSelectedIndices.Contains(position);
        }

        /// <summary>
        /// Called when a tap takes a chosen item back out of a multiselection; subclasses can
        /// match the item otherwise than by equality.
        /// </summary>
        protected virtual void RemoveFromSelectedItems(T item)
        {
            InternalSelectedItems.Remove(item);
        }

        private void OnItemClick(int position)
        {
            // A tap that lands while the list is being rebuilt has no row to report.
            if (position < 0 || position >= Items.Count)
            {
                return;
            }

            var item = Items[position];
            if (!AllowsMultiselect)
            {
                SelectedIndex = position;
                InternalSelectedItem = item;
            }
            else if (IsSelected(position))
            {
                InternalSelectedIndices.Remove(position);
                RemoveFromSelectedItems(item);
            }
            else
            {
                InternalSelectedIndices.Add(position);
                InternalSelectedItems.Add(item);
            }

            NotifyDataSetChanged();
            ItemClick?.Invoke(this, new ItemClickEventArgs(position, item));
        }

        public class ItemClickEventArgs : EventArgs
        {
            public ItemClickEventArgs(int position, T item)
            {
                Position = position;
                Item = item;
            }

            public int Position { get; }

            public T Item { get; }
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
