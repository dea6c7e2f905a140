/*
 * Captures a screenshot whenever a CaptureScreenshot signal arrives and saves it as an image in
 * the device gallery. Initialize builds a hidden helper camera and an audio source and subscribes
 * to the signal. The handler then runs one capture at a time through AsyncProcessor, guarded by
 * the _processing flag. Each capture requests storage and photo permissions, announces itself on
 * ScreenshotInProgressStream, plays a sound, waits for the end of the frame, and grabs pixels by
 * one of three routes. It then announces the end with null, encodes the image and saves it;
 * Dispose destroys the objects Initialize created.
 */
using System;
using System.Threading.Tasks;
using UniRx;
using UnityEngine;
using Zenject;
using ModestTree.Util;
using ModestTree.NativeUtils;
using ModestTree.Common;

namespace ModestTree.Common
{
    public class DefaultScreenCaptureHandler : DisposableCollectorBase, IInitializable, IScreenCaptureHandler
    {
        readonly DevicePermissionManager _devicePermissionManager;
        readonly INativeFileBrowser _nativeFileBrowser;
        readonly ProductSceneSettings _sceneSettings;
        readonly SavedSettingsHelper _savedSettingsHelper;
        readonly AsyncProcessor _asyncProcessor;
        readonly IInstantiator _instantiator;
        readonly AudioClip _screenshotSoundEffect;
        readonly SignalBus _signalBus;

        /// <summary>
        /// Emits the active settings when a capture starts and null once pixels have been taken or
        /// the capture is abandoned, so listeners can change the scene for just the captured frame.
        /// </summary>
        readonly Subject<ScreenCaptureSettings> _screenshotInProgressStream = new();

        ScreenCaptureSettings _defaultScreenCaptureSettings;
        AudioSource _audioSource;
        Camera _screenshotCamera;
        /// <summary>
        /// True from the moment a signal is accepted until its capture finishes or permission is
        /// refused; signals arriving in the meantime are dropped, not queued.
        /// </summary>
        bool _processing;
        string _albumName;

        public IObservableRx<ScreenCaptureSettings> ScreenshotInProgressStream => _screenshotInProgressStream;

        /// <summary>
        /// The sound effect is resolved by the id ScreenshotSoundEffect, which is the same id
        /// ScreenCaptureInstaller binds its clip under.
        /// </summary>
        public DefaultScreenCaptureHandler(
            DevicePermissionManager devicePermissionManager,
            INativeFileBrowser nativeFileBrowser,
            ProductSceneSettings sceneSettings,
            SavedSettingsHelper savedSettingsHelper,
            AsyncProcessor asyncProcessor,
            IInstantiator instantiator,
            [Inject(Id="ScreenshotSoundEffect")]
            AudioClip screenshotSoundEffect,
            SignalBus signalBus)
        {
            _devicePermissionManager = devicePermissionManager;
            _nativeFileBrowser = nativeFileBrowser;
            _sceneSettings = sceneSettings;
            _savedSettingsHelper = savedSettingsHelper;
            _asyncProcessor = asyncProcessor;
            _instantiator = instantiator;
            _screenshotSoundEffect = screenshotSoundEffect;
            _signalBus = signalBus;
        }

        public void Initialize()
        {
            _defaultScreenCaptureSettings = new ScreenCaptureSettings(_savedSettingsHelper);

            // In order to avoid screenshots containing nothing but blank backgrounds
            // Application.CaptureScreenshot seems to introduce too much latency
            // We also cannot use Application.CaptureScreenshot, because it throws
            // System.Security.SecurityException when saving screenshot to gallery
            var cameraObject = _instantiator.CreateEmptyGameObject("ScreenshotCamera");
            _screenshotCamera = cameraObject.AddComponent<Camera>();
            _screenshotCamera.stereoTargetEye = StereoTargetEyeMask.None;
            // Disabled so this camera never renders on its own; it draws only on the explicit
            // Render call in the capture path.
            _screenshotCamera.enabled = false;
            // The album name is the product name with spaces removed, so "My Game" becomes
            // "MyGame".
            _albumName = Application.productName.Replace(" ", String.Empty);

            var audioObject = _instantiator.CreateEmptyGameObject("Screenshot Audio");
            _audioSource = audioObject.AddComponent<AudioSource>();
            _audioSource.volume = 1f;
            _audioSource.maxDistance = 10f;

            // Subscribed last, after the camera and audio source exist, because the capture path
            // uses both.
            _signalBus.Subscribe<CommonSignals.CaptureScreenshot>(OnCaptureScreenshot);
        }

        /// <summary>
        /// The null checks let Dispose run even if Initialize never did; the fields are then
        /// cleared before the base class disposes the rest.
        /// </summary>
        public override void Dispose()
        {
            if (_screenshotCamera != null)
            {
                GameObject.Destroy(_screenshotCamera.gameObject);
            }

            if (_audioSource != null)
            {
                GameObject.Destroy(_audioSource.gameObject);
            }

            _screenshotCamera = null;
            _audioSource = null;

            base.Dispose();
        }

        void OnCaptureScreenshot(CommonSignals.CaptureScreenshot captureScreenshot)
        {
            if (!_processing)
            {
                _processing = true;

                // A signal without settings falls back to the defaults built in Initialize.
                if (captureScreenshot.Settings == null)
                {
                    _asyncProcessor.Process(
                        CaptureScreenshotAsync(
                            _defaultScreenCaptureSettings));
                }
                else
                {
                    _asyncProcessor.Process(
                        CaptureScreenshotAsync(
                            captureScreenshot.Settings));
                }
            }
        }

