/*
 * Checks and requests Android runtime permissions through Unity's Permission API for the
 * INativePermissions contract. A request for a permission that is already granted returns true at
 * once. Otherwise the four typed request methods first wait for any earlier request stored in
 * _pendingRequest, then show the system prompt. They then wait frame by frame until the focus
 * handlers clear _focusLock, and finally recheck the grant. Initialize must run before any
 * request, because only its focus subscriptions clear _focusLock and end those waits. Gallery
 * access is always reported as granted.
 */
using System;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Android;
using Zenject;

namespace ModestTree.NativeUtils.Android
{
    public class AndroidPermissions : INativePermissions, IInitializable
    {
        readonly UnityEventManager _unityEventManager;
        /// <summary>
        /// Lets a second caller for the same permission share the first caller's result instead of
        /// prompting again. Each of these sources is set to null once its result is set.
        /// </summary>
        TaskCompletionSource<bool> _pendingMicrophoneRequest;
        TaskCompletionSource<bool> _pendingCameraRequest;
        TaskCompletionSource<bool> _pendingReadRequest;
        TaskCompletionSource<bool> _pendingWriteRequest;
        /// <summary>
        /// Holds the latest typed request of any kind. Each typed request method awaits it before
        /// showing its own prompt, so their prompts do not overlap.
        /// </summary>
        TaskCompletionSource<bool> _pendingRequest;
        /// <summary>
        /// True while waiting for the user to leave the app and come back. The focus handlers
        /// toggle it, and every wait loop polls it once per frame until it is false.
        /// </summary>
        bool _focusLock;

        public AndroidPermissions(
            UnityEventManager unityEventManager)
        {
            _unityEventManager = unityEventManager;
        }

        /// <summary>
        /// Without these subscriptions nothing sets _focusLock back to false, so request and
        /// settings waits would never finish.
        /// </summary>
        public void Initialize()
        {
            _unityEventManager.ApplicationGainedFocus += OnApplicationGainedFocus;
            _unityEventManager.ApplicationLostFocus += OnApplicationLostFocus;
        }

        public bool IsMicrophoneAuthorized()
        {
            return Permission.HasUserAuthorizedPermission(
                "android.permission.RECORD_AUDIO");
        }

        public bool IsCameraAuthorized()
        {
            return Permission.HasUserAuthorizedPermission(
                "android.permission.CAMERA");
        }

        public bool IsReadAuthorized()
        {
            return Permission.HasUserAuthorizedPermission(
                "android.permission.READ_EXTERNAL_STORAGE");
        }

        public bool IsWriteAuthorized()
        {
            return Permission.HasUserAuthorizedPermission(
                "android.permission.WRITE_EXTERNAL_STORAGE");
        }

        bool IsPermissionAuthorized(string permission)
        {
            return Permission.HasUserAuthorizedPermission(permission);
        }

        /// <summary>
        /// No runtime permission is checked for the gallery, so it always counts as granted.
        /// </summary>
        public bool IsGalleryAuthorized()
        {
            return true;
        }

        /// <summary>
        /// Generic path used for location. Unlike the typed methods it neither awaits nor sets
        /// _pendingRequest, so it can run at the same time as them.
        /// </summary>
        async Task<bool> RequestPermission(string permission)
        {
            if (IsPermissionAuthorized(permission))
            {
                return true;
            }
            // Set before the prompt so the loop keeps waiting until focus returns after the dialog
            // closes.
            _focusLock = true;
            Permission.RequestUserPermission(permission);
            while (_focusLock)
            {
                await Awaiters.NextFrame;
            }
            // Reads the grant again after focus returns, so a denied or dismissed dialog gives
            // false.
            return IsPermissionAuthorized(permission);
        }

        public async Task<bool> RequestMicrophone()
        {
            if (IsMicrophoneAuthorized())
            {
                return true;
            }
            // Uses a loop rather than one await, because while this caller waits another caller
            // may store a newer _pendingRequest, which must also finish first.
            while (_pendingRequest != null && !_pendingRequest.Task.IsCompleted)
            {
                await _pendingRequest.Task;
            }
            // If a microphone request object still exists, this returns its result rather than
            // prompting a second time.
            if (_pendingMicrophoneRequest != null)
            {
                return await _pendingMicrophoneRequest.Task;
            }
            // Stored before the prompt so concurrent callers see it both as the microphone request
            // and as the global pending request.
            _pendingMicrophoneRequest = new TaskCompletionSource<bool>();
            _pendingRequest = _pendingMicrophoneRequest;

            Permission.RequestUserPermission("android.permission.RECORD_AUDIO");
            _focusLock = true;
            while (_focusLock)
            {
                await Awaiters.NextFrame;
            }
            var result = IsMicrophoneAuthorized();
            // SetResult runs before the field is cleared, so callers awaiting the task get the
            // value. Clearing it lets a later call prompt again.
            _pendingMicrophoneRequest.SetResult(result);
            _pendingMicrophoneRequest = null;
            return result;
        }

