/*
 * Turns touch or mouse input into pointer button states for the explorer viewport, and reports
 * whether the camera has moved enough to start a drag. On touch devices, the first touch is read
 * as a left button, or as a right button once it has been held still for a second. The reported
 * pointer position is always the viewport centre or a given override point, never the touch
 * position. Tick must run once per frame, after the camera moves, so that GetDragShouldStart
 * compares against the previous frame's pose.
 */
using ModestTree.Dalrelor;
using ModestTree.Dalrelor.Input;
using ModestTree.Util;
using UnityEngine;
using Zenject;

namespace ModestTree.Mellevo.Explorer
{
	public class ExplorerViewportMouseStateProvider : IMgPointerStateProvider, IMgDragProvider
	{
		/// <summary>
		/// Seconds a touch must stay within LongHoldMaxDistance before it counts as a right-button
		/// press.
		/// </summary>
		const float LongPressTimeInterval = 1.0f;
		const float LongHoldMaxDistance = 8.0f;

		readonly IMgViewport _viewport;
		readonly IMtCamera _camera;
		/// <summary>
		/// When set, this replaces the viewport-centre pointer position; UpdateOverrideCenter can
		/// change it later.
		/// </summary>
		Vector2? _overrideCenter;
		Vector3 _startPosition;
		float _longHoldElapsedTime;
		bool _rightMousePressed;
		/// <summary>
		/// Camera pose snapshot taken by Tick; GetDragShouldStart measures movement against it.
		/// </summary>
		Vector3 _previousPosition;
		Quaternion _previousRotation;

		public ExplorerViewportMouseStateProvider(
			IMgViewport viewport, Vector2? overrideCenter, IMtCamera camera)
		{
			_viewport = viewport;
			_overrideCenter = overrideCenter;
			_camera = camera;

			_previousPosition = _camera.Position;
			_previousRotation = _camera.Rotation;
		}

		public void Tick()
		{
			_previousPosition = _camera.Position;
			_previousRotation = _camera.Rotation;
		}

		public MgPointerState GetPointerState()
		{
			MgPointerButtonStates mgPointerButtonStates = MgPointerButtonStates.None;
			if (MtInput.TouchCount > 0)
			{
				var touch = MtInput.Touches[0];

				if (touch.phase == MtTouchPhase.Began)
				{
					mgPointerButtonStates = MgPointerButtonStates.LeftButton;
					_startPosition = touch.position;
					_longHoldElapsedTime = 0.0f;
					_rightMousePressed = false;
				}
				else if (touch.phase == MtTouchPhase.Ended || touch.phase == MtTouchPhase.Canceled)
				{
					mgPointerButtonStates = MgPointerButtonStates.None;
				}
				else
				{
					// At or above the interval, the hold is already decided, so the button chosen
					// earlier is reported again on every later frame.
					if (_longHoldElapsedTime >= LongPressTimeInterval)
					{
						if (_rightMousePressed)
						{
							mgPointerButtonStates = MgPointerButtonStates.RightButton;
						}
						else
						{
							mgPointerButtonStates = MgPointerButtonStates.LeftButton;
						}
					}
					else
					{
						_longHoldElapsedTime += Time.deltaTime;
						if (Vector2.Distance(touch.position, _startPosition) > LongHoldMaxDistance)
						{
							mgPointerButtonStates = MgPointerButtonStates.LeftButton;
							_rightMousePressed = false;
							// Moving more than 8 units marks the hold as resolved into a left
							// drag, so the check above keeps reporting LeftButton.
							_longHoldElapsedTime = LongPressTimeInterval;
						}
						else if (_longHoldElapsedTime > LongPressTimeInterval)
						{
							mgPointerButtonStates = MgPointerButtonStates.RightButton;
							_rightMousePressed = true;
						}
					}
				}
			}
			else
			{
				// With no touches, the real mouse buttons are used unchanged.
				mgPointerButtonStates = MgMouseStateProviderUtil.GetButtonStateFlags();
			}

			Vector2 position;

			if (_overrideCenter != null)
			{
				position = _overrideCenter.Value;
			}
			else
			{
				var rect = _viewport.RectTransform.GetWorldCornersRect();
				position = new Vector2(
					rect.width / 2.0f + rect.x,
					rect.height / 2.0f + rect.y);
			}

			return new MgPointerState(
				position,
				MtInput.MouseScrollDelta,
				mgPointerButtonStates,
				true);
		}

		public void UpdateOverrideCenter(Vector2? center)
		{
			_overrideCenter = center;
		}

		public bool GetDragShouldStart()
		{
			// A drag starts if the camera moved more than 0.01 units or turned more than 0.1
			// degrees since the last Tick.
			if (Vector3.Distance(_camera.Position, _previousPosition) > 0.01f)
			{
				return true;
			}

			if (Quaternion.Angle(_camera.Rotation, _previousRotation) > 0.1f)
			{
				return true;
			}

			return false;
		}
	}
}
