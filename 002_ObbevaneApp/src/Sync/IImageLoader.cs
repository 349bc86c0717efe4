/*
 * Async contract that turns a path string into an image's raw bytes.
 */
using System.Net.Http;
using System.Threading.Tasks;

namespace Obbevan.eApp.Sync
{
    public interface IImageLoader
    {
        Task<byte[]> GetImageBytesAsync(string path);
    }
}
