/*
 * Runs a first-person camera that stands on objects tagged VrTeleport, found by casting a ray
 * straight down, and drives it with either keyboard and mouse or on-screen touch controls. OnEnter
 * saves the input manager's current pointer provider, subscribes to the touch-control, OnGUI and
 * viewport streams, and sets the cursor state. OnExit undoes all of this. Each Update takes a
 * single input path, chosen from the input-mode and rotation flags and the camera's transition
 * state. Yaw and pitch build up in _rotationX and _rotationY, and every placement goes through
 * TrySetPosition. Locking the cursor swaps the input manager's pointer and drag providers between
 * the saved original and an ExplorerViewportMouseStateProvider.
 */
using System;
using ModestTree.Dalrelor;
using ModestTree.Dalrelor.Input;
using ModestTree.Util;
using UniRx;
using UnityEngine;
using UnityEngine.AI;
using Zenject;

namespace ModestTree.Mellevo.Explorer
{
    public class NavMeshCameraState : State
    {
        private readonly UnityEventManager _unityEventManager;
        private readonly ExplorerViewport _explorerViewport;
        private readonly NavMeshManager _navMeshManager;
        private readonly IMgInputManager _inputManager;
        private readonly SceneManager _sceneManager;
        private readonly IPlayerUi _playerUi;
        private readonly Settings _settings;
        private readonly PlayerCamera _camera;
        private readonly IKeyInputProvider _keyInputProvider;
        private readonly SoftControllerCameraInputProvider _inputProvider;
        /// <summary>
        /// Built when the viewport changes or in OverrideViewportCenter. It is installed as the
        /// pointer and drag provider while the cursor is locked, and it is ticked at the start of
        /// every Update.
        /// </summary>
        private ExplorerViewportMouseStateProvider _viewportProvider;
        /// <summary>
        /// Captured on entry and put back whenever the cursor unlocks, touch mode is chosen or the
        /// state exits.
        /// </summary>
        private IMgPointerStateProvider _originalProvider;

        private NavMeshQueryFilter _navMeshFilter;

        /// <summary>
        /// Holds the subscriptions for one enter/exit span. _viewportSubscriptions holds only the
        /// current viewport's pointer-down subscription and is flushed on each viewport change.
        /// </summary>
        private readonly DisposeGroup _subscriptions = new DisposeGroup();
        private readonly DisposeGroup _viewportSubscriptions = new DisposeGroup();

        /// <summary>
        /// Mirrors whether this state has locked the cursor. It is set in UpdateCursorLockState and
        /// cleared on exit.
        /// </summary>
        private readonly ReactiveProperty<bool> _isCursorLocked = new ReactiveProperty<bool>();
        /// <summary>
        /// The x component scales strafing and the z component scales forward/back movement. The
        /// touch modifiers below work the same way for touch input.
        /// </summary>
        private Vector3 _speedModifier = Vector3.one;
        private Vector2 _sensitivityModifier = Vector2.one;
        private Vector3 _touchSpeedModifier = Vector3.one;
        private Vector2 _touchSensitivityModifier = Vector2.one;
        /// <summary>
        /// When set, the crosshair is drawn at this point and viewport providers are built around
        /// it rather than around a viewport.
        /// </summary>
        private Vector2? _overrideCenter;
        private bool _movementEnabled = true;
        private bool _rotationEnabled = true;
        /// <summary>
        /// The rotation flag as Update last saw it. A frame in which the flag changed is used only
        /// to record the change, and no input is handled.
        /// </summary>
        private bool _previousRotationEnabled = true;
        private bool _zoomEnabled = true;
        private bool _useKeyboardInput = true;
        private bool _uiEnabled = true;
        /// <summary>
        /// Pitch in degrees, negated into the Euler x angle. _rotationX is yaw, used as the Euler y
        /// angle.
        /// </summary>
        private float _rotationY;
        private float _rotationX;
        private bool _active;
        private bool _touchStarted;
        /// <summary>
        /// Stays false until a downward ray finds floor under the camera. Keyboard and touch
        /// movement both wait on it.
        /// </summary>
        private bool _foundPosition;
        /// <summary>
        /// Picks crouch height over standing height when TrySetPosition places the camera.
        /// </summary>
        private bool _isCrouching;

