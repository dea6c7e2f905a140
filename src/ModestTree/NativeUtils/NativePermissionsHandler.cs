/*
 * Passes each permission check and request straight to the injected INativePermissions and adds no
 * caching or logic, so its answers are exactly those of the bound implementation.
 */
using System.Threading.Tasks;
using UnityEngine;
using Zenject;

namespace ModestTree.NativeUtils
{
    public partial class NativePermissionsHandler
    {
        /// <summary>
        /// Set once in the constructor and read by every method below; a null here would surface as
        /// a NullReferenceException on the first call.
        /// </summary>
        private readonly INativePermissions _nativePermissions;

        public NativePermissionsHandler(INativePermissions nativePermissions)
        {
            _nativePermissions = nativePermissions;
        }

        public bool IsMicrophoneAuthorized()
        {
            return _nativePermissions.IsMicrophoneAuthorized();
        }

        public bool IsCameraAuthorized()
        {
            return _nativePermissions.IsCameraAuthorized();
        }

        public bool IsReadAuthorized()
        {
            return _nativePermissions.IsReadAuthorized();
        }

        public bool IsWriteAuthorized()
        {
            return _nativePermissions.IsWriteAuthorized();
        }

        public bool IsGalleryAuthorized()
        {
            return _nativePermissions.IsGalleryAuthorized();
        }

        public Task<bool> RequestMicrophone()
        {
            return _nativePermissions.RequestMicrophone();
        }

        public Task<bool> RequestCamera()
        {
            return _nativePermissions.RequestCamera();
        }

        public Task<bool> RequestRead()
        {
            return _nativePermissions.RequestRead();
        }

        public Task<bool> RequestWrite()
        {
            return _nativePermissions.RequestWrite();
        }

        /// <summary>
        /// The returned task is the implementation's own; for example, the iOS version completes
        /// after one frame and the mock completes at once.
        /// </summary>
        public Task OpenSettings()
        {
            return _nativePermissions.OpenSettings();
        }

        public Task<bool> RequestGallery()
        {
            return _nativePermissions.RequestGallery();
        }
    }
}
