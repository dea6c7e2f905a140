/*
 * Shows info popups for VR players on a world-space canvas. When the menu raises a display-info
 * action, it hides any open popup and, if a file is set, loads the linked image or video through
 * the asset manager. It then fills, sizes and places the window in front of the camera. Initialize
 * must run before any action arrives, because it creates the collider and display window that
 * every later step uses. Hiding, closing and disposal release the load handles and window
 * subscriptions through HideWindows or Dispose, and subclasses supply drag and resize behaviour
 * through the abstract handlers wired in SetupWindowSubscriptions.
 */
using System;
using System.IO;
using ModestTree.Common;
using ModestTree.Util;
using UniRx;
using UnityEngine;
using Zenject;
using ModestTree.Dalrelor;
using Object = UnityEngine.Object;

namespace ModestTree.Mellevo.Explorer
{
	/// <summary>
	/// The manager that handles fullscreen popups for VR players.
	/// </summary>
	public abstract class XrContentBaseHandler : DisposableCollectorBase, IInitializable
	{
		private readonly MenuActionHandler _menuActionHandler;
		private readonly WorldContentWindow.Factory _contentWindowFactory;
		private readonly ProductSceneSettings _sceneSettings;
		private readonly AsyncProcessor _asyncProcessor;
		private readonly IAssetManager _assetManager;
		private readonly IMtCamera _camera;
		protected CompositeDisposable _contentWindowSubscriptions = new CompositeDisposable(); // Subscriptions to the content window's events
		protected MgCanvas _canvas;
		protected Transform _canvasTransform;
		protected DisplayInfoWindow _displayInfoWindow;
		private BoxCollider _collider; // Collider to prevent other raycasts from interacting with canvas while active
		private AssetHandle<Texture2D> _textureHandle; // Handle used to load and track texture status
		private AssetHandle<VideoLoadResult> _videoHandle; // Handle used to load and track video status
		private const float _displayDistance = 0.75f; // Distance from the camera
		public XrContentBaseHandler(
			MgCanvas vrContentWindowCanvas,
			IMtCamera camera,
			MenuActionHandler menuActionHandler,
			WorldContentWindow.Factory contentWindowFactory,
			ProductSceneSettings sceneSettings,
			AsyncProcessor asyncProcessor,
			IAssetManager assetManager)
		{
			_canvas = vrContentWindowCanvas;
			_camera = camera;
			_menuActionHandler = menuActionHandler;
			_contentWindowFactory = contentWindowFactory;
			_sceneSettings = sceneSettings;
			_asyncProcessor = asyncProcessor;
			_assetManager = assetManager;
		}

