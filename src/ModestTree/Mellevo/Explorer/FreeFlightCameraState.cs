/*
 * Drives a free-flight camera from either mouse and keyboard or on-screen touch controls, selected
 * by UseKeyboardInput. OnEnter subscribes to the soft controller's touched stream and to viewport
 * changes. Each viewport change resubscribes to that viewport's drag and scroll events; right-drag
 * starts looking around, middle-drag starts panning, and the wheel zooms by changing the field of
 * view. Update then applies whichever of looking, panning, key movement or touch handling is
 * active for this frame. OnExit disposes both subscription groups, clears the drag flags and hides
 * the touch controls, so the state can be entered again cleanly.
 */
using System;
using Zenject;
using ModestTree;
using UnityEngine;
using ModestTree.Util;
using ModestTree.Dalrelor;
using ModestTree.Dalrelor.Input;
using UniRx;

namespace ModestTree.Mellevo.Explorer
{
	public class FreeFlightCameraState : State
	{
		readonly Settings _settings;
		readonly PlayerCamera _camera;
		readonly IMgInputManager _inputManager;
		readonly ExplorerViewport _explorerViewport;
		readonly IKeyInputProvider _keyInputProvider;
		readonly SoftControllerCameraInputProvider _inputProvider;

		IMgControlEvents _controlEvents;

		/// <summary>
		/// Yaw in degrees, built up from input and written back as the camera's Y Euler angle.
		/// </summary>
		float _rotationY;
		/// <summary>
		/// Pitch is stored negated: the camera's X Euler angle is -_rotationX's partner _rotationY.
		/// </summary>
		float _rotationX;
		bool _active;

		bool _isDragging;
		bool _isPanning;
		readonly DisposeGroup _subscriptions = new DisposeGroup();
		/// <summary>
		/// Kept separate from _subscriptions so that a viewport change can drop only the old
		/// viewport's event handlers.
		/// </summary>
		readonly DisposeGroup _viewportSubscriptions = new DisposeGroup();

		/// <summary>
		/// Per-axis multipliers: x scales strafing, y scales vertical movement, z scales forward
		/// movement.
		/// </summary>
		Vector3 _speedModifier = Vector3.one;
		Vector2 _sensitivityModifier = Vector2.one;
		Vector3 _touchSpeedModifier = Vector3.one;
		Vector2 _touchSensitivityModifier = Vector2.one;
		float _panSpeedModifier = 1f;

		bool _movementEnabled = true;
		bool _rotationEnabled = true;
		bool _zoomEnabled = true;
		bool _useKeyboardInput = true;
		bool _uiEnabled = true;

		[Inject]
		public FreeFlightCameraState(
			Settings settings,
			PlayerCamera camera,
			IMgInputManager inputManager,
			ExplorerViewport explorerViewport,
			IKeyInputProvider keyInputProvider,
			SoftControllerCameraInputProvider inputProvider)
		{
			_settings = settings;
			_camera = camera;
			_inputManager = inputManager;
			_explorerViewport = explorerViewport;
			_keyInputProvider = keyInputProvider;
			_inputProvider = inputProvider;
		}

		public bool Active { get { return _active; } }

		public bool UseKeyboardInput
		{
			get { return _useKeyboardInput; }
			set
			{
				_useKeyboardInput = value;
				UpdateUi();
			}
		}

		public bool MovementEnabled
		{
			get { return _movementEnabled; }
			set { _movementEnabled = value; }
		}

		public bool RotationEnabled
		{
			get { return _rotationEnabled; }
			set { _rotationEnabled = value; }
		}

		public bool ZoomEnabled
		{
			get { return _zoomEnabled; }
			set { _zoomEnabled = value; }
		}

		public bool UiEnabled
		{
			get { return _uiEnabled; }
			set { _uiEnabled = value; UpdateUi(); }
		}

		public Vector3 Speed { set { _speedModifier = value; } }
		public float PanSpeed { set { _panSpeedModifier = value; } }
		public Vector2 Sensitivity { set { _sensitivityModifier = value; } }
		public Vector3 TouchSpeed { set { _touchSpeedModifier = value; } }
		public Vector2 TouchSensitivity { set { _touchSensitivityModifier = value; } }

		public override void OnEnter()
		{
			_active = true;
			// UpdateUi does nothing while inactive, so any UI setting changed before entering is
			// applied here.
			UpdateUi();
			_inputProvider.ControlsTouchedStream.Subscribe(OnControlsTouched).AddTo(_subscriptions);
			_explorerViewport.ViewportProperty.AsObservable().Subscribe(OnViewportChanged).AddTo(_subscriptions);
		}

		public override void OnExit()
		{
			_subscriptions.Flush();
			_viewportSubscriptions.Flush();
			_controlEvents = null;
			_isPanning = false;
			_isDragging = false;
			_inputProvider.Hide();
			_active = false;
			base.OnExit();
		}

