/*
 * Lets the right controller draw 3D shapes through the DrawManager. A trigger press aimed at a
 * non-UI hit starts a free stroke or a cloned shape and disables the right ray interactor. Tick
 * then adds points or stretches the shape each frame, and releasing the trigger completes it.
 * Changing the draw mode, colour, thickness or free-draw toggle completes any shape in progress, a
 * state change aborts it and clearing drops it, and each of these re-enables the interactor.
 * Shapes only start or update while both the permission flag and the free-draw flag are set.
 */
using System;
using ModestTree.Dalrelor;
using ModestTree.Dalrelor.Xr;
using UniRx;
using UnityEngine;
using Zenject;
using System.Linq;

namespace ModestTree.Mellevo.Explorer
{
	public class XrDrawHandler : DisposableCollectorBase, IInitializable, ITickable
	{
		private readonly ExplorerXrControllerHandler _controllerHandler;
		private readonly PermissionsManager _permissionsManager;
		private readonly IMgInputManager _inputManager;
		private readonly StateManager _stateManager;
		private readonly DrawManager _drawManager;
		private DrawMode _mode;
		private bool _enabled;
		private bool _freeDrawActive;
		private Vector3 _startPosition;
		/// <summary>
		/// Name of the shape cloned by BeginClonedShape in Shape mode.
		/// </summary>
		private string _currentBaseShape = "Arrow";
		private DrawShape _activeShape;

		public XrDrawHandler(
			ExplorerXrControllerHandler controllerHandler,
			PermissionsManager permissionsManager,
			IMgInputManager inputManager,
			StateManager stateManager,
			DrawManager drawManager)
		{
			_controllerHandler = controllerHandler;
			_permissionsManager = permissionsManager;
			_inputManager = inputManager;
			_stateManager = stateManager;
			_drawManager = drawManager;
		}
		public void Initialize()
		{
			_permissionsManager.DrawingEnabledStream.Subscribe(OnDrawingEnabledChanged).AddTo(this);
			_drawManager.ShapesCleardStream.Subscribe(_ => OnShapesCleared()).AddTo(this);
			_drawManager.LineThickness.Subscribe(OnLineThicknessChanged).AddTo(this);
			_drawManager.DrawMode.Subscribe(OnDrawModeChanged).AddTo(this);
			_drawManager.DrawColor.Subscribe(OnDrawColorChanged).AddTo(this);
			_drawManager.Enabled.Subscribe(OnFreeDrawChanged).AddTo(this);
			_controllerHandler.IsRightControllerTriggerDown.Subscribe(OnControllerTriggerPressed).AddTo(this);
			_stateManager.ActiveStateChangedStream.Subscribe(_ => OnStateChanged()).AddTo(this);
		}
		public void Tick()
		{
			// Nothing updates unless drawing is permitted, free draw is on and a shape is in
			// progress.
			if (!_freeDrawActive || !_enabled || _activeShape == null)
			{
				return;
			}
			var interactPosition = _controllerHandler.RightControllerInteractPoint.position;
			switch (_mode)
			{
				case DrawMode.AddPointsWhilePressed:
					// A point is added every frame, so stroke density follows the frame rate.
					_activeShape.AddPoint(interactPosition);
					break;
				case DrawMode.Shape:
					var updateRotation = _controllerHandler.RightControllerInteractPoint.up;
					// Shape mode re-fits the clone between the press point and the current point,
					// oriented by the controller's up vector.
					_activeShape.UpdateShapeAlignment(_startPosition, interactPosition, updateRotation);
					break;
			}
		}
		private void OnDrawingEnabledChanged(bool enabled)
		{
			_enabled = enabled;
		}
		private void OnStateChanged()
		{
			if (_activeShape != null)
			{
				// On a state change the shape is aborted instead of completed.
				_drawManager.AbortShape(_activeShape);
				_controllerHandler.RightNearFarInteractor.enabled = true;
			}
			_activeShape = null;
		}
		private void OnDrawModeChanged(DrawMode mode)
		{
			if (_activeShape != null)
			{
				// The shape is finished before the new mode is stored, because EndEditShape reads
				// _mode to choose how to complete it.
				EndEditShape();
			}
			_mode = mode;
		}
		private void OnDrawColorChanged(Color newValue)
		{
			if (_activeShape != null)
			{
				EndEditShape();
			}
		}
		private void OnLineThicknessChanged(float newValue)
		{
			if (_activeShape != null)
			{
				EndEditShape();
			}
		}
		private void OnShapesCleared()
		{
			if (_activeShape != null)
			{
				// Only the reference and the interactor are reset here; the shape is neither
				// completed nor aborted.
				_controllerHandler.RightNearFarInteractor.enabled = true;
			}
			_activeShape = null;
		}
		private void OnFreeDrawChanged(bool newValue)
		{
			_freeDrawActive = newValue;
			if (_activeShape != null)
			{
				EndEditShape();
			}
		}
		private void OnControllerTriggerPressed(bool newValue)
		{
			// Presses need both flags, but releases always pass, so a stroke can still finish
			// after drawing permission is turned off mid-stroke.
			if ((_freeDrawActive && _enabled) || !newValue)
			{
				if (newValue)
				{
					//        Initialize DrawShape and Disable Interactor if the hit is not on the UI layer
					var hitPointerId = _controllerHandler.RightNearFarInteractor.GetPointerId();
					// Only the first raycast hit counts. No hit, or a hit on the UI layer, starts
					// nothing and leaves the ray free for menus.
					var raycastResult = _inputManager.GetAllRaycastHits(hitPointerId).FirstOrDefault();
					if (raycastResult != null && raycastResult.gameObject.layer != LayerMask.NameToLayer("UI"))
					{
						var interactPosition = _controllerHandler.RightControllerInteractPoint.position;
						switch (_mode)
						{
							case DrawMode.AddPointsWhilePressed:
								// The ray interactor is turned off while drawing and turned back
								// on when the shape ends, is aborted or is cleared.
								_controllerHandler.RightNearFarInteractor.enabled = false;
								_activeShape = _drawManager.BeginFreeShape(interactPosition);
								_activeShape.AddPoint(interactPosition);
								break;
							case DrawMode.Shape:
								_controllerHandler.RightNearFarInteractor.enabled = false;
								_activeShape = _drawManager.BeginClonedShape(_currentBaseShape);
								_activeShape.PositionValue = interactPosition;
								// The press point is kept as the anchor that Tick stretches the
								// shape from.
								_startPosition = interactPosition;

								break;
						}
					}
				}
				if (newValue == false && _activeShape != null)
				{
					EndEditShape();
				}
			}
		}
		private void EndEditShape()
		{
			// Free strokes are simplified and converted to unit positions before completion.
			// Cloned shapes are completed first, and then their transform's final position and
			// rotation are stored back into their values.
			_controllerHandler.RightNearFarInteractor.enabled = true;
			switch (_mode)
			{
				case DrawMode.AddPointsWhilePressed:
					{
						//        Complete DrawShape object
						_activeShape.Simplify();
						_activeShape.ChangeToUnitPositions();
						_drawManager.CompleteShape(_activeShape);
						break;
					}
				case DrawMode.Shape:
					{
						_drawManager.CompleteShape(_activeShape);
						_activeShape.PositionValue = _activeShape.transform.position;
						_activeShape.RotationValue = _activeShape.transform.rotation;
						break;
					}
			}
			// The sphere is hidden in every mode before the reference is dropped.
			_activeShape.SphereVisible = false;
			//        Cleanup
			_activeShape = null;
		}
	}
}
