/*
 * Listens for the CaptureScreenshot signal and asks for write and gallery permission. It then
 * grabs an image of the screen or of a chosen camera, encodes it and saves it to the device
 * gallery in an album named after the product. Initialize creates a hidden helper camera and
 * subscribes to the signal, and Dispose destroys that camera before the base disposal. The
 * _processing flag lets one capture run at a time; signals arriving meanwhile are dropped, not
 * queued.
 */
using System;
using System.Threading.Tasks;
using ModestTree.NativeUtils;
using ModestTree.Util;
using UniRx;
using UnityEngine;
using Zenject;

namespace ModestTree.Mellevo
{
    public class ScreenCaptureHandler : DisposableCollectorBase, IInitializable
    {
        readonly CommonSignals.CaptureScreenshot _captureScreenshot;
        readonly DevicePermissionManager _devicePermissionManager;
        readonly NativeMediaHandler _nativeMediaHandler;
        readonly AsyncProcessor _asyncProcessor;
        readonly IInstantiator _instantiator;
        readonly IMtCamera _mtCamera;

        ScreenCaptureSettings _defaultScreenCaptureSettings;
        Camera _screenshotCamera;

        bool _processing;
        string _albumName;

        public ScreenCaptureHandler(
            CommonSignals.CaptureScreenshot captureScreenshot,
            DevicePermissionManager devicePermissionManager,
            NativeMediaHandler nativeMediaHandler,
            AsyncProcessor asyncProcessor,
            IInstantiator instantiator)
        {
            _captureScreenshot = captureScreenshot;
            _devicePermissionManager = devicePermissionManager;
            _nativeMediaHandler = nativeMediaHandler;
            _asyncProcessor = asyncProcessor;
            _instantiator = instantiator;
        }

        public void Initialize()
        {
            // Used when the signal carries null settings.
            _defaultScreenCaptureSettings = new ScreenCaptureSettings();

            var go = _instantiator.CreateEmptyGameObject("ScreenshotCamera");
            // Kept inactive so it does not draw to the screen by itself. It is only rendered
            // explicitly in CaptureScreenshotAsync.
            go.SetActive(false);

            _screenshotCamera = go.AddComponent<Camera>();

            // The return value is unused; the call asserts that scene settings exist before the
            // handler subscribes.
            ProductSceneSettings.GetSceneSettings();

            // Example: a product name "My App" gives the album name "MyApp".
            _albumName = Application.productName.Replace(" ", string.Empty);
            _captureScreenshot.AsObservable.Subscribe(OnCaptureScreenshot).AddTo(this);
        }

        public override void Dispose()
        {
            if (_screenshotCamera != null)
            {
                UnityEngine.Object.Destroy(_screenshotCamera.gameObject);
            }
            _screenshotCamera = null;

            base.Dispose();
        }

        void OnCaptureScreenshot(ScreenCaptureSettings settings)
        {
            if (_processing)
            {
                return;
            }

            // Set before the async work starts so a second signal is ignored.
            // CaptureScreenshotAsync clears it when it finishes.
            _processing = true;
            if (settings == null)
            {
                _asyncProcessor.Process(CaptureScreenshotAsync(_defaultScreenCaptureSettings));
            }
            else
            {
                _asyncProcessor.Process(CaptureScreenshotAsync(settings));
            }
        }

        async Task CaptureScreenshotAsync(ScreenCaptureSettings settings)
        {
            // Both permissions are requested before either result is checked, so a denied write
            // still leads to the gallery request and its popup.
            var writePermission = await _devicePermissionManager.RequestWrite();
            var photosAppAuthorized = await _devicePermissionManager.RequestPhotosApp();
            Texture2D tex = null;
            if (!writePermission || !photosAppAuthorized) { _processing = false; return; }

            // Waits until rendering for the frame has finished so that ReadPixels copies the
            // completed frame.
            await Awaiters.EndOfFrame;
            // The full screen, including UI, is read when no camera is given or UI capture is
            // requested. Otherwise only the camera's image is used.
            if (settings.Camera.Value == null || settings.CaptureUi.Value)
            {
                tex = new Texture2D(Screen.width, Screen.height, TextureFormat.RGB24, false);
                tex.ReadPixels(new Rect(0f, 0f, Screen.width, Screen.height), 0, 0, false);
                tex.Apply();
            }
            else
            {
                // A camera already rendering into a texture is copied from that texture without
                // re-rendering.
                var cameraTex = settings.Camera.Value.UnityCamera.targetTexture;
                if (cameraTex != null)
                {
                    tex = UnityTextureUtil.ConvertRenderTextureToTexture2d(cameraTex);
                }
                else
                {
                    // Otherwise the helper camera takes the source camera's view and renders once
                    // into a temporary screen-sized texture with a 24-bit depth buffer. That
                    // texture is detached and released right after copying.
                    SyncCamera(settings.Camera.Value);
                    var renderTex = RenderTexture.GetTemporary(Screen.width, Screen.height, 24);
                    _screenshotCamera.targetTexture = renderTex;
                    _screenshotCamera.Render();
                    tex = UnityTextureUtil.ConvertRenderTextureToTexture2d(renderTex);
                    _screenshotCamera.targetTexture = null;
                    RenderTexture.ReleaseTemporary(renderTex);
                }
            }

            try
            {
                byte[] screenshot;

                // The name is the local time in the form yyyyMMdd_HHmmss plus the extension chosen
                // below, so two captures in the same second get the same name.
                string fileName = "Screenshot_" + DateTime.Now.ToString("yyyyMMdd_HHmmss");
                switch (settings.ScreenshotFormat.Value)
                {
                    case ScreenCaptureSettings.ScreenshotFormats.Png:
                        screenshot = tex.EncodeToPNG();
                        fileName += ".png";
                        break;
                    case ScreenCaptureSettings.ScreenshotFormats.Jpg:
                        screenshot = tex.EncodeToJPG();
                        fileName += ".jpg";
                        break;
                    case ScreenCaptureSettings.ScreenshotFormats.Tga:
                        screenshot = tex.EncodeToTGA();
                        fileName += ".tga";
                        break;
                    default:
                        // This is thrown inside the try, so an unknown format is only logged and
                        // the texture is still destroyed.
                        throw Assert.CreateException("Desired screenshot format not implemented!");
                }

                await _nativeMediaHandler.SaveImageToGallery(screenshot, _albumName, fileName);
            }
            catch (Exception e)
            {
                Log.Error(e.Message);
            }
            finally
            {
                // Destroys the Texture2D made above and frees the handler for the next capture,
                // whether saving succeeded or failed.
                UnityEngine.Object.Destroy(tex);
                _processing = false;
            }
        }

        /// <summary>
        /// Copies only these properties; the helper camera's other settings stay as created.
        /// </summary>
        void SyncCamera(IMtCamera sourceCamera)
        {
            _screenshotCamera.fieldOfView = sourceCamera.FieldOfView;
            _screenshotCamera.transform.position = sourceCamera.Position;
            _screenshotCamera.transform.rotation = sourceCamera.Rotation;
            _screenshotCamera.depth = sourceCamera.Depth;
            _screenshotCamera.backgroundColor = sourceCamera.BackgroundColor;
            _screenshotCamera.nearClipPlane = sourceCamera.NearClipPlane;
            _screenshotCamera.farClipPlane = sourceCamera.FarClipPlane;
        }
    }
}
