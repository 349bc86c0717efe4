using Android.Content;

namespace Obbevan.eApp.Mobile.UI.Utils
{
    /// <summary>
    /// Turns a picture's URI into the path of its file.
    /// </summary>
    internal static class ImageHelper
    {
        /// <summary>
        /// A content URI is looked up in the media store; any other URI names its file directly.
        /// </summary>
        internal static string GetActualPathFromFile(Android.Net.Uri uri, Context context)
        {
            return uri.ToString().StartsWith("content://") ? ImageUtil.GetPath(uri) : uri.Path;
        }
    }
}
