/*
 * Starts a webcam and keeps scanning its frames for QR codes. InitializeCamera tries each device
 * in order until one sets up, then reports true or false on the init stream. On success it
 * launches ProcessWebcam, a per-frame loop that scans once more than 1000/_qrScanFrequency ms have
 * passed since the last scan. Each scan reads the raw pixels, optionally copies a centred crop
 * into a reused buffer, and decodes on a thread-pool task, publishing any non-null text on the
 * result stream. StartCamera and StopCamera share one cancellation token source, and cancelling it
 * ends both a pending setup and the scan loop.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using ModestTree.Common;
using ModestTree.Util;
using UniRx;
using UnityEngine;

namespace ModestTree.Mellevo
{
    public class QrCameraController : DisposableCollectorBase
    {
        private const bool DebugWithoutCamera = false;
        private const string DebugTexturePath = null;

        private readonly Subject<bool> _cameraInitStream = new Subject<bool>();
        private readonly Subject<string> _resultStream = new Subject<string>();
        
        private readonly IQrScanner _qrScanner;
        private readonly WebcamHelper _webcamHelper;
        private readonly AsyncProcessor _asyncProcessor;

        /// <summary>
        /// Created anew by each InitializeCamera and cancelled by StartCamera or StopCamera; its
        /// token goes to both the device setup and the scan loop.
        /// </summary>
        private CancellationTokenSource _scanningTokenSource;
        private bool _qrScanning;
        private bool _cameraStarted;
        private bool _cameraStarting;
        private DateTime _lastScan;
        /// <summary>
        /// Scans per second; the minimum gap is the integer 1000 / value ms, so 2 gives 500 ms. The
        /// value must be non-zero or the division throws.
        /// </summary>
        private int _qrScanFrequency = 2;
        /// <summary>
        /// Reused from frame to frame and reallocated only when the crop area changes size.
        /// </summary>
        private Color32[] _buffer;
        /// <summary>
        /// Null means the whole frame is decoded; EnableScanning sets it to a requested width and
        /// height in camera pixels.
        /// </summary>
        private Vector2Int? _crop;
        private Texture2D _debugTexture;

        public QrCameraController(IQrScanner qrScanner, WebcamHelper webcamHelper, AsyncProcessor asyncProcessor)
        {
            _qrScanner = qrScanner;
            _webcamHelper = webcamHelper;
            _asyncProcessor = asyncProcessor;
        }

        public override void Dispose()
        {
            _webcamHelper.Dispose();
            base.Dispose();
        }

        public IObservableRx<bool> CameraInitializedStream => _cameraInitStream;
        public IObservableRx<string> ResultStream => _resultStream;

        public Texture Texture => _webcamHelper.Texture;

        public void StartCamera()
        {
            // Blocks a second startup while one is pending; InitializeCamera clears
            // _cameraStarting when it finishes.
            Assert.That(!_cameraStarting);

            // Cancelling the previous token stops any running scan loop on its next frame before a
            // new loop is started.
            _scanningTokenSource?.Cancel();
            _scanningTokenSource = null;
            _cameraStarting = true;
            _asyncProcessor.Process(InitializeCamera());
        }

        public void StopCamera()
        {
            _scanningTokenSource?.Cancel();
            _scanningTokenSource = null;

            // Only closes the webcam texture when the helper has one.
            if (_webcamHelper.Texture != null)
            {
                _webcamHelper.CloseActiveWebcamTexture();
            }
        }

        public void EnableScanning(Vector2Int size)
        {
            _qrScanning = true;
            _crop = size;
        }

        public void DisableScanning()
        {
            _qrScanning = false;
        }

        /// <summary>
        /// For each device in turn, requests a 1280x720 texture at 24 fps. The first success plays
        /// the texture, publishes true, starts the scan loop with the same token and breaks. With
        /// no devices, or none that set up, the loop ends without success.
        /// </summary>
        private async Task InitializeCamera()
        {
            _cameraStarted = false;

            var devices = WebCamTexture.devices;
            _scanningTokenSource = new CancellationTokenSource();
            var token = _scanningTokenSource.Token;

            try
            {
                for (var i = 0; i < devices.Length; i++)
                {
                    var result = await _webcamHelper.SetupWebCamTexture(
                        devices[i].name,
                        token,
                        false,
                        1280, 720, 24,
                        2);
                    
                    if (result)
                    {
                        _webcamHelper.Play();
                        _cameraInitStream.OnNext(result);
                        _cameraStarted = result;
                        _asyncProcessor.Process(ProcessWebcam(token));
                        break;
                    }
                }
            }
            catch (OperationCanceledException)
            {
            }

            // Reached both after the loop and after a cancelled setup, so subscribers always get a
            // false when no camera started, and _cameraStarting is always reset.
            if (!_cameraStarted)
            {
                _cameraInitStream.OnNext(false);
            }

            _cameraStarting = false;
        }

        /// <summary>
        /// Runs until the token is cancelled; ThrowIfCancellationRequested ends the task by
        /// throwing OperationCanceledException, checked once per frame.
        /// </summary>
        private async Task ProcessWebcam(CancellationToken token)
        {
            while (true)
            {
                await Awaiters.NextFrame;
                token.ThrowIfCancellationRequested();

                if (_webcamHelper?.RawWebcamTexture == null)
                {
                    continue;
                }

                // Frame skipping, e.g. with a frequency of 2: a frame 400 ms after the last scan
                // is skipped, while one 510 ms after it is scanned.
                if ((DateTime.Now - _lastScan).TotalMilliseconds <= 1000 / _qrScanFrequency)
                {
                    continue;
                }

                _lastScan = DateTime.Now;

                // The crop indexing below treats this array as width*height pixels in row-major
                // order, using the dimensions of Texture.
                var colorData = _webcamHelper.RawWebcamTexture.GetPixels32();
                var width = _webcamHelper.Texture.width;
                var height = _webcamHelper.Texture.height;

                if (_crop.HasValue)
                {
                    // Clamping keeps the crop inside the frame, so each copied row stays in
                    // bounds.
                    var cropWidth = Mathf.Min(_crop.Value.x, width);
                    var cropHeight = Mathf.Min(_crop.Value.y, height);
                    // Centring example: for a 1280x720 frame and a 600x400 crop, offsetX = 640 -
                    // 300 = 340 and offsetY = 360 - 200 = 160. The cropWidth / 2 is integer
                    // division, so an odd width of 601 also gives 300.
                    var offsetX = Mathf.FloorToInt(0.5f * width - cropWidth / 2); 
                    var offsetY = Mathf.FloorToInt(0.5f * height - cropHeight / 2);

                    if (_buffer == null || _buffer.Length != cropWidth * cropHeight)
                    {
                        _buffer = new Color32[cropWidth * cropHeight];
                    }

                    for (int i = 0; i < cropHeight; i++)
                    {
                        // Row i of the buffer comes from source row i + offsetY, starting at
                        // column offsetX, for cropWidth pixels.
                        Array.Copy(colorData, (i + offsetY) * width + offsetX, _buffer, i * cropWidth, cropWidth);
                    }

                    width = cropWidth;
                    height = cropHeight;
                    colorData = _buffer;
                }

                // Decoding runs off the main thread. The loop awaits it before the next iteration,
                // so _buffer is never overwritten while a decode is still reading it.
                var value = await Task.Run(() => _qrScanner.Decode(colorData, width, height));

                // A null value means no code was found in this frame.
                if (value != null)
                {
                    _resultStream.OnNext(value);
                }
            }
        }
    }
}
