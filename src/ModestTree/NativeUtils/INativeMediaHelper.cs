/*
 * Saves image bytes into a named gallery album, reporting success.
 */
using System.Threading.Tasks;

namespace ModestTree.NativeUtils
{
    public interface INativeMediaHelper
    {
        Task<bool> SaveImageToGallery(byte[] mediaBytes, string album, string filename);
    }
}
