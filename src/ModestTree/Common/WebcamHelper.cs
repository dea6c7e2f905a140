/*
 * Opens a camera through Unity's WebCamTexture and copies each new frame into an owned
 * RenderTexture through a material whose matrix undoes the reported rotation and vertical
 * mirroring. SetupWebCamTexture picks the device, waits for it to start and deliver a usable
 * frame, and retries a bounded number of times. It then builds the target texture and a command
 * buffer and leaves the camera paused, so Play must be called before frames arrive. The
 * constructor registers with the TickableManager, and LateTick does the per-frame copy and a
 * disconnection check. Dispose unregisters the object and releases the camera, the target texture
 * and the command buffer.
 */
using System;
using System.Threading.Tasks;
using ModestTree.Util;
using UniRx;
using UnityEngine;
using UnityEngine.Rendering;
using Zenject;

namespace ModestTree.Common
{
    public class WebcamHelper : ILateTickable, IDisposable
    {
        readonly int _defaultWidth;
        readonly int _defaultHeight;
        readonly int _defaultFps;

        readonly TickableManager _tickableManager;

        readonly Material _webcamHelperMaterial;

        readonly Subject<Unit> _errorStream = new();

        /// <summary>
        /// _initing blocks overlapping setups. _initialized is set only after a successful setup
        /// and is cleared on close or when the device disappears.
        /// </summary>
        bool _initing;
        bool _initialized;
        string _deviceName;
        WebCamTexture _webCamTexture;
        RenderTexture _targetTexture;
        CommandBuffer _blitter;
        Matrix4x4 _textureTransform;
        /// <summary>
        /// Frames to wait for the camera to report playing before an attempt is abandoned.
        /// </summary>
        int _maxFrameDelay;

        public WebcamHelper(
            TickableManager tickableManager,
            int defaultWidth,
            int defaultHeight,
            int defaultFps,
            Settings settings)
        {
            _tickableManager = tickableManager;
            _defaultWidth = defaultWidth;
            _defaultHeight = defaultHeight;
            _defaultFps = defaultFps;
            _webcamHelperMaterial = settings.WebcamHelperMaterial;
            // WSA builds use their own, larger limit, which defaults to 100 frames against 10 in
            // Settings.
            _maxFrameDelay = UnityPlatformHelper.IsWSA ?
                settings.MaxFrameDelayWsa : settings.MaxFrameDelay;

            _tickableManager.AddLate(this);
        }

        public void Dispose()
        {
            _tickableManager?.RemoveLate(this);
            CloseActiveWebcamTexture();
        }

        /// <summary>
        /// Null until a setup succeeds, and null again after CloseActiveWebcamTexture.
        /// </summary>
        public Texture Texture
        {
            get => _targetTexture;
        }

        public WebCamTexture RawWebcamTexture
        {
            get => _webCamTexture;
        }

        public IObservableRx<Unit> ErrorStream
        {
            get => _errorStream;
        }

        public async Task<bool> SetupWebCamTexture(
            string camera,
            System.Threading.CancellationToken cancellationToken,
            bool checkOpened = true,
            int? desiredWidth = null,
            int? desiredHeight = null,
            int? desiredFps = null,
            int maxRecursionDepth = 2)
        {
            // A second setup is refused with a warning while a texture exists or another setup is
            // still awaiting, so CloseActiveWebcamTexture must run first. The flag is cleared in
            // finally, so a cancellation or a camera-not-found exception still lets a later setup
            // run.
            if (_initialized || _initing)
            {
                Log.Warn("[BugCheck] Trying to setup a new texture when it already exists");
                return false;
            }

            _deviceName = string.Empty;
            _initing = true;
            try
            {
                return await SetupWebcamTextureInternal(camera, checkOpened, desiredWidth, desiredHeight, desiredFps, maxRecursionDepth, cancellationToken);
            }
            finally
            {
                _initing = false;
            }
        }

        /// <summary>
        /// Setup leaves the camera paused, so frames reach Texture only after this call.
        /// </summary>
        public void Play()
        {
            _webCamTexture.Play();
        }

        /// <summary>
        /// Releases the command buffer, the target texture and the camera, nulling each field, so a
        /// repeated call only clears _initialized again.
        /// </summary>
        public void CloseActiveWebcamTexture()
        {
            _initialized = false;
            if (_blitter != null)
            {
                _blitter.Dispose();
                _blitter = null;
            }

            if (_targetTexture != null)
            {
                UnityEngine.Object.Destroy(_targetTexture);
                _targetTexture = null;
            }

            if (_webCamTexture != null)
            {
                _webCamTexture.Stop();
                UnityEngine.Object.Destroy(_webCamTexture);
                _webCamTexture = null;
            }
        }

