/*
 * Implements IImageLoader by handing each path to ImageUtil's downscaling, re-encoding byte
 * loader.
 */
using System.Threading.Tasks;
using Obbevan.eApp.Sync;

namespace Obbevan.eApp.Mobile.UI.Utils
{
    class ImageLoader : IImageLoader
    {
        public Task<byte[]> GetImageBytesAsync(string path)
        {
            return ImageUtil.GetImageBytesOptimizedAsync(path);
        }
    }
}
