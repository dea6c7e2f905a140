/*
 * Implements the content popup's drag handlers for motion controllers. A resize drag scales the
 * window from the movement of whichever controller holds its trigger, and a window drag parents
 * the canvas to that controller so it follows the hand until release. The right controller wins
 * when both triggers are down, and hiding the display undoes an active move drag before the base
 * hide runs.
 */
using ModestTree.Common;
using ModestTree.Dalrelor;
using ModestTree.Util;
using UnityEngine;
using Zenject;

namespace ModestTree.Mellevo.Explorer
{
	/// <summary>
	/// The manager that handles fullscreen popups for VR players.
	/// </summary>
	public class XrContentHandler : XrContentBaseHandler
	{
		private readonly ExplorerXrControllerHandler _controllerHandler;
		private Transform _cachedCanvasParent = null;
		private Transform _activeControllerTransform;
		private Vector3 _controllerStartPosition;
		private Vector2 _contentStartSize;
		private float _contentAspectRatio;
		private bool _isDraggingWindow;
		/// <summary>
		/// Canvas units per world unit of controller motion during a resize.
		/// </summary>
		private float _vrDragSensitivity = 3000;

		public XrContentHandler(
			MgCanvas vrContentWindowCanvas,
			IMtCamera camera,
			MenuActionHandler menuActionHandler,
			WorldContentWindow.Factory contentWindowFactory,
			ProductSceneSettings sceneSettings,
			AsyncProcessor asyncProcessor,
			IAssetManager assetManager,
			ExplorerXrControllerHandler controllerHandler)
			: base(vrContentWindowCanvas, camera, menuActionHandler, contentWindowFactory, sceneSettings, asyncProcessor, assetManager)
		{
			_controllerHandler = controllerHandler;
		}
		protected override void OnResizeDragStart(IMgDragStartArgs args)
		{
			if (args.IsUsed)
			{
				return;
			}
			// With no trigger held, the event is left unused for other handlers and no resize
			// starts.
			if (_controllerHandler.IsRightControllerTriggerDown.Value)
			{
				_activeControllerTransform = _controllerHandler.RightControllerRoot;
			}
			else if (_controllerHandler.IsLeftControllerTriggerDown.Value)
			{
				_activeControllerTransform = _controllerHandler.LeftControllerRoot;
			}
			else
			{
				return;
			}
			args.Use();
			_controllerStartPosition = _activeControllerTransform.position;
			_contentStartSize = _displayInfoWindow.View.RootPanel.RectTransform.sizeDelta;
			// The aspect ratio is height over width and is kept so that resizing preserves
			// proportions.
			_contentAspectRatio = _contentStartSize.y / _contentStartSize.x;
		}
		protected override void OnResizeDragTick(IMgDragTickArgs args)
		{
			if (_activeControllerTransform == null || _displayInfoWindow?.View == null)
			{
				return;
			}
			var currentPosition = _activeControllerTransform.position;
			// Controller motion since the drag start is projected onto the canvas plane and turned
			// into canvas-local x and y.
			var localDelta = Quaternion.Inverse(Quaternion.LookRotation(_canvasTransform.forward, _canvasTransform.up)) * Vector3.ProjectOnPlane(currentPosition - _controllerStartPosition, _canvasTransform.forward);
			var horzOffset = localDelta.x * _vrDragSensitivity;
			var vertOffset = -localDelta.y * _vrDragSensitivity;
			var possibleSizeFromHorz = _contentStartSize + new Vector2(horzOffset, horzOffset * _contentAspectRatio);
			var possibleSizeFromVert = _contentStartSize + new Vector2(vertOffset / _contentAspectRatio, vertOffset);
			// Each axis proposes a size that keeps the start aspect ratio, and the two are
			// averaged; moving down grows the window because y is negated. For example, from
			// 600x300 a move of 0.1 to the right gives 900x450 horizontally and 600x300
			// vertically, so the result is 750x375.
			var windowCanvasSize = (possibleSizeFromHorz + possibleSizeFromVert) / 2;
			ResizeContentCanvas(windowCanvasSize);
		}
		protected override void OnResizeDragEnd(IMgDragEndArgs args)
		{
			_activeControllerTransform = null;
		}

		protected override void OnWindowDragStart(IMgDragStartArgs args)
		{
			if (args.IsUsed)
			{
				return;
			}
			// The event is consumed before the trigger check, so a window drag with no trigger
			// held is still claimed but nothing moves.
			args.Use();
			if (_controllerHandler.IsRightControllerTriggerDown.Value)
			{
				_activeControllerTransform = _controllerHandler.RightControllerRoot;
			}
			else if (_controllerHandler.IsLeftControllerTriggerDown.Value)
			{
				_activeControllerTransform = _controllerHandler.LeftControllerRoot;
			}
			else
			{
				return;
			}
			_isDraggingWindow = true;
			_cachedCanvasParent = _canvasTransform.parent;
			// Parenting the canvas to the controller makes it follow the hand; StopWindowMoveDrag
			// restores the cached parent.
			_canvasTransform.SetParent(_activeControllerTransform);
		}

		protected override void OnWindowMoveDragEnd(IMgDragEndArgs args)
		{
			_activeControllerTransform = null;
			StopWindowMoveDrag();
		}

		protected override void OnHideDisplay()
		{
			// Restores the canvas parent before hiding so the canvas is not left attached to a
			// controller.
			if (_isDraggingWindow)
			{
				StopWindowMoveDrag();
			}

			_activeControllerTransform = null;
			base.OnHideDisplay();
		}

		private void StopWindowMoveDrag()
		{
			_isDraggingWindow = false;
			_canvasTransform.SetParent(_cachedCanvasParent);
		}
	}
}
