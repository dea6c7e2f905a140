/*
 * Grants every camera, photo and location permission at once. Each check and request completes
 * immediately with true and prompts nothing, so code gated on these permissions always proceeds.
 */
using System.Threading.Tasks;

namespace ModestTree.NativeUtils
{
    public partial class MockPermissions : INativePermissions
    {
        public Task<bool> HasCameraPermissions()
        {
            return Task.FromResult(true);
        }

        /// <summary>
        /// The request changes nothing, so a following HasCameraPermissions call still returns
        /// true.
        /// </summary>
        public Task<bool> RequestCameraPermissions()
        {
            // Mock
            return Task.FromResult(true);
        }

        public Task<bool> HasPhotoPermissions()
        {
            return Task.FromResult(true);
        }

        public Task<bool> RequestPhotoPermissions()
        {
            // Mock
            return Task.FromResult(true);
        }

        public Task<bool> HasLocationPermissions()
        {
            return Task.FromResult(true);
        }

        public Task<bool> RequestLocationPermissions()
        {
            // Mock
            return Task.FromResult(true);
        }
    }
}
