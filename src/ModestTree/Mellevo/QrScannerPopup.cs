/*
 * Shows a popup that streams the camera feed and reports scanned QR text. On Show it asks for
 * camera permission, subscribes to the camera controller's streams and starts the camera. On the
 * first successful init it sizes the window to fit the feed within MaximumSize less the padding.
 * It also enables scanning of the area under the target image, converted into camera pixels.
 * Decoded text passes an optional transform and then an optional validator before it reaches
 * ResultStream. Hide drops the camera subscriptions and stops the camera, while Tick pulses the
 * target image every frame.
 */
using System;
using System.Threading.Tasks;
using ModestTree.Util;
using UniRx;
using UnityEngine;
using Color = UnityEngine.Color;
using ModestTree.Common;
using ModestTree.DorriZa;
using ModestTree.Dalrelor;
using ModestTree.Util.Debugging;
using Zenject;

namespace ModestTree.Mellevo
{
    public class QrScannerPopup : PopupBase, ITickable
    {
        /// <summary>
        /// Properties are filled by the UI registry by matching tag names; RenderImage gets or adds
        /// an MgRawImage on the image panel each time it is read.
        /// </summary>
        public class View
        {
            [UiTagRoot] 
            public IMgControl Root { get; private set; }
            
            [UiTag("Image")]
            public IMgControl RenderImagePanel { get; private set; }

            public IMgRawImage RenderImage => RenderImagePanel.GetOrAddComp<MgRawImage>();

            [UiTag("Target")]
            public IMgImage TargetImage { get; private set; }
            
            [UiTag("CancelScanButton")]
            public IMgButton CancelButton { get; private set; }
            
            [UiTag("StartingText")]
            public IMgText StartingText { get; private set; }
        }

        /// <summary>
        /// Zenject placeholder factory, bound in the installer, for creating popup instances.
        /// </summary>
        public class Factory : PlaceholderFactory<QrScannerPopup>
        {
        }

        /// <summary>
        /// Holds the button subscriptions made at creation; the camera subscriptions made in Show
        /// are held separately and cleared on Hide.
        /// </summary>
        private readonly CompositeDisposable _disposables = new CompositeDisposable();
        private readonly CompositeDisposable _cameraDisposables = new CompositeDisposable();
        /// <summary>
        /// Emits only values that have passed the transform and the validator.
        /// </summary>
        private readonly Subject<string> _resultStream = new Subject<string>();

        /// <summary>
        /// Subtracted from the available width and height before the camera feed is fitted.
        /// </summary>
        private const int _xPadding = 150;
        private const int _yPadding = 30;

        private IUiRegistry _uiRegistry;
        private IUiRegistry _closeButtonUiRegistry;
        private QrCameraController _qrCameraController;
        private TickableManager _tickableManager;
        private DevicePermissionManager _devicePermissionManager;
        private AsyncProcessor _asyncProcessor;

        private View _view;
        /// <summary>
        /// Time of the last decoded value, accepted or not, which Tick uses for the red tint.
        /// </summary>
        private DateTime _lastUpdate;
        private Func<string, bool> _validate;
        private Func<string, string> _transform;
        private Vector2Int _maximumSize = new Vector2Int(600, 400);
        /// <summary>
        /// Fitting runs only once per popup instance; Hide does not reset this, so later shows
        /// reuse the first window size and crop.
        /// </summary>
        private bool _adjusted;
        private bool _resultValid;

        public Vector2Int MaximumSize
        {
            get => _maximumSize;
            set => _maximumSize = value;
        }

        public override IMgControl PopupBody => _view.Root;

        public override string Title => "QR Scanner";
        public IObservableRx<string> ResultStream => _resultStream;
        /// <summary>
        /// When no validator is set, every value is accepted.
        /// </summary>
        public Func<string, bool> ScanValidate { set => _validate = value; }
        public Func<string, string> ScanTransform { set => _transform = value; }

        /// <summary>
        /// Called by Zenject after construction. The appearance registry is created without a
        /// parent and the close button under WindowTransform. Registering with the TickableManager
        /// makes Tick run every frame until Dispose removes it.
        /// </summary>
        [Inject]
        public void Constructor(
            [Inject(Id = "PopupAppearance")] IUiFactory uiFactory,
            [Inject(Id = "PopupCloseButton")] IUiFactory closeButtonUiFactory, 
            QrCameraController cameraController, 
            TickableManager tickableManager,
            DevicePermissionManager devicePermissionManager,
            AsyncProcessor asyncProcessor)
        {
            _qrCameraController = cameraController;
            _tickableManager = tickableManager;
            _devicePermissionManager = devicePermissionManager;
            _asyncProcessor = asyncProcessor;

            _uiRegistry = uiFactory.Create(null);
            _closeButtonUiRegistry = closeButtonUiFactory.Create(WindowTransform);
            _tickableManager.Add(this);
            
            // Must follow the registry creation, since it builds the view from _uiRegistry and
            // reads the close button from _closeButtonUiRegistry.
            InitializeApearance();
        }

        public override void Dispose()
        {
            _tickableManager.Remove(this);
            base.Dispose();
        }

        protected virtual void InitializeApearance()
        {
            _view = _uiRegistry.CreateView<View>();
            
            var cancelButton = _closeButtonUiRegistry.GetRoot<IMgButton>();
            // Anchors the close button at the top-right, shifted left by its own width plus 10.
            cancelButton.RectTransform.SetRect(
                HorzAnchor.Right, HorzEdge.Right,
                -cancelButton.RectTransform.rect.width - 10f);
            cancelButton.RectTransform.SetRect(
                VertAnchor.Top, VertEdge.Top, 0f);
            cancelButton.Events.ControlPress.Subscribe(OnCancelButtonClicked).AddTo(_disposables);

            // Both the window's close button and the view's cancel button close the popup with
            // false.
            _view.CancelButton.Events.ControlPress.Subscribe(OnCancelButtonClicked).AddTo(_disposables);
        }
        