        /// <summary>
        /// Follows the same sequence as RequestMicrophone, using the camera permission and
        /// _pendingCameraRequest.
        /// </summary>
        public async Task<bool> RequestCamera()
        {
            if (IsCameraAuthorized())
            {
                return true;
            }
            while (_pendingRequest != null && !_pendingRequest.Task.IsCompleted)
            {
                await _pendingRequest.Task;
            }
            if (_pendingCameraRequest != null)
            {
                return await _pendingCameraRequest.Task;
            }
            _pendingCameraRequest = new TaskCompletionSource<bool>();
            _pendingRequest = _pendingCameraRequest;

            Permission.RequestUserPermission("android.permission.CAMERA");
            _focusLock = true;
            while (_focusLock)
            {
                await Awaiters.NextFrame;
            }
            var result = IsCameraAuthorized();
            _pendingCameraRequest.SetResult(result);
            _pendingCameraRequest = null;
            return IsCameraAuthorized();
        }

        /// <summary>
        /// Follows the same sequence as RequestMicrophone, using storage read and
        /// _pendingReadRequest.
        /// </summary>
        public async Task<bool> RequestRead()
        {
            if (IsReadAuthorized())
            {
                return true;
            }
            while (_pendingRequest != null && !_pendingRequest.Task.IsCompleted)
            {
                await _pendingRequest.Task;
            }
            if (_pendingReadRequest != null)
            {
                return await _pendingReadRequest.Task;
            }
            _pendingReadRequest = new TaskCompletionSource<bool>();
            _pendingRequest = _pendingReadRequest;

            Permission.RequestUserPermission("android.permission.READ_EXTERNAL_STORAGE");
            _focusLock = true;
            while (_focusLock)
            {
                await Awaiters.NextFrame;
            }
            var result = IsReadAuthorized();
            _pendingReadRequest.SetResult(result);
            _pendingReadRequest = null;
            return IsReadAuthorized();
        }

        /// <summary>
        /// Follows the same sequence as RequestMicrophone, using storage write and
        /// _pendingWriteRequest.
        /// </summary>
        public async Task<bool> RequestWrite()
        {
            if (IsWriteAuthorized())
            {
                return true;
            }
            while (_pendingRequest != null && !_pendingRequest.Task.IsCompleted)
            {
                await _pendingRequest.Task;
            }
            if (_pendingWriteRequest != null)
            {
                return await _pendingWriteRequest.Task;
            }
            _pendingWriteRequest = new TaskCompletionSource<bool>();
            _pendingRequest = _pendingWriteRequest;

            Permission.RequestUserPermission("android.permission.WRITE_EXTERNAL_STORAGE");
            _focusLock = true;
            while (_focusLock)
            {
                await Awaiters.NextFrame;
            }
            var result = IsWriteAuthorized();
            _pendingWriteRequest.SetResult(result);
            _pendingWriteRequest = null;
            return IsWriteAuthorized();
        }

        /// <summary>
        /// Opens this app's system details screen, where permissions can be changed, and completes
        /// once focus comes back.
        /// </summary>
        public async Task OpenSettings()
        {
            // Set before launching so the loop below waits for the trip into settings and back.
            _focusLock = true;
            try
            {
                using (var unityPlayer = new AndroidJavaClass("com.unity3d.player.UnityPlayer"))
                using (var currentActivity = unityPlayer.GetStatic<AndroidJavaObject>("currentActivity"))
                {
                    // The package name becomes a "package" scheme Uri, which points the details
                    // screen at this app.
                    var packageName = currentActivity.Call<string>("getPackageName");
                    using (var uriClass = new AndroidJavaClass("android.net.Uri"))
                    using (var uri = uriClass.CallStatic<AndroidJavaObject>("fromParts", "package", packageName, null))
                    using (var intent = new AndroidJavaObject("android.content.Intent", "android.settings.APPLICATION_DETAILS_SETTINGS", uri))
                    {
                        intent.Call<AndroidJavaObject>("addCategory", "android.intent.category.DEFAULT");
                        intent.Call<AndroidJavaObject>("setFlags", 0x10000000);
                        currentActivity.Call("startActivity", intent);
                    }
                }
                while (_focusLock)
                {
                    await Awaiters.NextFrame;
                }
            }
            catch (Exception e)
            {
                // On any failure in the Java calls the message is logged and the lock released, so
                // other waits on _focusLock are not left blocked.
                Log.Error(e.Message);
                _focusLock = false;
            }
        }

        void OnApplicationGainedFocus()
        {
            _focusLock = false;
        }

        void OnApplicationLostFocus()
        {
            // Losing focus sets the lock again, so a wait already under way keeps going until the
            // app regains focus.
            _focusLock = true;
        }

        public Task<bool> RequestGallery()
        {
            return Task.FromResult(true);
        }

        /// <summary>
        /// Wraps the synchronous check in a completed task to fit the asynchronous member shape.
        /// </summary>
        public Task<bool> HasCameraPermissions()
        {
            return Task.FromResult(IsCameraAuthorized());
        }

        public Task<bool> RequestCameraPermissions()
        {
            return RequestCamera();
        }

        /// <summary>
        /// Photos are read from storage, so the storage read permission stands for them.
        /// </summary>
        public Task<bool> HasPhotoPermissions()
        {
            return Task.FromResult(IsReadAuthorized());
        }

        public Task<bool> RequestPhotoPermissions()
        {
            return RequestRead();
        }

        /// <summary>
        /// Location has no typed helper, so it goes through the generic check and
        /// RequestPermission.
        /// </summary>
        public Task<bool> HasLocationPermissions()
        {
            return Task.FromResult(IsPermissionAuthorized("android.permission.ACCESS_FINE_LOCATION"));
        }

        public Task<bool> RequestLocationPermissions()
        {
            return RequestPermission("android.permission.ACCESS_FINE_LOCATION");
        }
    }
}