		public override void Update()
		{
			// Keyboard handling is skipped while input is paused, but the touch branch below runs
			// even when paused.
			if (_useKeyboardInput && !_inputManager.IsPaused)
			{
				if (_isPanning)
				{
					HandleCameraPanning();
				}

				if (_isDragging)
				{
					HandleMouseLook();
				}

				// Movement keys are ignored while a text field has focus, so typing does not fly
				// the camera.
				if (!(_inputManager.FocusedControl is IMgInputField))
				{
					HandleKeyMovement();
				}
			}
			else if (!_useKeyboardInput)
			{
				HandleTouchLook();
				HandleTouchMovement();
				HandleTouchZoom();
			}
		}

		void OnControlsTouched(bool touched)
		{
			if (touched)
			{
				_camera.MovementMode = PlayerCamera.MovementModes.Immediate;
				// Euler X is in the range 0 to 360. Looking up 30° gives 330, so _rotationY
				// becomes -330, and adding 360 below gives +30. Looking down 20° gives -20 with no
				// correction.
				_rotationY = -_camera.Rotation.eulerAngles.x;
				_rotationX = _camera.Rotation.eulerAngles.y;
				if (_camera.ForwardDirection.y > 0)
				{
					_rotationY += 360;
				}
			}
		}

		void OnViewportChanged(IMgViewport viewport)
		{
			// Drops handlers on the previous viewport so that events are not handled twice.
			_viewportSubscriptions.Flush();

			if (viewport != null)
			{
				_controlEvents = viewport.Events;
			}
			else
			{
				// With no viewport, events come from the input manager's fallback source instead.
				_controlEvents = _inputManager.FallbackEvents;
			}

			_controlEvents.DragSourceStart.Subscribe(OnDragStart).AddTo(_viewportSubscriptions);
			_controlEvents.DragSourceEnd.Subscribe(_ => OnDragEnd()).AddTo(_viewportSubscriptions);
			_controlEvents.ScrollEvent.Subscribe(OnMouseWheel).AddTo(_viewportSubscriptions);
		}

		void OnDragStart(IMgDragStartArgs args)
		{
			// A drag already consumed by another handler is left alone; Use marks this one as
			// consumed.
			if (args.IsUsed)
			{
				return;
			}

			if (_movementEnabled && args.Button == MouseButtons.Middle)
			{
				args.Use();
				_isPanning = true;
				_camera.MovementMode = PlayerCamera.MovementModes.Immediate;
			}
			else if (_rotationEnabled && args.Button == MouseButtons.Right)
			{
				args.Use();
				_isDragging = true;
				_camera.MovementMode = PlayerCamera.MovementModes.Immediate;
				_rotationY = -_camera.Rotation.eulerAngles.x;
				_rotationX = _camera.Rotation.eulerAngles.y;

				if (_camera.ForwardDirection.y > 0)
				{
					_rotationY += 360;
				}
			}
		}

		void OnDragEnd()
		{
			if (_isPanning)
			{
				_isPanning = false;
			}

			if (_isDragging)
			{
				_isDragging = false;
			}
		}

		void OnMouseWheel(IMgScrollArgs args)
		{
			if (_inputManager.IsPaused)
			{
				Assert.That(true, "Inputmanager is paused when these callbacks are happening");
			}

			if (_zoomEnabled && !args.IsUsed)
			{
				args.Use();
				var scroll = args.ScrollDelta;
				// A positive scroll narrows the field of view. For example, 60 - 1 × 2 = 58, then
				// clamped to the range MinFov to MaxFov (5 to 60 by default).
				var fov = _camera.FieldOfView - scroll.y * _settings.ZoomSpeed;
				_camera.MovementMode = PlayerCamera.MovementModes.Immediate;
				_camera.FieldOfView = Mathf.Clamp(fov, _settings.MinFov, _settings.MaxFov);
			}
		}

		void UpdateUi()
		{
			if (_active)
			{
				// The on-screen controls are shown only in touch mode with the UI enabled.
				if (_useKeyboardInput || !_uiEnabled)
				{
					_inputProvider.Hide();
				}
				else
				{
					_inputProvider.Show();
				}
			}
		}

		void HandleMouseLook()
		{
			Vector2 deltaMove = _keyInputProvider.GetMouseDelta();
			// Turning speed is scaled by FieldOfView / MaxFov, so when zoomed to 30° of 60° the
			// camera turns half as fast.
			_rotationX += deltaMove.x * _settings.SensitivityX * _sensitivityModifier.x * (_camera.FieldOfView / _settings.MaxFov);
			_rotationY += deltaMove.y * _settings.SensitivityY * _sensitivityModifier.y * (_camera.FieldOfView / _settings.MaxFov);
			_rotationY = MathHelper.ClampAngle(_rotationY, _settings.MinimumY, _settings.MaximumY);
			_camera.Rotation = Quaternion.Euler(new Vector3(-_rotationY, _rotationX, 0));
		}

		void HandleCameraPanning()
		{
			var panSpeed = GetPanSpeed();
			var mouseDelta = _keyInputProvider.GetMouseDelta();
			var move = _camera.UpDirection * panSpeed * mouseDelta.y + _camera.RightDirection * panSpeed * mouseDelta.x;
			// Subtracting the move shifts the camera opposite to the mouse delta along its own up
			// and right axes.
			_camera.Position -= move;
		}

