/*
 * Declares check and request pairs for camera, photo and location permissions, each answering
 * asynchronously with whether the permission is held.
 */
using System.Threading.Tasks;

namespace ModestTree.NativeUtils
{
    public partial interface INativePermissions
    {
        Task<bool> HasCameraPermissions();
        Task<bool> RequestCameraPermissions();

        Task<bool> HasPhotoPermissions();
        Task<bool> RequestPhotoPermissions();

        Task<bool> HasLocationPermissions();
        Task<bool> RequestLocationPermissions();
    }
}
