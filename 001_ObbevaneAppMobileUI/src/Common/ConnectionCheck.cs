using Android.Content;
using Android.Net;

namespace Obbevan.eApp.Mobile.UI.Common
{
    /// <summary>
    /// Tells whether the device has a connected network.
    /// </summary>
    public static class ConnectionCheck
    {
        /// <summary>
        /// The active network when it is connected; null when the device is offline.
        /// </summary>
        public static NetworkInfo CheckNetwork(Context context)
        {
            var connectivityManager = (ConnectivityManager)context.GetSystemService(Context.ConnectivityService);
            var networkInfo = connectivityManager.ActiveNetworkInfo;

            return networkInfo != null && networkInfo.IsConnected ? networkInfo : null;
        }
    }
}
