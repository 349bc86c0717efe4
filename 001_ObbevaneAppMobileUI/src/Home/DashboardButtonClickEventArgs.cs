using Obbevan.eApp.Entities;
using Obbevan.eApp.Mobile.UI.Common;

namespace Obbevan.eApp.Mobile.UI.Home
{
    /// <summary>
    /// DashboardButtonClickEventArgs
    /// </summary>
    public class DashboardButtonClickEventArgs : AdapterItemTouchInterceptEventArgs
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="DashboardButtonClickEventArgs" /> class.
        /// </summary>
        /// <param name="position">The item position.</param>
        /// <param name="showDashboard">if set to <c>true</c> the dashboard will be shown.</param>
        public DashboardButtonClickEventArgs(int position, bool showDashboard)
            : base(position)
        {
            // Tells the handler whether the clicked item should show its dashboard.
            ShowDashboard = showDashboard;
        }

        /// <summary>
        /// Gets a value indicating whether the dashboard will be shown.
        /// </summary>
        public bool ShowDashboard { get; }
    }
}
