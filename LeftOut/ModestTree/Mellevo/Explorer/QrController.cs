/*
 * Runs a QR scan through popup views. StartQrScanning turns on the webcam and waits for the first
 * accepted scan result or a cancel press. Camera events and decoded results come from
 * QrCameraController through the subscriptions made in Initialize. OnCameraInitialized fits the
 * popups to the camera texture once and enables scanning at a size derived from the target image,
 * and OnResultFound transforms and validates each result before publishing it. While scanning, a
 * per-frame loop pulses the target image's alpha and tints it red for one second after a rejected
 * result.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using ModestTree.Common;
using ModestTree.DorriZa;
using ModestTree.Mellevo;
using UniRx;
using UnityEngine;
using Zenject;

namespace ModestTree.Mellevo.Explorer
{
	public class QrController : DisposableCollectorBase, IInitializable
	{
		/// <summary>
		/// Subtracted from the usable popup width and height when fitting the camera image.
		/// </summary>
		private const int _xPadding = 150;
		private const int _yPadding = 30;

		private readonly DevicePermissionManager _devicePermissionManager;
		private readonly QrCameraController _qrCameraController;
		private readonly PopupController _popupController;
		private readonly Util.AsyncProcessor _asyncProcessor;

		private readonly List<QrScannerPopup> _activeViews = new List<QrScannerPopup>();
		private readonly Subject<string> _resultStream = new Subject<string>();
		private readonly Subject _cancelStream = new Subject();

		private DateTime _lastUpdate;
		/// <summary>
		/// Upper bound on the area used for fitting, applied together with each view's own panel
		/// size.
		/// </summary>
		private Vector2Int _maximumSize = new Vector2Int(1920, 1080);
		/// <summary>
		/// Optional hooks: _transform rewrites a raw result and _validate decides whether to accept
		/// it; when they are null, the raw result is used and accepted.
		/// </summary>
		private Func<string, bool> _validate;
		private Func<string, string> _transform;
		private bool _scanning;
		/// <summary>
		/// Set after the first successful fitting, so popups are resized and scanning is enabled
		/// only once per controller.
		/// </summary>
		private bool _adjusted;
		private bool _resultValid;

		public QrController(
			DevicePermissionManager devicePermissionManager,
			QrCameraController qrCameraController,
			PopupController popupController,
			Util.AsyncProcessor asyncProcessor)
		{
			_devicePermissionManager = devicePermissionManager;
			_qrCameraController = qrCameraController;
			_popupController = popupController;
			_asyncProcessor = asyncProcessor;
		}

		public void Initialize()
		{
			_qrCameraController.CameraInitializedStream.Subscribe(OnCameraInitialized).AddTo(this);
			_qrCameraController.ResultStream.Subscribe(OnResultFound).AddTo(this);
		}

		public void RegisterView(QrScannerPopup view)
		{
			_activeViews.Add(view);

			// general button setup
			view.Panel.CancelButton.Events.ControlPress.Subscribe(OnCancelButtonClicked).AddTo(view);
			view.CloseButton.Events.ControlPress.Subscribe(OnCancelButtonClicked).AddTo(view);
		}

		public void UnregisterView(QrScannerPopup view)
		{
			_activeViews.Remove(view);
		}

		public async Task<string> StartQrScanning(CancellationToken token)
		{
			var completion = new TaskCompletionSource<string>();
			// Results are subscribed before scanning starts, so none published while the loop runs
			// is missed. Cancelling the popup ends the returned task with null, cancelling the token
			// ends it as cancelled.
			using (_resultStream.Subscribe(r => completion.TrySetResult(r)))
			using (_cancelStream.Subscribe(() => completion.TrySetResult(null)))
			using (token.Register(() => completion.TrySetCanceled()))
			{
				_scanning = true;
				try
				{
					await _qrCameraController.EnableWebcam(token);
					// The loop runs alongside the wait below and stops once _scanning is cleared
					// in the finally block.
					var scanTask = UpdateScanning(token);
					return await completion.Task;
				}
				finally
				{
					// Clearing the flag ends UpdateScanning at its next check, whether the task
					// ended with a result, null or cancellation.
					_scanning = false;
				}
			}
		}

		private async Task UpdateScanning(CancellationToken token)
		{
			while(_scanning)
			{
				// One pass per frame; the token is checked after each frame wait, so cancelling it
				// ends the loop with an exception.
				await Awaiters.NextFrame;

				token.ThrowIfCancellationRequested();
				if (_qrCameraController.Texture == null)
				{
					continue;
				}

				var color = Color.white;
				// The image turns red for up to one second after a rejected result; a later valid
				// result sets _resultValid and returns it to white.
				if ((DateTime.Now - _lastUpdate).TotalSeconds < 1.0 && !_resultValid)
				{
					color = Color.red;
				}

				// PingPong over one second swings between 0 and 1, so alpha pulses between 0.2 and
				// 1.0.
				var value = 0.2f + 0.8f * Mathf.PingPong(Time.realtimeSinceStartup, 1.0f);
				color.a = value;

				foreach (var view in _activeViews)
				{
					view.Panel.TargetImage.Color = color;
				}
			}
		}

		private void OnCancelButtonClicked()
		{
			_cancelStream.OnNext();
		}

		private void OnResultFound(string value)
		{
			var result = value;
			if(_transform != null)
			{
				result = _transform.Invoke(value);
			}

			// Without a validator, every result is accepted. The time is recorded for both
			// outcomes, but only a rejected result turns the target red.
			_resultValid = _validate?.Invoke(result) ?? true;
			if(_resultValid)
			{
				_resultStream.OnNext(result);
			}

			_lastUpdate = System.DateTime.Now;
		}

		private void OnCameraInitialized(bool value)
		{
			// A failed start leaves the starting text visible with a no-camera message and skips
			// fitting.
			if(value == false)
			{
				foreach (var view in _activeViews)
				{
					view.Panel.StartingText.gameObject.SetActive(true);
					view.Panel.StartingText.Text = "No Camera Detected";
				}
				return;
			}

			var texture = _qrCameraController.Texture;
			if(texture != null)
			{
				Vector2Int? targetSize = default;
				if(!_adjusted)
				{
					foreach (var view in _activeViews)
					{
						// Example: texture 1280x720 and panel 1000x800 give maxWidth 850 and
						// maxHeight 770, so widthRatio is about 1.506 and heightRatio about 0.935.
						var maxWidth = Mathf.Min(_maximumSize.x, view.MainPanel.rect.width) - _xPadding;
						var maxHeight = Mathf.Min(_maximumSize.y, view.MainPanel.rect.height) - _yPadding;
						if(maxWidth < 1 || maxHeight < 1)
						{
							Log.Warn("QrScanner popup's width or height cannot be less than or equals to zero");
							continue;
						}

						var widthRatio = texture.width / maxWidth;
						var heightRatio = texture.height / maxHeight;
						// The larger ratio is used so the image fits in both directions at the
						// same aspect; in the example the window becomes 850 by about 478.
						var ratio = heightRatio > widthRatio ? heightRatio : widthRatio;
						var totalHeight = texture.height / ratio;
						var totalWidth = texture.width / ratio;
						view.WindowWidth = totalWidth;
						view.WindowHeight = totalHeight;
						_adjusted = true;

						var rect = view.Panel.TargetImage.RectTransform.rect;
						// The target image's share of the fitted area is scaled into texture
						// pixels; for example, a 400x400 target gives ceil(602.35)=603 by
						// ceil(374.03)=375.
						var newWidth = Mathf.CeilToInt(rect.width / maxWidth * texture.width);
						var newHeight = Mathf.CeilToInt(rect.height / maxHeight * texture.height);
						targetSize = new Vector2Int(newWidth, newHeight);
					}

					// Uses the size from the last view that passed the size check; if none passed,
					// _adjusted stays false, so a later call tries again.
					if(targetSize is Vector2Int size)
					{
						_qrCameraController.EnableScanning(size);
					}
				}
				// Every view gets the texture each time the camera initializes, even after fitting
				// is done.
				foreach (var view in _activeViews)
				{
					view.Panel.StartingText.gameObject.SetActive(false);
					view.Panel.RenderImage.Color = Color.white;
					view.Panel.RenderImage.Texture = texture;
				}
			}
		}
	}
}