        [Inject]
        public NavMeshCameraState(
            UnityEventManager unityEventManager,
            ExplorerViewport explorerViewport,
            NavMeshManager navMeshManager,
            IMgInputManager inputManager,
            SceneManager sceneManager,
            IPlayerUi playerUi,
            Settings settings,
            PlayerCamera camera,
            IKeyInputProvider keyInputProvider,
            SoftControllerCameraInputProvider inputProvider)
        {
            _unityEventManager = unityEventManager;
            _explorerViewport = explorerViewport;
            _navMeshManager = navMeshManager;
            _inputManager = inputManager;
            _sceneManager = sceneManager;
            _playerUi = playerUi;
            _settings = settings;
            _camera = camera;
            _keyInputProvider = keyInputProvider;
            _inputProvider = inputProvider;
        }

        public bool Active
        {
            get { return _active; }
        }

        public bool UseKeyboardInput
        {
            get { return _useKeyboardInput; }
            // Switching the input mode shows or hides the touch controls and re-evaluates the
            // cursor lock. Both calls do nothing while the state is inactive.
            set
            {
                _useKeyboardInput = value;
                UpdateUi();
                UpdateCursorLockState();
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
            set
            {
                // Only a real change swaps cursor and providers. Repeated sets therefore don't
                // recapture the accumulated angles.
                if (_rotationEnabled != value)
                {
                    _rotationEnabled = value;
                    UpdateCursorLockState();
                }
            }
        }

        public bool ZoomEnabled
        {
            get { return _zoomEnabled; }
            set { _zoomEnabled = value; }
        }

        public bool UiEnabled
        {
            get { return _uiEnabled; }
            set { _uiEnabled = value;
                UpdateUi(); }
        }

        public Vector3 Speed
        {
            set { _speedModifier = value; }
        }

        public Vector2 Sensitivity
        {
            set { _sensitivityModifier = value; }
        }

        public Vector3 TouchSpeed
        {
            set { _touchSpeedModifier = value; }
        }

        public Vector2 TouchSensitivity
        {
            set { _touchSensitivityModifier = value; }
        }

        public IReadOnlyReactiveProperty<bool> IsCursorLocked
        {
            get { return _isCursorLocked; }
        }

        public override void OnEnter()
        {
            // Must be read before UpdateCursorLockState, which may replace the pointer provider
            // and later restores this one.
            _originalProvider = _inputManager.GetPointerProvider();
            // Set before UpdateUi and UpdateCursorLockState, because both return early while
            // inactive.
            _active = true;
            // The state starts with rotation off and the cursor free. A click in the viewport
            // (OnViewportMouseDown) turns rotation on.
            _rotationEnabled = false;
            _foundPosition = false;
            _isCrouching = false;
            UpdateUi();
            _navMeshFilter = new NavMeshQueryFilter
            {
                agentTypeID = _navMeshManager.NavMeshAgentId,
                areaMask = NavMesh.AllAreas,
            };
            UpdateCursorLockState();
            _inputProvider.ControlsTouchedStream.Subscribe(OnControlsTouched)
                .AddTo(_subscriptions);
            _unityEventManager.OnGuiStream.Subscribe(OnGui).AddTo(_subscriptions);
            _explorerViewport.ViewportProperty.Subscribe(OnViewportChanged).AddTo(_subscriptions);
        }

        public override void OnExit()
        {
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
            _isCursorLocked.Value = false;
            _isCrouching = false;
            // The original provider is restored only if this state's provider is still installed,
            // so a provider set elsewhere in the meantime is left in place.
            if (_viewportProvider != null && _inputManager.GetPointerProvider() == _viewportProvider)
            {
                _inputManager.OverridePointerStateProvider(_originalProvider);
                _inputManager.OverrideDragProvider(null);
            }

            _viewportSubscriptions.Flush();
            _subscriptions.Flush();
            _sceneManager.SetInteractive(true);
            _inputProvider.Hide();
            // Flags go back to their defaults. OnEnter turns rotation off again on the next entry.
            _movementEnabled = true;
            _rotationEnabled = true;
            _active = false;
            _viewportProvider = null;
            base.OnExit();
        }

        public override void Update()
        {
            _viewportProvider?.Tick();
            // Escape always turns rotation off. On WebGL outside the editor, an unlocked cursor
            // while rotation is on does the same, so the flag follows the real cursor.
            if (MtInput.WasKeyPressed(KeyCode.Escape)
                || (UnityPlatformHelper.IsWebGL && !UnityPlatformHelper.IsEditor && Cursor.lockState == CursorLockMode.None && RotationEnabled))
            {
                RotationEnabled = false;
            }

            // The first frame that finds floor under the camera, at unlimited distance, snaps the
            // camera there with no transition.
            if (!_foundPosition && TrySetPosition(_camera.Position, float.MaxValue))
            {
                _camera.MovementMode = PlayerCamera.MovementModes.Immediate;
                _camera.SyncImmediate();
                _foundPosition = true;
            }

            // These branches are exclusive, so at most one input path runs per frame.
            if (_previousRotationEnabled != _rotationEnabled)
            {
                _previousRotationEnabled = _rotationEnabled;
            }
            else if (!_camera.IsTransitioning && _camera.MovementMode == PlayerCamera.MovementModes.None)
            {
                // With no transition and movement mode None, the frame only reapplies the lock
                // state. If the cursor locks, the mode becomes Immediate and input is handled from
                // the next frame.
                UpdateCursorLockState();
            }
            else if (_useKeyboardInput && !_inputManager.IsPaused && _rotationEnabled)
            {
                if (_rotationEnabled && MtInput.WasKeyPressed(KeyCode.Space))
                {
                    // Space toggles crouch and places the camera at the new height straight away.
                    _isCrouching = !_isCrouching;
                    TrySetPosition(_camera.Position, float.MaxValue);
                }

                if (_camera.IsTransitioning)
                {
                    // Any mouse or movement input cancels a running camera transition. Clearing
                    // _foundPosition forces the camera to be re-grounded. Clearing
                    // _previousRotationEnabled makes the next frame skip input while the angles
                    // settle.
                    if (_keyInputProvider.GetMouseDelta() != Vector2.zero ||
                        _keyInputProvider.MovingBack ||
                        _keyInputProvider.MovingForward ||
                        _keyInputProvider.MovingUp ||
                        _keyInputProvider.MovingDown)
                    {
                        _camera.MovementMode = PlayerCamera.MovementModes.Immediate;
                        _camera.SyncImmediate();
                        _foundPosition = false;
                        _previousRotationEnabled = false;
                        // Recaptures pitch and yaw from the camera, as in UpdateCursorLockState,
                        // so looking resumes from the post-transition view.
                        _rotationY = -_camera.Rotation.eulerAngles.x;
                        _rotationX = _camera.Rotation.eulerAngles.y;
                        if (_camera.ForwardDirection.y > 0)
                        {
                            _rotationY += 360;
                        }
                    }
                    else
                    {
                        // With no input, the camera is kept on the floor beneath wherever the
                        // transition is carrying it.
                        TrySetPosition(_camera.Position, float.MaxValue);
                    }
                }
                else
                {
                    if (_rotationEnabled)
                    {
                        HandleMouseLook();
                    }

                    if (_zoomEnabled)
                    {
                        HandleMouseZoom();
                    }

                    if (_movementEnabled && _foundPosition)
                    {
                        HandleKeyMovement();
                    }
                }
            }
            else if (!_useKeyboardInput && _touchStarted)
            {
                // Touch look and zoom run whenever a control is held, and movement waits until the
                // camera is grounded.
                HandleTouchLook();
                HandleTouchZoom();
                if (_foundPosition)
                {
                    HandleTouchMovement();
                }
            }
            else if (_camera.IsTransitioning)
            {
                // In any other state, a transition is still followed down onto the floor.
                TrySetPosition(_camera.Position, float.MaxValue);
            }
        }

        public void OverrideViewportCenter(Vector2 center)
        {
            // If a provider already exists it is updated in place. A newly built one has no
            // viewport and reaches the input manager the next time the cursor locks.
            _overrideCenter = center;
            if (_viewportProvider == null)
            {
                _viewportProvider = new ExplorerViewportMouseStateProvider(null, _overrideCenter, _camera);
            }
            else
            {
                _viewportProvider.UpdateOverrideCenter(center);
            }
        }

        private void UpdateCursorLockState()
        {
            if (!_active)
            {
                return;
            }

            if (!_useKeyboardInput)
            {
                // Touch mode always frees the cursor and hands the pointer back to the original
                // provider.
                Cursor.lockState = CursorLockMode.None;
                Cursor.visible = true;
                _isCursorLocked.Value = false;
                _sceneManager.SetInteractive(true);
                _inputManager.OverridePointerStateProvider(_originalProvider);
                _inputManager.OverrideDragProvider(null);
                return;
            }

            // In keyboard mode the lock follows rotation: rotation on gives a locked, hidden
            // cursor, and rotation off gives a free, visible one.
            Cursor.lockState = _rotationEnabled ? CursorLockMode.Locked : CursorLockMode.None;
            Cursor.visible = !_rotationEnabled;
            _isCursorLocked.Value = _rotationEnabled;
            _sceneManager.SetInteractive(_rotationEnabled);

            if (Cursor.lockState == CursorLockMode.Locked)
            {
                _inputManager.OverridePointerStateProvider(_viewportProvider);
                _inputManager.OverrideDragProvider(_viewportProvider);
                _camera.MovementMode = PlayerCamera.MovementModes.Immediate;
                // eulerAngles.x lies in 0..360. Looking up 20° gives 340, so _rotationY is -340,
                // and since forward points up, 360 is added to give 20. Looking down 20° gives 20,
                // and _rotationY becomes -20.
                _rotationY = -_camera.Rotation.eulerAngles.x;
                _rotationX = _camera.Rotation.eulerAngles.y;
                if (_camera.ForwardDirection.y > 0)
                {
                    _rotationY += 360;
                }
            }
            else
            {
                _inputManager.OverridePointerStateProvider(_originalProvider);
                _inputManager.OverrideDragProvider(null);
            }
        }

        private void OnViewportChanged(IMgViewport viewport)
        {
            // Drops the pointer-down subscription to the previous viewport before subscribing to
            // the new one.
            _viewportSubscriptions.Flush();
            if (viewport != null)
            {
                viewport.Events.PointerDown.Subscribe(OnViewportMouseDown).AddTo(_viewportSubscriptions);
            }

            // An override center takes precedence. The existing provider is kept, and a new one is
            // built only if there is none.
            if (_overrideCenter.HasValue)
            {
                if (_viewportProvider == null)
                {
                    _viewportProvider = new ExplorerViewportMouseStateProvider(null, _overrideCenter, _camera);
                }
                return;
            }

            // The old provider is uninstalled before it is replaced, so the input manager does not
            // keep a provider for a viewport that has gone. The new provider is installed when the
            // cursor next locks.
            if (_viewportProvider != null && _inputManager.GetPointerProvider() == _viewportProvider)
            {
                _inputManager.OverridePointerStateProvider(_originalProvider);
                _inputManager.OverrideDragProvider(null);
                _viewportProvider = null;
            }
            if (viewport != null)
            {
                _viewportProvider = new ExplorerViewportMouseStateProvider(viewport, null, _camera);
            }
        }

        private void OnViewportMouseDown(IMgPointerDownArgs args)
        {
            if (!_active)
            {
                return;
            }
            if(!RotationEnabled)
            {
                // Goes through the property setter, so turning rotation on also locks the cursor
                // and installs the viewport provider.
                RotationEnabled = true;
            }
        }

        private void OnControlsTouched(bool touched)
        {
            // Pressing a touch control recaptures the angles, in the same way as
            // UpdateCursorLockState, so touch look continues from the current orientation.
            _touchStarted = touched;
            if (touched)
            {
                _camera.MovementMode = PlayerCamera.MovementModes.Immediate;
                _rotationY = -_camera.Rotation.eulerAngles.x;
                _rotationX = _camera.Rotation.eulerAngles.y;
                if (_camera.ForwardDirection.y > 0)
                {
                    _rotationY += 360;
                }
            }
        }

        private void OnGui()
        {
            // Draws only while this state holds the cursor locked, so the crosshair marks the look
            // point.
            if (_active && Cursor.lockState == CursorLockMode.Locked)
            {
                Vector2 pos;
                if (_overrideCenter.HasValue)
                {
                    pos = _overrideCenter.Value;
                    // IMGUI measures y from the top while screen points measure it from the
                    // bottom. For example, with Screen.height 1080, y 300 becomes 780, minus half
                    // the crosshair height.
                    pos.y = Screen.height - pos.y;
                    pos.x -= _settings.Crosshair.width / 2.0f;
                    pos.y -= _settings.Crosshair.height / 2.0f;
                }
                else
                {
                    var root = _playerUi.Root.GetWorldCornersRect();
                    // Converts the UI root's bottom-based y to top-based. The crosshair is then
                    // centred: a root 800 wide at x 100 with a 32-wide crosshair gives x = 384 +
                    // 100 = 484.
                    var flip = Screen.height - root.height - root.y;
                    pos = new Vector2((root.width - _settings.Crosshair.width) / 2.0f + root.x,
                        (root.height - _settings.Crosshair.height) / 2.0f + flip);
                }

                GUI.DrawTexture(new Rect(pos.x, pos.y, _settings.Crosshair.width, _settings.Crosshair.height),
                    _settings.Crosshair);
            }
        }

        private void UpdateUi()
        {
            if (!_active)
            {
                return;
            }
            // Touch controls are shown only in touch mode with the UI enabled, and are hidden
            // otherwise.
            if (!_useKeyboardInput && _uiEnabled)
            {
                _inputProvider.Show();
            }
            else
            {
                _inputProvider.Hide();
            }
        }

        private void HandleMouseLook()
        {
            var mouseDelta = _keyInputProvider.GetMouseDelta();

            if (mouseDelta == Vector2.zero)
            {
                return;
            }

            // Sensitivity is scaled by FOV/MaxFov, so zooming in slows turning. At FOV 30 with
            // MaxFov 60, turning runs at half speed.
            _rotationX += mouseDelta.x * _settings.SensitivityX * _sensitivityModifier.x * (_camera.FieldOfView / _settings.MaxFov);
            _rotationY += mouseDelta.y * _settings.SensitivityY * _sensitivityModifier.y * (_camera.FieldOfView / _settings.MaxFov);
            // Pitch is clamped to MinimumY..MaximumY, which is -85..85 by default.
            _rotationY = MathHelper.ClampAngle(_rotationY, _settings.MinimumY, _settings.MaximumY);

            // Roll is always zero.
            _camera.Rotation = Quaternion.Euler(new Vector3(-_rotationY, _rotationX, 0));
        }

        private void HandleMouseZoom()
        {
            var delta = _keyInputProvider.GetMouseScrollDelta();
            if (delta == Vector2.zero)
            {
                return;
            }

            // Scrolling up narrows the view. For example, FOV 60, scroll 1 and ZoomSpeed 2 give
            // 58, clamped to MinFov..MaxFov.
            var fov = _camera.FieldOfView - (delta.y * _settings.ZoomSpeed);
            _camera.FieldOfView = Mathf.Clamp(fov, _settings.MinFov, _settings.MaxFov);
        }

        private void HandleKeyMovement()
        {
            if (_keyInputProvider.MovingBack)
            {
                // Forward and back are flattened to the horizontal and renormalised, so the look
                // pitch doesn't change walking speed. Looking straight down gives a zero vector,
                // so no step is taken.
                var moveDir = _camera.ForwardDirection;
                moveDir.y = 0;
                Move(-moveDir.normalized, _speedModifier.z);
            }
            if (_keyInputProvider.MovingForward)
            {
                var moveDir = _camera.ForwardDirection;
                moveDir.y = 0;
                Move(moveDir.normalized, _speedModifier.z);
            }
            if (_keyInputProvider.StrafingRight)
            {
                // Strafing uses RightDirection as it is, without flattening.
                Move(_camera.RightDirection, _speedModifier.x);
            }
            if (_keyInputProvider.StrafingLeft)
            {
                Move(-_camera.RightDirection, _speedModifier.x);
            }
        }

        private void Move(Vector3 moveDir, float multiplier)
        {
            // Speed multipliers stack. With MoveSpeed 10, Shift 3 and Alt 0.25, the speed is 10 ×
            // 3 × 0.25 = 7.5 units per second, then scaled by the frame time.
            var moveSpeed = _settings.MoveSpeed * multiplier;
            if (_keyInputProvider.MultiplySpeed)
            {
                moveSpeed *= _settings.ShiftMultiplier;
            }

            if (MtInput.IsAltDown)
            {
                moveSpeed *= _settings.AltMultiplier;
            }
            var desiredPosition = _camera.Position + moveSpeed * Time.deltaTime * moveDir;
            // Uses the short ray. If no tagged floor lies close below the target, the step is
            // dropped and the camera stays where it is.
            TrySetPosition(desiredPosition);
        }

        private void HandleTouchLook()
        {
            var mouseDelta = _inputProvider.GetMouseDelta();
            if (mouseDelta == Vector2.zero)
            {
                return;
            }

            _rotationX += mouseDelta.x * _settings.SensitivityX * _touchSensitivityModifier.x * (_camera.FieldOfView / _settings.MaxFov);
            _rotationY += mouseDelta.y * _settings.SensitivityY * _touchSensitivityModifier.y * (_camera.FieldOfView / _settings.MaxFov);
            _rotationY = MathHelper.ClampAngle(_rotationY, _settings.MinimumY, _settings.MaximumY);

            _camera.Rotation = Quaternion.Euler(new Vector3(-_rotationY, _rotationX, 0));
        }

        private void HandleTouchMovement()
        {
            // Returns early when both touch axes read exactly zero.
            if (_inputProvider.ForwardBackSpeed == 0 && _inputProvider.RightLeftSpeed == 0)
            {
                return;
            }
            // Uses the unflattened ForwardDirection, so pitch changes the step size before the ray
            // snaps the result to the floor.
            var desiredPosition = _camera.Position
                                 + (_camera.ForwardDirection * _inputProvider.ForwardBackSpeed * Time.deltaTime * _touchSpeedModifier.z)
                                 + (_camera.RightDirection * _inputProvider.RightLeftSpeed * Time.deltaTime * _touchSpeedModifier.x);
            TrySetPosition(desiredPosition);
        }

        private void HandleTouchZoom()
        {
            // Read every frame while touch is active, and a speed of zero leaves the FOV
            // unchanged.
            var speed = _inputProvider.UpDownSpeed;
            var fov = _camera.FieldOfView - (speed * _settings.ZoomSpeed);
            _camera.FieldOfView = Mathf.Clamp(fov, _settings.MinFov, _settings.MaxFov);
        }

        private bool TrySetPosition(Vector3 desiredPosition)
        {
            // The camera sits agent height above the floor, so a ray of agent height + 1 allows
            // steps down of up to one unit. A bigger drop fails and blocks the move.
            return TrySetPosition(desiredPosition, _navMeshManager.NavMeshAgentHeight + 1);
        }

        /// <summary>
        /// Returns false and leaves the camera untouched when no tagged floor is within the given
        /// distance. Callers pass float.MaxValue when searching for ground.
        /// </summary>
        private bool TrySetPosition(Vector3 desiredPosition, float distance)
        {
            var agentHeight = _isCrouching
                ? _navMeshManager.NavMeshAgentCrouchHeight
                : _navMeshManager.NavMeshAgentHeight;
            var ray = new Ray(desiredPosition, Vector3.down);
            RaycastHit hit;
            if (RaycastToFloor(ray, distance, out hit))
            {
                var position = hit.point;
                // Crouch height applies at the next placement after it is toggled.
                position.y += agentHeight;
                _camera.Position = position;
                return true;
            }

            return false;
        }

        private bool RaycastToFloor(Ray ray, float maxDistance, out RaycastHit hit)
        {
            // Only the first hit on the visible layers counts. Anything untagged in the way, such
            // as a wall or furniture, makes the cast fail even if floor lies below it.
            if (Physics.Raycast(ray, out hit, maxDistance, ExplorerConstants.LayerConstants.VisibleLayerMask)
                && hit.transform.CompareTag("VrTeleport"))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Serialized tuning values. MaxFov caps zoom and also divides look sensitivity, and
        /// MinimumY/MaximumY bound pitch in degrees.
        /// </summary>
        [Serializable]
        public class Settings
        {
            public Texture2D Crosshair;
            public float SensitivityX = 0.25f;
            public float SensitivityY = 0.25f;

            public float MinimumY = -85f;
            public float MaximumY = 85f;

            public float MoveSpeed = 10f;
            public float ZoomSpeed = 2f;

            public float ShiftMultiplier = 3f;
            public float AltMultiplier = 0.25f;

            public int MinFov = 5;
            public int MaxFov = 60;
        }
    }
}