        protected override void OnKeyPress(IMgKeyPressArgs args)
        {
            // Skips a key event already handled elsewhere; a cancel key is marked as used and then
            // closes the popup.
            if (args.IsUsed)
            {
                return;
            }

            if (args.IsCancelKey())
            {
                args.Use();
                OnCancelButtonClicked();
            }
        }

        public override void Show()
        {
            SetTitle(Title);
            
            // The target stays invisible until Tick first paints it, and the starting text shows
            // until the feed appears. The camera starts asynchronously, so base.Show runs before
            // the permission result arrives.
            _view.TargetImage.Color = Color.clear;
            _view.StartingText.gameObject.SetActive(true);
            _asyncProcessor.Process(StartCameraAsync());
            
            base.Show();
        }

        private async Task StartCameraAsync()
        {
            if (await _devicePermissionManager.RequestCamera("Camera permission is required for scanning QR codes"))        
            {
                // Subscribing before StartCamera matters because a Subject only delivers to
                // current subscribers, and an init result published earlier would be lost.
                _qrCameraController.DisableScanning();
                _qrCameraController.CameraInitializedStream.Subscribe(OnCameraInitialized).AddTo(_cameraDisposables);
                _qrCameraController.ResultStream.Subscribe(OnResultFound).AddTo(_cameraDisposables);
                _qrCameraController.StartCamera();
            }
            else
            {
                // On denied permission the camera is never started and the message replaces the
                // starting text.
                _view.StartingText.Text = "QR Scanner does not have access to camera";
            }
        }

        private void OnCancelButtonClicked()
        {
            Close(false);
        }

        private void OnResultFound(string value)
        {
            string result = value;
            if (_transform != null)
            {
                result = _transform(value);
            }
            
            // A transformed value that fails the validator is dropped, but _lastUpdate is still
            // refreshed below.
            if (_validate?.Invoke(result) ?? true)
            {
                _resultStream.OnNext(result);
            }
            
            _lastUpdate = DateTime.Now;
        }

        private void OnCameraInitialized(bool value)
        {
            if (!value)
            {
                // Shown when every device failed or the setup was cancelled.
                _view.StartingText.Text = "No Camera Detected";
                return;
            }
            
            var webCamTexture = _qrCameraController.Texture;
            if (webCamTexture != null)
            {
                if (!_adjusted)
                {
                    // MainPanel sizes are floats, so the ratios below are fractional. With the
                    // default 600x400 maximum and a larger panel, this gives 450 by 370. For a
                    // 1280x720 camera, widthRatio is about 2.844 and heightRatio about 1.946. The
                    // larger ratio, 2.844, is used so that both sides fit, giving a window of 450
                    // by about 253.
                    var renderWidth = Mathf.Min(MaximumSize.x, MainPanel.rect.width) - _xPadding;
                    var renderHeight = Mathf.Min(MaximumSize.y, MainPanel.rect.height) - _yPadding;
                    // On this path the method returns with _adjusted still false and the starting
                    // text still showing.
                    if (renderWidth < 1 || renderHeight < 1)
                    {
                        Log.Warn("QrScanner popup's width or height cannot be less than or equals to zero");
                        return;
                    }

                    var widthRatio = webCamTexture.width / renderWidth;
                    var heightRatio = webCamTexture.height / renderHeight;
                    var ratio = heightRatio > widthRatio ? heightRatio : widthRatio;
                    
                    var height = webCamTexture.height / ratio;
                    var width = webCamTexture.width / ratio;

                    WindowWidth = width;
                    WindowHeight = height;

                    _adjusted = true;
                    
                    // Converts the target rect from window units back to camera pixels, rounding
                    // up: a 200x200 target at ratio 2.844 gives a 569x569 crop. The controller
                    // then clamps it to the frame size.
                    var scanRect = _view.TargetImage.RectTransform.rect;
                    var crop = new Vector2Int(
                        Mathf.CeilToInt(scanRect.width * ratio),
                        Mathf.CeilToInt(scanRect.height * ratio));
                    
                    _qrCameraController.EnableScanning(crop);
                }

                _view.StartingText.gameObject.SetActive(false);

                var rawImage = _view.RenderImage;
                rawImage.Color = Color.white;
                rawImage.Texture = _qrCameraController.Texture;
            }
        }

        public override void Hide()
        {
            // Clearing first means that a false init, published when this StopCamera cancels a
            // pending setup, no longer reaches the popup.
            _cameraDisposables.Clear();
            _qrCameraController.StopCamera();

            base.Hide();
        }

        public void Tick()
        {
            // Does nothing until the camera texture exists.
            if (_qrCameraController.Texture == null)
            {
                return;
            }
            
            var color = Color.white;
            // The target turns red for one second after any decoded value while _resultValid is
            // false.
            if ((DateTime.Now - _lastUpdate).TotalSeconds < 1 && !_resultValid)
            {
                color = Color.red;
            }
            
            // PingPong(t, 1) rises from 0 to 1 and back every 2 seconds, so alpha cycles between
            // 0.2 and 1.0.
            var scanBrightness = 0.2f + 0.8f * Mathf.PingPong(Time.realtimeSinceStartup, 1);
            color.a = scanBrightness;
            _view.TargetImage.Color = color;
        }
    }
}
