using Android.Content;
using Android.Support.V7.Widget;

namespace Obbevan.eApp.Mobile.UI.Apps
{
    /// <summary>
    /// Lays a dialog's list out as one vertical column.
    /// </summary>
    public class ListLinearLayoutManager : LinearLayoutManager
    {
        public ListLinearLayoutManager(Context context) : base(context)
        {
        }
    }
}
