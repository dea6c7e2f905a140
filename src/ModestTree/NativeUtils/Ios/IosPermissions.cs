/*
 * Answers permission queries on iOS; only microphone and camera are backed by Unity's
 * user-authorization API. Read, write, gallery and location checks and requests all report granted
 * without asking. Each request method returns early when access is already held; otherwise it
 * awaits Unity's prompt and then re-checks. Initialize, called by Zenject, hooks focus events into
 * a flag that records whether the app has lost focus.
 */
using System.Threading.Tasks;
using UnityEngine;
using Zenject;
using Object = System.Object;

namespace ModestTree.NativeUtils.Ios
{
    public class IosPermissions : INativePermissions, IInitializable
    {
        private readonly UnityEventManager _unityEventManager;
        /// <summary>
        /// True between a lost-focus event and the next gained-focus event; only the two focus
        /// handlers below write it.
        /// </summary>
        private bool _focusLock = false;

        public IosPermissions(UnityEventManager unityEventManager)
        {
            _unityEventManager = unityEventManager;
        }

        /// <summary>
        /// Zenject calls this through IInitializable after construction, and focus changes are not
        /// tracked until it runs.
        /// </summary>
        public void Initialize()
        {
            _unityEventManager.ApplicationGainedFocus += OnApplicationGainedFocus;
            _unityEventManager.ApplicationLostFocus += OnApplicationLostFocus;
        }

        public bool IsMicrophoneAuthorized()
        {
            return Application.HasUserAuthorization(UserAuthorization.Microphone);
        }

        public bool IsCameraAuthorized()
        {
            return Application.HasUserAuthorization(UserAuthorization.WebCam);
        }

        public bool IsReadAuthorized()
        {
            return true;
        }

        public bool IsWriteAuthorized()
        {
            return true;
        }

        public async Task<bool> RequestMicrophone()
        {
            if (IsMicrophoneAuthorized())
            {
                return true;
            }
            // The awaited request finishes after the user answers the system prompt, so the
            // following check reflects that answer; a denial yields false.
            await Application.RequestUserAuthorization(UserAuthorization.Microphone);
            return IsMicrophoneAuthorized();
        }

        public async Task<bool> RequestCamera()
        {
            if (IsCameraAuthorized())
            {
                return true;
            }
            await Application.RequestUserAuthorization(UserAuthorization.WebCam);
            return IsCameraAuthorized();
        }

        public Task<bool> RequestRead()
        {
            return Task.FromResult(true);
        }

        public Task<bool> RequestWrite()
        {
            return Task.FromResult(true);
        }

        public Task<bool> RequestGallery()
        {
            return Task.FromResult(true);
        }

        /// <summary>
        /// Opens nothing; the returned task completes after one frame.
        /// </summary>
        public async Task OpenSettings()
        {
            await Awaiters.NextFrame;
        }

        private void OnApplicationGainedFocus()
        {
            _focusLock = false;
        }

        private void OnApplicationLostFocus()
        {
            _focusLock = true;
        }

        public bool IsGalleryAuthorized()
        {
            return true;
        }

        /// <summary>
        /// These Has and Request wrappers map camera and photo queries onto the methods above, so
        /// photo access is always reported as granted.
        /// </summary>
        public Task<bool> HasCameraPermissions()
        {
            return Task.FromResult(IsCameraAuthorized());
        }

        public Task<bool> RequestCameraPermissions()
        {
            return RequestCamera();
        }

        public Task<bool> HasPhotoPermissions()
        {
            return Task.FromResult(IsGalleryAuthorized());
        }

        public Task<bool> RequestPhotoPermissions()
        {
            return RequestGallery();
        }

        /// <summary>
        /// iOS asks for location itself when the location service starts.
        /// </summary>
        public Task<bool> HasLocationPermissions()
        {
            return Task.FromResult(true);
        }

        public Task<bool> RequestLocationPermissions()
        {
            return Task.FromResult(true);
        }
    }
}
