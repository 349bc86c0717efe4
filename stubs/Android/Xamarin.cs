// Stand-in for Android, written for this app: Xamarin Insights, which keeps what it is told and
// sends nothing; the one Xamarin.Essentials member that the app calls; and the ZXing.Mobile camera
// scanner, which returns the code that the device's user shows it.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Android.Content.PM;
using Android.StandIn;

namespace Xamarin
{
    public static class Insights
    {
        public static List<Exception> Reports { get; } = new List<Exception>();

        public static string UserId { get; private set; }

        public static IDictionary<string, string> UserTraits { get; private set; }

        public static void Report(Exception exception)
        {
            lock (Reports)
            {
                Reports.Add(exception);
            }
        }

        public static void Identify(string uid, IDictionary<string, string> table)
        {
            UserId = uid;
            UserTraits = table;
        }
    }
}

namespace Xamarin.Essentials
{
    public static class Platform
    {
        /// <summary>
        /// The phone grants what it is asked for at once, so no request is ever left waiting here.
        /// </summary>
        public static void OnRequestPermissionsResult(int requestCode, string[] permissions, Permission[] grantResults)
        {
        }
    }
}

namespace ZXing.Mobile
{
    public class MobileBarcodeScanner
    {
        public string BottomText { get; set; }

        /// <summary>
        /// Opens the camera until the device's user shows it a code; null when the user cancels.
        /// </summary>
        public async Task<ZXing.Result> Scan()
        {
            var scan = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            Os.PendingScan = scan;
            var text = await scan.Task;
            return text == null ? null : new ZXing.Result(text, null, null, ZXing.BarcodeFormat.QR_CODE);
        }
    }
}

// A namespace that the app imports without using anything in it.
namespace Plugin.CurrentActivity
{
    internal static class NamespaceMarker
    {
    }
}
