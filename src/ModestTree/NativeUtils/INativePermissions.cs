/*
 * Permission contract that platforms implement: synchronous checks report current grants, request
 * tasks resolve to whether access was granted, and OpenSettings opens system settings.
 */
using System.Threading.Tasks;

namespace ModestTree.NativeUtils
{
    public partial interface INativePermissions
    {
        bool IsMicrophoneAuthorized();
        bool IsCameraAuthorized();
        bool IsReadAuthorized();
        bool IsWriteAuthorized();
        bool IsGalleryAuthorized();

        Task<bool> RequestMicrophone();
        Task<bool> RequestCamera();
        Task<bool> RequestRead();
        Task<bool> RequestWrite();
        Task<bool> RequestGallery();
        Task OpenSettings();
    }
}