		void HandleKeyMovement()
		{
			if (_keyInputProvider.MovingBack)
			{
				// Each held key adds its own step, so opposite keys held together cancel out.
				Move(-_camera.ForwardDirection, _speedModifier.z);
			}
			if (_keyInputProvider.MovingForward)
			{
				Move(_camera.ForwardDirection, _speedModifier.z);
			}
			if (_keyInputProvider.MovingDown)
			{
				Move(-_camera.UpDirection, _speedModifier.y);
			}
			if (_keyInputProvider.MovingUp)
			{
				Move(_camera.UpDirection, _speedModifier.y);
			}
			if (_keyInputProvider.StrafingRight)
			{
				Move(_camera.RightDirection, _speedModifier.x);
			}
			if (_keyInputProvider.StrafingLeft)
			{
				Move(-_camera.RightDirection, _speedModifier.x);
			}
		}

		void Move(Vector3 moveDir, float multiplier)
		{
			if (!_movementEnabled)
			{
				return;
			}

			// With defaults, 10 × 1, times 3 with Shift gives 30 units per second; Alt multiplies
			// by a further 0.25.
			var moveSpeed = _settings.MoveSpeed * multiplier;

			if (_keyInputProvider.MultiplySpeed)
			{
				moveSpeed *= _settings.ShiftMultiplier;
			}
			if (MtInput.IsAltDown)
			{
				moveSpeed *= _settings.AltMultiplier;
			}

			_camera.Position += moveDir * moveSpeed * Time.deltaTime;
		}

		float GetPanSpeed()
		{
			// Linear interpolation between the minimum and maximum pan speeds. For example,
			// FocusDistance 50.025 gives a percent of 0.5 and a speed of 0.001 + 0.5 × 0.499 =
			// 0.2505 before the modifier.
			return (_settings.MinPanSpeed + GetDistancePercent() * (_settings.MaxPanSpeed - _settings.MinPanSpeed)) * _panSpeedModifier;
		}

		float GetDistancePercent()
		{
			var result = (_camera.FocusDistance - _settings.MinZoomDistance) / (_settings.MaxZoomDistancePercent - _settings.MinZoomDistance);
			// Negative values are raised to 0, but there is no upper clamp, so distances beyond
			// MaxZoomDistancePercent push the pan speed above MaxPanSpeed.
			return Mathf.Max(0, result);
		}

		void HandleTouchLook()
		{
			Vector2 deltaMove = _inputProvider.GetMouseDelta();

			if (deltaMove == Vector2.zero)
			{
				return;
			}

			// Unlike mouse look, touch look is not scaled by the field of view.
			_rotationX += deltaMove.x * _settings.SensitivityX * _touchSensitivityModifier.x;
			_rotationY += deltaMove.y * _settings.SensitivityY * _touchSensitivityModifier.y;
			_rotationY = MathHelper.ClampAngle(_rotationY, _settings.MinimumY, _settings.MaximumY);
			_camera.Rotation = Quaternion.Euler(new Vector3(-_rotationY, _rotationX, 0));
		}

		void HandleTouchMovement()
		{
			if (_inputProvider.ForwardBackSpeed == 0 &&
			    _inputProvider.UpDownSpeed == 0 &&
			    _inputProvider.RightLeftSpeed == 0)
			{
				return;
			}

			// Each soft-control axis speed is applied along the matching camera axis, per second
			// of frame time.
			_camera.Position +=
				_camera.ForwardDirection * _inputProvider.ForwardBackSpeed * Time.deltaTime * _touchSpeedModifier.z +
				_camera.UpDirection * _inputProvider.UpDownSpeed * Time.deltaTime * _touchSpeedModifier.y +
				_camera.RightDirection * _inputProvider.RightLeftSpeed * Time.deltaTime * _touchSpeedModifier.x;
		}

		void HandleTouchZoom()
		{
			Vector2 deltaScroll = _inputProvider.GetMouseScrollDelta();

			if (deltaScroll == Vector2.zero)
			{
				return;
			}

			// Same zoom as the wheel, but the camera's movement mode is not changed here.
			var fov = _camera.FieldOfView - deltaScroll.y * _settings.ZoomSpeed;
			_camera.FieldOfView = Mathf.Clamp(fov, _settings.MinFov, _settings.MaxFov);
		}

		/// <summary>
		/// Serialized defaults; MinimumY and MaximumY bound the pitch in degrees, and MinFov and
		/// MaxFov bound the zoom.
		/// </summary>
		[Serializable]
		public class Settings
		{
			public float SensitivityX = .25f;
			public float SensitivityY = .25f;
			public float MinPanSpeed = .001f;
			public float MaxPanSpeed = .5f;
			public float MinZoomDistance = .05f;
			public float MaxZoomDistancePercent = 100f;
			public float MinimumY = -85F;
			public float MaximumY = 85F;
			public float MoveSpeed = 10f;
			public float ZoomSpeed = 2f;
			public float ShiftMultiplier = 3f;
			public float AltMultiplier = 0.25f;
			public int MinFov = 5;
			public int MaxFov = 60;
		}
	}
}
