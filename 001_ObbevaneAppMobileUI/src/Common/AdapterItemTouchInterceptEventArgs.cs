using System;

namespace Obbevan.eApp.Mobile.UI.Common
{
    /// <summary>
    /// Event data carrying the adapter position of a view whose touch was intercepted.
    /// </summary>
    public class AdapterItemTouchInterceptEventArgs : EventArgs
    {
        /// <summary>
        ///  Constructor for AdapterItemTouchInterceptEventArgs.
        /// </summary>
        /// <param name="position">Adapter position of the view.</param>
        public AdapterItemTouchInterceptEventArgs(int position)
        {
            Position = position;
        }

        /// <summary>
        /// Adapter position of the view.
        /// </summary>
        public int Position { get; }
    }

}
