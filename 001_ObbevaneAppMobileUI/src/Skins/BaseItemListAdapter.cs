/*
 * Adapts a list of legacy entities for a selectable list, showing each item's Name and deciding
 * selection by position or by matching Id, so selected items that are separate instances from the
 * listed ones still count as selected.
 */
using System.Collections.Generic;
using System.Linq;
using Obbevan.eApp.Entities;

namespace Obbevan.eApp.Mobile.UI.Skins
{
    public class BaseItemListAdapter<T>: SelectableListAdapter<T> where T: ParsableLegacyEntity
    {
        public BaseItemListAdapter(IList<T> items)
            : base(items)
        {
        }

        protected override string GetItemText(int position)
        {
            return Items[position].Name;
        }

        protected override bool IsSelected(int position)
        {
            if (!this.AllowsMultiselect)
                return (SelectedIndex == position)
                    || ((InternalSelectedItem != null) && (Items[position].Id == InternalSelectedItem.Id));
            return this.InternalSelectedIndices.IndexOf(position) != -1
                || InternalSelectedItems.SingleOrDefault(i => i.Id == Items[position].Id) != null;
        }

        /// <summary>
        /// Matches by Id rather than by reference, and SingleOrDefault throws if two selected items
        /// share that Id.
        /// </summary>
        protected override void RemoveFromSelectedItems(T item)
        {
            var existing = InternalSelectedItems.SingleOrDefault(i => i.Id == item.Id);
            if (existing != null)
                InternalSelectedItems.Remove(existing);
        }
    }
}
