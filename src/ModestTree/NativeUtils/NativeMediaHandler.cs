/*
 * Forwards save requests unchanged to whichever INativeMediaHelper the container injects, so
 * callers depend on this class rather than on a platform helper.
 */
using System.Threading.Tasks;
using Zenject;

namespace ModestTree.NativeUtils
{
    public class NativeMediaHandler
    {
        private readonly INativeMediaHelper _mediaHelper;

        public NativeMediaHandler(INativeMediaHelper mediaHelper)
        {
            _mediaHelper = mediaHelper;
        }

        public Task<bool> SaveImageToGallery(byte[] mediaBytes, string album, string filename)
        {
            return _mediaHelper.SaveImageToGallery(mediaBytes, album, filename);
        }
    }
}