        /// <summary>
        /// Returns the first device whose name matches exactly, or null when none does.
        /// </summary>
        public WebCamDevice? GetDeviceByName(string name)
        {
            var devices = WebCamTexture.devices;

            WebCamDevice? selectedDevice = null;
            for (int i = 0; i < devices.Length; i++)
            {
                if (devices[i].name == name)
                {
                    return devices[i];
                }
            }
            return selectedDevice;
        }

        public void LateTick()
        {
            // A device that has vanished from the list raises ErrorStream once. Clearing
            // _deviceName and _initialized stops the check from firing again, while the textures
            // stay until CloseActiveWebcamTexture.
            if (_webCamTexture != null
                && !string.IsNullOrEmpty(_deviceName)
                && _initialized
                && !WebcamAvailable(_deviceName))
            {
                _errorStream.OnNext(Unit.Default);
                _deviceName = string.Empty;
                _initialized = false;
            }

            // The copy runs only on frames where the camera delivered a new image, and the matrix
            // is refreshed first in case the rotation or mirroring changed.
            if (_webCamTexture != null
                && _targetTexture != null
                && _blitter != null
                && _webCamTexture.didUpdateThisFrame)
            {
                _webcamHelperMaterial.SetMatrix("_TextureTransform", GetTextureMatrix());
                Graphics.ExecuteCommandBuffer(_blitter);
            }
        }

        async Task<bool> SetupWebcamTextureInternal(string camera,
            bool checkOpened, int? desiredWidth,
            int? desiredHeight, int? desiredFps,
            int maxRecursionDepth, System.Threading.CancellationToken cancellationToken)
        {
            await Awaiters.NextFrame;
            cancellationToken.ThrowIfCancellationRequested();

            var device = new WebCamDevice();
            var devices = WebCamTexture.devices;

            // The "none" check and the fixed list of virtual camera names are case-insensitive,
            // and both end the setup with false.
            if (camera.ToLower() == "none")
            {
                return false;
            }
            else if (camera.ToLower() == "obs virtual camera" || camera.ToLower() == "obs-camera" || camera.ToLower() == "obs-camera2"
                     || camera.ToLower() == "obs-camera3" || camera.ToLower() == "obs-camera4" || camera.ToLower() == "camera (nvidia broadcast)"
                     || camera.ToLower().Contains("powertoys"))
            {
                Log.Warn("Attempted to use an OBS virtual camera or an NVIDIA Broadcast virtual camera. " +
                         "This is a bug in Unity that has been fixed in 2023.1.0a14 and newer versions.");
                return false;
            }
            else if (string.IsNullOrEmpty(camera))
            {
                // An empty name picks the first listed device, or fails when no device is listed.
                if (devices.Length == 0)
                {
                    return false;
                }

                device = devices[0];
            }
            else
            {
                // A named camera must match exactly and case-sensitively. With duplicate names the
                // last match is used, and no match throws rather than returning false.
                var deviceFound = false;
                foreach (var availableDevice in devices)
                {
                    if (availableDevice.name == camera)
                    {
                        device = availableDevice;
                        deviceFound = true;
                    }
                }

                if (!deviceFound)
                {
                    throw Assert.CreateException("Cannot find camera with given name: '{0}'", camera);
                }
            }

            // Omitted values fall back to the constructor defaults.
            var width = desiredWidth ?? _defaultWidth;
            var height = desiredHeight ?? _defaultHeight;
            var fps = desiredFps ?? _defaultFps;

            WebCamTexture texture = null;

            // From Unity documentation: Ideally you should make sure the webcam has been started before doing the first
            // Update - that is, use a coroutine.
            try
            {
                texture = new WebCamTexture(device.name, width, height, fps);
                texture.Play();
            }
            catch
            {
                // A texture that fails to construct or start is stopped and destroyed before
                // failure is reported.
                CloseWebcamTexture(texture);
                return false;
            }

            // There doesn't seem to be any event to indicate when it's ready so just cycle until
            // it has initialized

            int time;
            // With checkOpened false the loop leaves after the first frame regardless of
            // isPlaying. On cancellation the texture is destroyed before the exception is thrown,
            // so the camera does not keep running.
            for (time = 0; time < _maxFrameDelay; ++time)
            {
                await Awaiters.NextFrame;

                if (cancellationToken.IsCancellationRequested)
                {
                    CloseWebcamTexture(texture);
                }

                cancellationToken.ThrowIfCancellationRequested();

                if (texture.isPlaying || !checkOpened)
                {
                    break;
                }
            }

            // Only reaching the limit without a break counts as a timeout. Each retry lowers
            // maxRecursionDepth, so the default of 2 allows three attempts: with a limit of 10
            // that is up to 30 frames of waiting.
            if (time == _maxFrameDelay)
            {
                CloseWebcamTexture(texture);

                if (maxRecursionDepth > 0)
                {
                    return await SetupWebcamTextureInternal(camera, checkOpened, desiredWidth, desiredHeight,
                        desiredFps, maxRecursionDepth - 1, cancellationToken);
                }

                return false;
            }

            // Up to 31 frames (i from 0 to 30) are allowed for the camera to report at least 100
            // by 100 pixels; after that the setup fails without a retry.
            for (int i = 0; i <= 30; i++)
            {
                await Awaiters.NextFrame;

                if (cancellationToken.IsCancellationRequested)
                {
                    CloseWebcamTexture(texture);
                }

                cancellationToken.ThrowIfCancellationRequested();

                // Sometimes it takes too long to receive a valid image
                // so we allow it to wait for more than 3 frames
                // See AR-9374
                if (texture.width < 100 || texture.height < 100)
                {
                    continue;
                }

                Log.Info("WebcamHelper - SetupWebCamTexture - rotation {0}", texture.videoRotationAngle);
                // The target matches the camera's size and graphics format, with a 32-bit depth
                // buffer. The command buffer blits through the helper material, so LateTick only
                // needs to execute it.
                _targetTexture = new RenderTexture(texture.width, texture.height, 32, texture.graphicsFormat);
                _targetTexture.Create();
                _blitter = new CommandBuffer();
                _blitter.Blit(texture, _targetTexture, _webcamHelperMaterial);

                // The texture is paused and stored in the fields only now, so a failed or
                // cancelled attempt leaves no state behind.
                texture.Pause();

                _webCamTexture = texture;
                _deviceName = texture.deviceName;

                _initialized = true;

                return true;
            }

            CloseWebcamTexture(texture);

            return false;
        }

