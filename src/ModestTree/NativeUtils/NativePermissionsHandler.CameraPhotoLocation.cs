using System.Threading.Tasks;

namespace ModestTree.NativeUtils
{
    public partial class NativePermissionsHandler
    {
#if UNITY_ANDROID && !UNITY_EDITOR
        private readonly AndroidPermissionsHandler _androidPermissions = new AndroidPermissionsHandler();
#else
        private readonly MockPermissions _mockPermissions = new MockPermissions();
#endif

        public async Task<bool> HasCameraPermissions()
        {
#if UNITY_ANDROID && !UNITY_EDITOR
            return await _androidPermissions.HasCameraPermissions();
#else
            return await _mockPermissions.HasCameraPermissions();
#endif
        }

        public async Task<bool> RequestCameraPermissions()
        {
#if UNITY_ANDROID && !UNITY_EDITOR
            bool didRequire = !(await _androidPermissions.HasCameraPermissions());
            
            if (didRequire)
            {
                await _androidPermissions.RequestCameraPermissions();
            }

            return await HasCameraPermissions();
#else
            return await _mockPermissions.HasCameraPermissions();
#endif
        }

        public async Task<bool> HasPhotoPermissions()
        {
#if UNITY_ANDROID && !UNITY_EDITOR
            return await _androidPermissions.HasStoragePermissions();
#else
            return await _mockPermissions.HasPhotoPermissions();
#endif
        }

        public async Task<bool> RequestPhotoPermissions()
        {
#if UNITY_ANDROID && !UNITY_EDITOR
            bool didRequire = !(await _androidPermissions.HasStoragePermissions());

            if (didRequire)
            {
                await _androidPermissions.RequestStoragePermissions();
            }

            return await HasPhotoPermissions();
#else
            return await _mockPermissions.RequestPhotoPermissions();
#endif
        }

        public async Task<bool> HasLocationPermissions()
        {
#if UNITY_ANDROID && !UNITY_EDITOR
            return await _androidPermissions.HasLocationPermissions();
#else
            return true;
            // IOS automatically handles the permission request
#endif
        }

        public async Task<bool> RequestLocationPermissions()
        {
#if UNITY_ANDROID && !UNITY_EDITOR
            bool didRequire = !(await _androidPermissions.HasLocationPermissions());

            if (didRequire)
            {
                await _androidPermissions.RequestLocationPermissions();
            }

            return await HasLocationPermissions();
#else
            return true;
            // IOS automatically handles the permission request
#endif
        }
    }
}