		/// <summary>
		/// Initialize Vr Content Window
		/// </summary>
		public void Initialize()
		{
			// The collider is sized in ResizeContentCanvas and stays disabled until a popup is
			// shown, so it only blocks raycasts while the canvas is visible.
			_collider = _canvas.GetOrAddComp<BoxCollider>();
			_collider.enabled = false;
			_canvasTransform = _canvas.transform;
			var contentWindow = _contentWindowFactory.Create(_canvas, _canvas.transform);
			_displayInfoWindow = new DisplayInfoWindow(_asyncProcessor, contentWindow);

			// Only DisplayInfo actions reach the handler, and both subscriptions last until
			// Dispose through AddTo(this).
			_menuActionHandler.ActionTriggeredStream
				.Where(action => action.Data.ActionType == ActionData.ActionTypes.DisplayInfo)
				.Subscribe(OnDisplayInfoActionTriggered)
				.AddTo(this);
			_menuActionHandler.HideDisplayStream.Subscribe(_ => OnHideDisplay()).AddTo(this);
		}
		public override void Dispose()
		{
			// The load handles are released before base.Dispose ends the stream subscriptions. The
			// null checks cover the case where nothing was loaded or HideWindows already cleared
			// the handles.
			_textureHandle?.Dispose();
			_videoHandle?.Dispose();
			base.Dispose();
		}
		protected virtual void SetupWindowSubscriptions(ContentWindow window)
		{
			// Clearing first drops the previous popup's subscriptions, so showing a popup again
			// does not stack duplicate close or drag handlers.
			_contentWindowSubscriptions.Clear();
			window.View.RootPanel.SetUseRaycastEvent(false);
			// Closing goes through the menu handler instead of hiding directly, so the
			// HideDisplayStream path runs, including any subclass OnHideDisplay override.
			window.CloseButtonPressedStream.Subscribe(_ => CloseContentWindow()).AddTo(_contentWindowSubscriptions);
			window.View.ScaleButton.Events.DragSourceStart.Subscribe(OnResizeDragStart).AddTo(_contentWindowSubscriptions);
			window.View.ScaleButton.Events.DragSourceTick.Subscribe(OnResizeDragTick).AddTo(_contentWindowSubscriptions);
			window.View.ScaleButton.Events.DragSourceEnd.Subscribe(OnResizeDragEnd).AddTo(_contentWindowSubscriptions);
			window.View.RootPanel.Events.DragSourceStart.Subscribe(OnWindowDragStart).AddTo(_contentWindowSubscriptions);
			window.View.RootPanel.Events.DragSourceEnd.Subscribe(OnWindowMoveDragEnd).AddTo(_contentWindowSubscriptions);
		}
		/// <summary>
		/// The canvas rect, window and collider all get the same width and height, so the
		/// raycast-blocking area matches what is drawn; the collider depth is fixed at 1. The root
		/// panel is re-laid out afterwards at the new size.
		/// </summary>
		protected void ResizeContentCanvas(Vector2 size)
		{
			_canvas.RectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, size.x);
			_canvas.RectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, size.y);
			_displayInfoWindow.Window.SetSize(size);
			_collider.size = new Vector3(size.x, size.y, 1);
			CenterContentOnWindow();
		}

		protected abstract void OnResizeDragStart(IMgDragStartArgs args);

		protected abstract void OnResizeDragTick(IMgDragTickArgs args);

		protected abstract void OnResizeDragEnd(IMgDragEndArgs args);

		protected abstract void OnWindowDragStart(IMgDragStartArgs args);

		protected abstract void OnWindowMoveDragEnd(IMgDragEndArgs args);

		protected virtual void OnHideDisplay()
		{
			HideWindows();
		}
		private void OnDisplayInfoActionTriggered(MenuActionHandler.InteractionInfo info)
		{
			// The condition reads as (!IsVrSelected) == true, so the handler leaves early when VR
			// selection is false.
			if (!_sceneSettings.Project.IsVrSelected == true)
			{
				return;
			}
			// Any open popup is hidden before anything else. As a result, in-world displays and
			// unsupported file types end with no popup open.
			HideWindows();
			// Ignore any display in world events.
			if (info.DisplayInWorld)
			{
				return;
			}
			var fileId = info.Data.MediaSettings?.FileId;
			// A missing or empty file id gives a text-only popup. Otherwise the file type picks
			// the loader, and types other than the three image kinds and Mp4 show nothing.
			if (fileId is {} notNullFileId && notNullFileId != Guid.Empty)
			{
				var fileType = _assetManager.FindEntry(fileId.Value)!.FileType;
				switch (fileType)
				{
					case MtFileTypes.ScalerImage:
					case MtFileTypes.Image:
					case MtFileTypes.Png:
						_textureHandle = _assetManager.Load<Texture2D>(fileId ?? Guid.Empty);
						// ShowInfo runs once the content arrives. These subscriptions are added to
						// the handle, which HideWindows disposes when the popup is replaced or
						// hidden.
						_textureHandle.LoadContentStream.Subscribe(x => ShowInfo(null, x, info)).AddTo(_textureHandle);
						_textureHandle.LoadExceptionStream.Subscribe(OnLoadError).AddTo(_textureHandle);
						break;
					case MtFileTypes.Mp4:
						_videoHandle = _assetManager.Load<VideoLoadResult>(fileId ?? Guid.Empty);
						_videoHandle.LoadContentStream.Subscribe(x => ShowInfo(x, null, info)).AddTo(_videoHandle);
						_videoHandle.LoadExceptionStream.Subscribe(OnLoadError).AddTo(_videoHandle);
						break;
				}
			}
			else
			{
				ShowInfo(null, null, info);
			}
		}
		private void HideWindows()
		{
			// The window is hidden, its subscriptions dropped and the loads released before the
			// collider and canvas are disabled. Nulling the handles keeps Dispose and later hides
			// from disposing them again.
			_displayInfoWindow.Hide();
			_contentWindowSubscriptions.Clear();
			_videoHandle?.Dispose();
			_textureHandle?.Dispose();

			_videoHandle = null;
			_textureHandle = null;

			_collider.enabled = false;
			_canvas.gameObject.SetActive(false);
		}

		/// <summary>
		/// Places the canvas 0.75 units along the camera's forward vector and turns it by the
		/// camera's yaw only, so it stays upright. For example, a camera at (0, 1.6, 0) facing +z
		/// gives a canvas at (0, 1.6, 0.75).
		/// </summary>
		private void ResetActiveWindowPosition()
		{
			var cameraTransform = _camera.GameObject.transform;
			var rotation = Quaternion.Euler(0, cameraTransform.rotation.eulerAngles.y, 0);
			_canvasTransform.SetPositionAndRotation(cameraTransform.position + (cameraTransform.forward * _displayDistance), rotation);
		}

		private void CloseContentWindow()
		{
			_menuActionHandler.HideDisplay();
		}

		private void CenterContentOnWindow()
		{
			var mediaViewerRoot = _displayInfoWindow.Window.View.RootPanel.RectTransform;
			var contentLocals = mediaViewerRoot.GetLocals();
			var width = contentLocals.GetRect().width;
			var height = contentLocals.GetRect().height;
			// Applies stretch anchoring with offset 0 from the bottom and left edges while keeping
			// the measured height and width.
			contentLocals.SetRect(VertAnchor.Stretch, VertEdge.Bottom, 0, height);
			contentLocals.SetRect(HorzAnchor.Stretch, HorzEdge.Left, 0, width);
			mediaViewerRoot.SetLocals(contentLocals);
		}
		private void ShowInfo(VideoLoadResult videoResult, Texture2D imageResult, MenuActionHandler.InteractionInfo interactionInfo)
		{
			Assert.That(interactionInfo.Data.ActionType == ActionData.ActionTypes.DisplayInfo, $"Action type '{interactionInfo.Data.ActionType}' encountered when DisplayInfo expected");
			Assert.That(videoResult == null || imageResult == null, "ShowInfo cannot have both video and image values");
			var action = interactionInfo.Data;
			var title = action.Title;
			var description = action.Description;
			// Sizing and alignment come first; then the canvas is moved in front of the camera,
			// activated and subscribed, all before any content is set.
			_displayInfoWindow.SetSizeAndAlignment(action.PopupWidth, action.PopupHeight, action.Alignment);
			ResetActiveWindowPosition();
			EnableCanvasAndSetupSubscriptions();
			if (action.PopupHeight != null || action.PopupWidth != null)
			{
				// When only one dimension is given, the other falls back to 600 wide or 300 high;
				// for example, PopupWidth 800 with no height gives 800 by 300. With neither given,
				// the canvas keeps its current size.
				ResizeContentCanvas(new Vector2(action.PopupWidth ?? 600, action.PopupHeight ?? 300));
			}
			if (videoResult != null)
			{
				// A video result with an empty URL is shown through its Image instead.
				if (!String.IsNullOrEmpty(videoResult.Url))
				{
					_displayInfoWindow.ShowVideo(videoResult.Url, action.MediaSettings, title, description);	
				}
				else
				{
					_displayInfoWindow.ShowImage(videoResult.Image, title, description);
				}
			}
			else if (imageResult != null)
			{
				_displayInfoWindow.ShowImage(imageResult, title, description);
			}
			else
			{
				_displayInfoWindow.ShowInfo(title, description);
			}
		}
		private void OnLoadError(Exception exception)
		{
			// Null exceptions are ignored; any other exception is logged and no popup appears.
			if (exception == null)
			{
				return;
			}
			Log.Error($"Error trying to load on-click popup: {exception.Message}");
		}
		/// <summary>
		/// Enables the blocking collider and the canvas, then rebinds window events through the
		/// virtual SetupWindowSubscriptions.
		/// </summary>
		private void EnableCanvasAndSetupSubscriptions()
		{
			_collider.enabled = true;
			_canvas.gameObject.SetActive(true);
			SetupWindowSubscriptions(_displayInfoWindow.Window);
		}
	}
}