        /// <summary>
        /// Releases a texture that has not yet been stored in the fields; a null texture is
        /// ignored.
        /// </summary>
        void CloseWebcamTexture(WebCamTexture texture)
        {
            if (texture != null)
            {
                texture.Stop();
                UnityEngine.Object.Destroy(texture);
            }
        }

        /// <summary>
        /// Builds T(0.5) · S · R · T(−0.5). Applied to a UV, this moves the centre to the origin,
        /// rotates by the negative video rotation angle, flips y when the image is vertically
        /// mirrored, and moves back, so the change pivots on (0.5, 0.5). For a mirrored image with
        /// no rotation, (0.5, 0.8) becomes (0, 0.3), then (0, −0.3), then (0.5, 0.2).
        /// </summary>
        Matrix4x4 GetTextureMatrix()
        {
            Vector3 translation = Vector3.zero;
            translation.x = 0.5f;
            translation.y = 0.5f;
            _textureTransform = Matrix4x4.identity;
            _textureTransform *= Matrix4x4.Translate(translation);

            Vector3 scaling = Vector3.one;
            if (_webCamTexture.videoVerticallyMirrored)
            {
                scaling.y = -1.0f;
            }

            _textureTransform *= Matrix4x4.Scale(scaling);

            Quaternion rotation = Quaternion.Euler(0, 0, -_webCamTexture.videoRotationAngle);
            _textureTransform *= Matrix4x4.Rotate(rotation);

            translation.x = -0.5f;
            translation.y = -0.5f;
            _textureTransform *= Matrix4x4.Translate(translation);

            return _textureTransform;
        }

        /// <summary>
        /// Exact, case-sensitive name match against the current device list, which LateTick uses to
        /// spot a camera that no longer appears.
        /// </summary>
        bool WebcamAvailable(string name)
        {
            var devices = WebCamTexture.devices;

            for (int i = 0; i < devices.Length; i++)
            {
                if (devices[i].name == name)
                {
                    return true;
                }
            }
            return false;

        }

        /// <summary>
        /// Both frame limits count the frames waited for the camera to report playing, per attempt.
        /// </summary>
        [Serializable]
        public class Settings
        {
            public Material WebcamHelperMaterial;
            public int MaxFrameDelay = 10;
            public int MaxFrameDelayWsa = 100;
        }
    }
}
