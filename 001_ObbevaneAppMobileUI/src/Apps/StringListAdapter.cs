using System;
using System.Collections.Generic;
using Obbevan.eApp.Mobile.UI.Skins;

namespace Obbevan.eApp.Mobile.UI.Apps
{
    /// <summary>
    /// A list of texts of which one can be chosen; the chosen one shows a check mark. A tap chooses
    /// the row and reports it through SelectionChanged.
    /// </summary>
    public class StringListAdapter : SelectableListAdapter<string>
    {
        public StringListAdapter(List<string> items) : base(items)
        {
            ItemClick += (sender, e) => SelectionChanged?.Invoke(this, new SelectionChangedEventArgs(e.Item));
        }

        public event EventHandler<SelectionChangedEventArgs> SelectionChanged;

        public class SelectionChangedEventArgs : EventArgs
        {
            public SelectionChangedEventArgs(string item)
            {
                Item = item;
            }

            public string Item { get; }
        }
    }
}