        async Task CaptureScreenshotAsync(ScreenCaptureSettings settings)
        {
            // Both permissions are requested in turn, even when the first is refused; if either is
            // missing, the flag is cleared and nothing is emitted or saved.
            bool writePermission = await _devicePermissionManager.RequestWrite();
            bool imageSavePermission = await _devicePermissionManager.RequestPhotosApp();
            if (writePermission && imageSavePermission)
            {
                _screenshotInProgressStream.OnNext(settings);

                // The sound plays at the capturing camera's position, or at the world origin when
                // there is no camera.
                if (settings.Camera.Value != null)
                {
                    _audioSource.transform.position = settings.Camera.Value.Position;
                }
                else
                {
                    _audioSource.transform.position = Vector3.zero;
                }

                _audioSource.PlayOneShot(_screenshotSoundEffect);

                // Waiting for the end of the frame lets rendering finish, so ReadPixels below
                // reads a completed frame that already includes changes made by listeners of the
                // start event.
                await Awaiters.EndOfFrame;

                Texture2D screenshotTexture = null;

                // VR captures always need a camera; a request without one is abandoned, with the
                // end announced and the flag cleared.
                if (_sceneSettings.Project.IsVrSelected && settings.Camera.Value == null)
                {
                    Log.Error("No camera available for screenshot while VR is selected");
                    _screenshotInProgressStream.OnNext(null);
                    _processing = false;
                    return;
                }

                // When VR is selected a camera is always present here, since requests without one
                // end above.
                if (!_sceneSettings.Project.IsVrSelected && (settings.Camera.Value == null || settings.CaptureUi.Value))
                {
                    // ReadPixels does not work when the screenshot is in the middle of VR rendering
                    // Use ReadPixels when capturing player view outside of headet
                    // Use ReadPixels when capturing player view with forced UI and would require a second render
                    // Use the other branch when there is a player camera and rendering can occur again anyway
                    screenshotTexture = new Texture2D(Screen.width, Screen.height, TextureFormat.RGB24, false);
                    // Reads the whole screen from the bottom-left corner into the texture, and
                    // Apply then commits the read pixels to it.
                    screenshotTexture.ReadPixels(new Rect(0, 0, Screen.width, Screen.height), 0, 0);
                    screenshotTexture.Apply();
                }
                else if (settings.Camera.Value.UnityCamera.targetTexture != null)
                {
                    // Use the current render target if available
                    screenshotTexture = UnityTextureUtil.ConvertRenderTextureToTexture2d(
                        settings.Camera.Value.UnityCamera.targetTexture);
                }
                else
                {
                    // Otherwise do a render to a temp texture
                    _screenshotCamera.CopyFrom(settings.Camera.Value.UnityCamera);

                    var tempTexture = settings.Camera.Value.AllocateTempTexture();
                    tempTexture.name = "ScreenshotTexture";

                    _screenshotCamera.targetTexture = tempTexture;

                    if (!settings.CaptureUi.Value)
                    {
                        // Clears only the bit for the VrPlayerUi layer and keeps every other layer
                        // the copied camera draws.
                        _screenshotCamera.cullingMask = _screenshotCamera.cullingMask & ~(1 << LayerMask.NameToLayer("VrPlayerUi"));
                    }

                    _screenshotCamera.Render();

                    screenshotTexture = UnityTextureUtil.ConvertRenderTextureToTexture2d(tempTexture);

                    // The target is detached before the temporary texture is released, so the
                    // helper camera is not left pointing at a released texture.
                    _screenshotCamera.targetTexture = null;
                    RenderTexture.ReleaseTemporary(tempTexture);
                }

                // The pixels are now in screenshotTexture, so listeners are told the capture is
                // over before the slower encode and save.
                _screenshotInProgressStream.OnNext(null);

                try
                {
                    byte[] bytes;
                    // The name encodes local time as year, month and day, then hour, minute and
                    // second, so captures made within the same second get the same name.
                    string filename = "Screenshot_" + DateTime.Now.ToString("yyyyMMdd_HHmmss");
                    switch (settings.ScreenshotFormat.Value)
                    {
                        case SavedSettings.ScreenCaptureSettings.ScreenshotFormats.PNG:
                            bytes = screenshotTexture.EncodeToPNG();
                            filename += ".png";
                            break;
                        case SavedSettings.ScreenCaptureSettings.ScreenshotFormats.JPG:
                            bytes = screenshotTexture.EncodeToJPG();
                            filename += ".jpg";
                            break;
                        case SavedSettings.ScreenCaptureSettings.ScreenshotFormats.TGA:
                            bytes = screenshotTexture.EncodeToTGA();
                            filename += ".tga";
                            break;
                        default:
                            // An unknown format throws inside the try block, so it is logged in
                            // the same way as a save failure.
                            throw Assert.CreateException("Desired screenshot format not implemented!");
                    }

                    await _nativeFileBrowser.SaveImageToGallery(
                        filename,
                        _albumName,
                        bytes);
                }
                catch (Exception e)
                {
                    // Only the message is logged, and the screenshot is not saved.
                    Log.Error(e.Message);
                }
                finally
                {
                    // Runs whether or not saving succeeded, freeing the texture and reopening the
                    // handler for the next signal.
                    GameObject.Destroy(screenshotTexture);
                    _processing = false;
                }
            }
            else
            {
                _processing = false;
            }
        }

    }
}
