/*
 * Runs one QR scan session over the scanner popups supplied by PopupController. GetQrCode
 * registers and shows the popups, then starts the camera and a per-frame loop that tints each
 * popup's target image. It completes with the first accepted result, or with null when cancel is
 * pressed. Camera results reach OnResultFound, which applies the optional transform and validation
 * before emitting. OnCameraInitialized sizes each popup to the camera texture once per session and
 * tells the camera what region to scan. Initialize must run first so that the camera's streams are
 * subscribed; shared flags link the session, the frame loop and the camera callbacks.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using ModestTree.Common;
using ModestTree.Util;
using UniRx;
using UnityEngine;
using UnityEngine.UI;
using Zenject;
using Vector2Int = UnityEngine.Vector2Int;

namespace ModestTree.Mellevo.Explorer
{
    public class QrController : DisposableCollectorBase, IInitializable
    {
        /// <summary>
        /// Horizontal and vertical space taken off the popup's panel before the camera image is
        /// fitted into it.
        /// </summary>
        const int _xPadding = 150;
        const int _yPadding = 30;

        readonly DevicePermissionManager _devicePermissionManager;
        readonly QrCameraController _qrCameraController;
        readonly PopupController _popupController;
        readonly AsyncProcessor _asyncProcessor;

        readonly List<QrScannerPopup> _activeViews = new List<QrScannerPopup>();
        readonly Subject<string> _resultStream = new Subject<string>();
        readonly Subject _cancelStream = new Subject();

        DateTime _lastUpdate;
        /// <summary>
        /// Caps the area used for fitting; a panel larger than 1920 by 1080 is treated as that
        /// size.
        /// </summary>
        Vector2Int _maximumSize = new Vector2Int(1920, 1080);
        /// <summary>
        /// Optional hooks: when _transform is null the raw value is checked, and when _validate is
        /// null every value is accepted.
        /// </summary>
        Func<string, bool> _validate;
        Func<string, string> _transform;
        bool _scanning;

        /// <summary>
        /// Set once a popup has been sized for the current session; GetQrCode resets it so each
        /// session sizes again.
        /// </summary>
        bool _adjusted;
        bool _resultValid;

        public QrController(
            DevicePermissionManager devicePermissionManager,
            QrCameraController qrCameraController,
            PopupController popupController,
            AsyncProcessor asyncProcessor)
        {
            _devicePermissionManager = devicePermissionManager;
            _qrCameraController = qrCameraController;
            _popupController = popupController;
            _asyncProcessor = asyncProcessor;
        }

        public void Initialize()
        {
            _qrCameraController.CameraInitializedStream
                .Subscribe(OnCameraInitialized)
                .AddTo(this);

            _qrCameraController.ResultStream
                .Subscribe(OnResultFound)
                .AddTo(this);
        }

        public void RegisterView(QrScannerPopup view)
        {
            _activeViews.Add(view);

            // Cancel presses are forwarded to _cancelStream; the subscription ends with the view.
            view.OnCancelSubject.Subscribe(_ => OnCancelButtonClicked()).AddTo(view);
        }

        public void UnregisterView(QrScannerPopup view)
        {
            _activeViews.Remove(view);
        }

        /// <summary>
        /// Shows the scanner popups and scans the camera until a value is accepted; completes
        /// with that value, or null when the user cancels.
        /// </summary>
        public async Task<string> GetQrCode(CancellationToken token)
        {
            // These popups are registered here and unregistered and closed in the finally block,
            // whatever way the wait ends.
            var popups = _popupController.GetQrScannerPopups();
            foreach (var popup in popups)
            {
                RegisterView(popup);
                popup.Show();
            }

            // Both waits subscribe before the camera starts, since the subjects keep no past
            // values and an early result would otherwise be lost.
            var resultTask = _resultStream.Take(1).ToTask(token);
            var cancelTask = _cancelStream.Take(1).ToTask(token);

            _adjusted = false;
            _scanning = true;
            _qrCameraController.StartCamera();
            // The frame loop runs alongside the wait and ends when _scanning is cleared or the
            // token is cancelled.
            _asyncProcessor.Process(UpdateScanning(token));

            try
            {
                await Task.WhenAny(resultTask, cancelTask);
                // Cancelling the token makes WhenAny return as well, so this throws instead of
                // returning null.
                token.ThrowIfCancellationRequested();
                // A completed result task gives the scanned value; otherwise cancel finished first
                // and the session returns null.
                return resultTask.IsCompleted ? resultTask.Result : null;
            }
            finally
            {
                // Clearing the flag ends UpdateScanning at its next loop check.
                _scanning = false;
                _qrCameraController.DisableScanning();
                _qrCameraController.StopCamera();
                foreach (var popup in popups)
                {
                    UnregisterView(popup);
                    popup.Close(true);
                }
            }
        }

        // Give the user a visual cue of where we're doing QR recognition in the view
        async Task UpdateScanning(CancellationToken token)
        {
            while (_scanning)
            {
                await Awaiters.NextFrame;
                token.ThrowIfCancellationRequested();

                // Frames before the camera has a texture are skipped, leaving the target image
                // unchanged.
                if (_qrCameraController.Texture == null)
                {
                    continue;
                }

                var targetColor = Color.white;
                // The target stays red for one second after a result that failed validation, and
                // white otherwise.
                if ((DateTime.Now - _lastUpdate).TotalSeconds < 1
                    && !_resultValid)
                {
                    targetColor = Color.red;
                }

                // PingPong over a one-second range pulses the alpha between 0.2 and 1.0; at 1.5
                // seconds PingPong gives 0.5, so the alpha is 0.6.
                var alpha = 0.2f + 0.8f * Mathf.PingPong(Time.realtimeSinceStartup, 1f);
                targetColor.a = alpha;

                foreach (var activeView in _activeViews)
                {
                    activeView.Panel.TargetImage.Color = targetColor;
                }
            }
        }

        void OnCancelButtonClicked()
        {
            _cancelStream.OnNext(Unit.Default);
        }

        void OnResultFound(string value)
        {
            var verificationValue = value;

            if (_transform != null)
            {
                verificationValue = _transform(value);
            }

            // The flag is also read by the frame loop to choose the red tint.
            _resultValid = _validate?.Invoke(verificationValue) ?? true;
            if (_resultValid)
            {
                _resultStream.OnNext(verificationValue);
            }

            // The time is stamped for every result, valid or not, which starts the one-second tint
            // window.
            _lastUpdate = DateTime.Now;
        }

        void OnCameraInitialized(bool value)
        {
            // Without a camera, every popup shows the message, and no sizing or texture is
            // applied.
            if (!value)
            {
                foreach (var activeView in _activeViews)
                {
                    activeView.Panel.StartingText.gameObject.SetActive(true);
                    activeView.Panel.StartingText.Text = "No Camera Detected";
                }
                return;
            }

            var texture = _qrCameraController.Texture;

            if (texture != null)
            {
                if (!_adjusted)
                {
                    // When several popups fit, the last one processed decides the camera scan
                    // size.
                    Vector2Int? updatedCameraSize = null;

                    foreach (var activeView in _activeViews)
                    {
                        // For example, a 1200 by 800 panel gives maxW 1050 and maxH 770.
                        var maxW = Mathf.Min(_maximumSize.x, activeView.MainPanel.rect.width) - _xPadding;
                        var maxH = Mathf.Min(_maximumSize.y, activeView.MainPanel.rect.height) - _yPadding;

                        if (maxW < 1 || maxH < 1)
                        {
                            Log.Warn("QrScanner popup's width or height cannot be less than or equals to zero");
                            continue;
                        }

                        var widthRatio = texture.width / maxW;
                        var heightRatio = texture.height / maxH;

                        // The larger ratio is used so the image fits in both directions: a 1280 by
                        // 720 texture gives ratios of about 1.219 and 0.935, so the window becomes
                        // 1050 by about 591.
                        var relevantRatio = heightRatio > widthRatio ? heightRatio : widthRatio;

                        var heightAdjusted = texture.height / relevantRatio;
                        var widthAdjusted = texture.width / relevantRatio;

                        activeView.WindowWidth = widthAdjusted;
                        activeView.WindowHeight = heightAdjusted;

                        _adjusted = true;

                        var viewFrame = activeView.Panel.TargetImage.RectTransform.rect;

                        // The target image's share of the usable area is scaled up to texture
                        // pixels; a 525 by 385 target in that example requests 640 by 360.
                        var requestedWidth = Mathf.CeilToInt(viewFrame.width / maxW * texture.width);
                        var requestedHeight = Mathf.CeilToInt(viewFrame.height / maxH * texture.height);

                        updatedCameraSize = new Vector2Int(requestedWidth, requestedHeight);
                    }

                    // If no popup had room, _adjusted stays false, scanning is not enabled here,
                    // and the next initialization tries again.
                    if (updatedCameraSize.HasValue)
                    {
                        _qrCameraController.EnableScanning(updatedCameraSize.Value);
                    }
                }

                // Every popup hides the starting text and shows the live texture untinted, whether
                // or not sizing ran on this call.
                foreach (var activeView in _activeViews)
                {
                    activeView.Panel.StartingText.gameObject.SetActive(false);
                    activeView.Panel.RenderImage.Color = Color.white;
                    activeView.Panel.RenderImage.Texture = texture;
                }
            }
        }
    }
}
