/*
 * Routes viewport input events (drag start and end, scroll wheel) and per-frame keyboard and touch
 * polling into camera states held by the state manager. Which state a drag enters depends on the
 * active camera type and scene mode. Camera-type and scene-mode changes run RefreshCamera, which
 * replaces the drag-start subscription and either clears the state (orbit and fixed-lock, whose
 * states are entered per drag) or switches straight into the free-flight or nav-mesh state.
 * Callers suspend movement, rotation or zoom by holding disposable handles. Settings pass through
 * ResetToDefault and then ApplyCameraData, and Reinitialize must run before scroll or drag input
 * is accepted, because _enabled starts false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ModestTree.Dalrelor;
using ModestTree.Dalrelor.Input;
using ModestTree.Util;
using UniRx;
using UnityEngine;
using Zenject;

namespace ModestTree.Mellevo.Explorer
{
    /// <summary>
    /// Zenject calls Initialize once to wire subscriptions and calls Tick every frame; Dispose
    /// releases everything, including subscriptions added with AddTo(this).
    /// </summary>
    public class CameraInputHandler : DisposableCollectorBase, IInitializable, ITickable
    {
        /// <summary>
        /// Each list holds one opaque handle per active disable request, and the feature counts as
        /// disabled while its list is non-empty. Overlapping requests from different callers
        /// therefore nest: two callers disable, one disposes, the count drops to 1 and the feature
        /// stays disabled.
        /// </summary>
        readonly List<object> _movementDisabled = new List<object>();
        readonly List<object> _rotationDisabled = new List<object>();
        readonly List<object> _zoomDisabled = new List<object>();

        readonly CameraFreelookSnapBackState _freelookSnapBackState;
        readonly TouchCameraOrbitState _touchCameraOrbitState;
        readonly FreeFlightCameraState _freeFlightCameraState;
        readonly NavMeshCameraState _navMeshCameraState;
        readonly CameraPanningState _panningState;
        readonly CameraOrbitState _orbitState;
        readonly CameraZoomUtil _zoomUtil;
        readonly ExplorerSceneController _sceneController;
        readonly MtCameraStateManager _stateManager;
        readonly ExplorerViewport _playerViewport;
        readonly IMgInputManager _inputManager;
        readonly SceneManager _sceneManager;
        readonly PlayerCamera _playerCamera;
        readonly SignalBus _signalBus;

        /// <summary>
        /// _subscriptions holds per-viewport subscriptions (drag end, scroll, camera type) and is
        /// flushed whenever the viewport changes. _cameraSubscription holds only the drag-start
        /// subscription for the current camera type and is flushed on every RefreshCamera.
        /// </summary>
        readonly DisposeGroup _subscriptions = new DisposeGroup();
        readonly DisposeGroup _cameraSubscription = new DisposeGroup();

        /// <summary>
        /// Last camera type applied by RefreshCamera outside read-only mode, and null before that.
        /// OnFocus reads it to skip framing for the first-person and fixed-lock types.
        /// </summary>
        CameraSettingsData.CameraType? _activeCameraType;

        /// <summary>
        /// _dragStarted is set when a drag enters a camera state and is cleared on drag end.
        /// _onPinchStarted is set only by a touch drag in fixed-lock mode, and it turns on
        /// PinchGesture polling in Tick.
        /// </summary>
        bool _dragStarted;
        bool _onPinchStarted;

        IMgControlEvents _controlEvents;
        /// <summary>
        /// Seconds after a zoom before the camera leaves Fast movement mode, or null when no such
        /// timer runs; _currentTime accumulates frame time against it.
        /// </summary>
        float? _scrollMode;
        float _currentTime;
        /// <summary>
        /// Stays false until Reinitialize, so the scroll and drag-start handlers ignore input until
        /// camera settings have been applied.
        /// </summary>
        bool _enabled = false;

        /// <summary>
        /// Records whether any of W, A, S, D, Q or E was held on the previous frame, so Tick can
        /// act on the frame they are all released.
        /// </summary>
        bool _aMovementKeyIsDown = false;
        /// <summary>
        /// Touch ids seen on the previous pinch frame, used to spot a new finger pair.
        /// </summary>
        int _touchIdOne;
        int _touchIdTwo;


        [Inject]
        public CameraInputHandler(
            CameraFreelookSnapBackState freeLookSnapBackState,
            TouchCameraOrbitState touchCameraOrbitState,
            FreeFlightCameraState freeFlightCameraState,
            NavMeshCameraState navMeshCameraState,
            CameraPanningState panningState,
            CameraOrbitState orbitState,
            CameraZoomUtil zoomUtil,
            ExplorerSceneController sceneController,
            MtCameraStateManager stateManager,
            ExplorerViewport playerViewport,
            IMgInputManager inputManager,
            SceneManager sceneManager,
            PlayerCamera playerCamera,
            SignalBus signalBus)
        {
            _freelookSnapBackState = freeLookSnapBackState;
            _touchCameraOrbitState = touchCameraOrbitState;
            _freeFlightCameraState = freeFlightCameraState;
            _navMeshCameraState = navMeshCameraState;
            _panningState = panningState;
            _orbitState =  orbitState;
            _zoomUtil = zoomUtil;
            _sceneController = sceneController;
            _stateManager = stateManager;
            _playerViewport = playerViewport;
            _inputManager = inputManager;
            _sceneManager = sceneManager;
            _playerCamera = playerCamera;
            _signalBus = signalBus;
        }
        public bool RotationDisabled
        {
            // True while any handle returned by DisableRotation has not yet been disposed.
            get { return _rotationDisabled.Count > 0; }
        }

        public bool MovementDisabled
        {
            get { return _movementDisabled.Count > 0; }
        }

        public bool ZoomDisabled
        {
            get { return _zoomDisabled.Count > 0; }
        }

        /// <summary>
        /// Adds a fresh object as a unique handle and pushes the new flag into the nav-mesh and
        /// free-flight states. Disposing the returned handle removes exactly that handle. A second
        /// dispose finds nothing to remove and only reapplies the current flags.
        /// </summary>
        public IDisposable DisableRotation()
        {
            var handle = new object();
            _rotationDisabled.Add(handle);
            UpdateRotationDisabled();
            return Disposable.Create(() =>
                {
                    _rotationDisabled.Remove(handle);
                    UpdateRotationDisabled();
                });
        }

        /// <summary>
        /// Same handle scheme as DisableRotation. UpdateMovementDisabled also clears the current
        /// state when movement becomes disabled outside the first-person states.
        /// </summary>
        public IDisposable DisableMovement()
        {
            var handle = new object();
            _movementDisabled.Add(handle);
            UpdateMovementDisabled();
            return Disposable.Create(() =>
                {
                    _movementDisabled.Remove(handle);
                    UpdateMovementDisabled();
                });
        }

        /// <summary>
        /// Same handle scheme as DisableRotation, applied to the zoom flags of the nav-mesh and
        /// free-flight states.
        /// </summary>
        public IDisposable DisableZoom()
        {
            var handle = new object();
            _zoomDisabled.Add(handle);
            UpdateZoomDisabled();
            return Disposable.Create(() =>
                {
                    _zoomDisabled.Remove(handle);
                    UpdateZoomDisabled();
                });
        }

        /// <summary>
        /// If the camera is currently moving
        /// </summary>
        public bool CameraMovementActive
        {
            get { return _stateManager.HasState(); }
        }

        /// <summary>
        /// RefreshCamera dereferences _controlEvents, which only OnViewportChanged assigns, so the
        /// viewport subscription is made before the scene-mode one. Default speeds are set here,
        /// but _enabled stays false until Reinitialize.
        /// </summary>
        public void Initialize()
        {
            _playerViewport.ViewportProperty.AsObservable().Subscribe(this.OnViewportChanged).AddTo(this);
            _sceneController.ActiveSceneMode.Subscribe(this.OnSceneModeChanged).AddTo(this);

            ResetToDefault();
            _signalBus.Subscribe<FocusSignal>(OnFocus);
        }

        /// <summary>
        /// Removes the focus handler and flushes both groups before the base class disposes the
        /// subscriptions collected through AddTo(this).
        /// </summary>
        public override void Dispose()
        {
            _signalBus.Unsubscribe<FocusSignal>(OnFocus);
            _subscriptions.Flush();
            _cameraSubscription.Flush();

            base.Dispose();
        }

        /// <summary>
        /// Steps run in this order. A paused input manager does nothing. Active nav-mesh or
        /// free-flight states return early. The zoom timer runs before the input-field check, so
        /// Fast mode still ends while a text field has focus. Pinch polling and movement-key edge
        /// detection are skipped while an input field is focused.
        /// </summary>
        public void Tick()
        {
            if (_inputManager.IsPaused)
            {
                return;
            }

            if (_navMeshCameraState.Active || _freeFlightCameraState.Active)
            {
                return;
            }

            if (_scrollMode != null)
            {
                // Worked example: a zoom sets _scrollMode to 0.5 and _currentTime to 0. At 60
                // frames per second, about 30 frames later _currentTime reaches 0.5. The mode then
                // becomes Immediate if a drag is still running, or Slow otherwise, and the timer
                // is cleared.
                _currentTime += Time.deltaTime;
                if (_scrollMode <= _currentTime)
                {
                    _playerCamera.MovementMode = _dragStarted ? PlayerCamera.MovementModes.Immediate : PlayerCamera.MovementModes.Slow;
                    _scrollMode = null;
                }
            }

            if (_inputManager.FocusedControl is IMgInputField)
            {
                return;
            }

            // Pinch polling only happens after a one- or two-finger drag start in fixed-lock mode
            // has set _onPinchStarted; OnDragEnd clears it.
            if (_sceneController.ActiveCameraType != null && _onPinchStarted)
            {
                PinchGesture();
            }

            var moveKeyPressed = false;
            if (MtInput.IsKeyDown(KeyCode.W) ||
                MtInput.IsKeyDown(KeyCode.A) ||
                MtInput.IsKeyDown(KeyCode.S) ||
                MtInput.IsKeyDown(KeyCode.D) ||
                MtInput.IsKeyDown(KeyCode.Q) ||
                MtInput.IsKeyDown(KeyCode.E))
            {
                moveKeyPressed = true;
            }

            // A press only records the held flag. On the frame the last of these keys is released,
            // the current camera state is cleared unless a drag still owns it.
            if (_aMovementKeyIsDown == false && moveKeyPressed == true)
            {
                _aMovementKeyIsDown = moveKeyPressed;
            }
            else if (_aMovementKeyIsDown == true && moveKeyPressed == false)
            {
                _aMovementKeyIsDown = moveKeyPressed;
                if (!_dragStarted)
                {
                    _stateManager.ClearState();
                }
            }
        }

        /// <summary>
        /// Resetting first means fields left null in cameraData fall back to the defaults, rather
        /// than keeping values from an earlier call. Only after that are scroll and drag input
        /// accepted.
        /// </summary>
        public void Reinitialize(CameraSettingsData cameraData)
        {
            ResetToDefault();
            ApplyCameraData(cameraData);
            _enabled = true;
        }

        /// <summary>
        /// One default can feed several states. For example, OrbitCameraPanSpeed sets the pan speed
        /// of the panning, touch-orbit and free-flight states alike.
        /// </summary>
        public void ResetToDefault()
        {
            _panningState.Speed = CameraSettingsData.Defaults.OrbitCameraPanSpeed;
            _orbitState.Speed = CameraSettingsData.Defaults.OrbitCameraRotateSpeed;
            _zoomUtil.Speed = CameraSettingsData.Defaults.OrbitCameraZoomSpeed;
            _zoomUtil.PinchSpeed = CameraSettingsData.Defaults.MobileFirstPersonCameraPinchSensitivity;

            _touchCameraOrbitState.PanSpeed = CameraSettingsData.Defaults.OrbitCameraPanSpeed;
            _touchCameraOrbitState.RotateSpeed = CameraSettingsData.Defaults.OrbitCameraRotateSpeed;
            _touchCameraOrbitState.ZoomSpeed = CameraSettingsData.Defaults.OrbitCameraZoomSpeed;

            _freelookSnapBackState.Sensitivity = CameraSettingsData.Defaults.FixedCameraSensitivity;
            _freelookSnapBackState.TouchSensitivity = CameraSettingsData.Defaults.FreeLookCameraTouchSensitivity;

            _freeFlightCameraState.PanSpeed = CameraSettingsData.Defaults.OrbitCameraPanSpeed;

            _freeFlightCameraState.Speed = CameraSettingsData.Defaults.FirstPersonCameraMoveSpeed;
            _freeFlightCameraState.Sensitivity = CameraSettingsData.Defaults.FirstPersonCameraSensitivity;
            _freeFlightCameraState.TouchSpeed = CameraSettingsData.Defaults.MobileFirstPersonCameraMoveSpeed;
            _freeFlightCameraState.TouchSensitivity = CameraSettingsData.Defaults.MobileFirstPersonCameraSensitivity;

            _navMeshCameraState.Speed = CameraSettingsData.Defaults.FirstPersonCameraMoveSpeed;
            _navMeshCameraState.Sensitivity = CameraSettingsData.Defaults.FirstPersonCameraSensitivity;
            _navMeshCameraState.TouchSpeed = CameraSettingsData.Defaults.MobileFirstPersonCameraMoveSpeed;
            _navMeshCameraState.TouchSensitivity = CameraSettingsData.Defaults.MobileFirstPersonCameraSensitivity;
        }

        /// <summary>
        /// Null data changes nothing. Each non-null field overwrites every state that uses it, and
        /// null fields keep their current value, so the result layers over ResetToDefault.
        /// FixedCameraSensitivity drives the free-look snap-back state, and the pinch sensitivity
        /// drives the zoom util's PinchSpeed.
        /// </summary>
        public void ApplyCameraData(CameraSettingsData data)
        {
            if (data == null)
            {
                return;
            }

            if (data.OrbitCameraPanSpeed != null)
            {
                _panningState.Speed = data.OrbitCameraPanSpeed.Value;
                _touchCameraOrbitState.PanSpeed = data.OrbitCameraPanSpeed.Value;
                _freeFlightCameraState.PanSpeed = data.OrbitCameraPanSpeed.Value;
            }

            if (data.OrbitCameraRotateSpeed != null)
            {
                _orbitState.Speed = data.OrbitCameraRotateSpeed.Value;
                _touchCameraOrbitState.RotateSpeed = data.OrbitCameraRotateSpeed.Value;
            }

            if (data.OrbitCameraZoomSpeed != null)
            {
                _zoomUtil.Speed = data.OrbitCameraZoomSpeed.Value;
                _touchCameraOrbitState.ZoomSpeed = data.OrbitCameraZoomSpeed.Value;
            }

            if (data.FirstPersonCameraMoveSpeed != null)
            {
                _navMeshCameraState.Speed = data.FirstPersonCameraMoveSpeed.Value;
                _freeFlightCameraState.Speed = data.FirstPersonCameraMoveSpeed.Value;
            }

            if (data.FirstPersonCameraSensitivity != null)
            {
                _navMeshCameraState.Sensitivity = data.FirstPersonCameraSensitivity.Value;
                _freeFlightCameraState.Sensitivity = data.FirstPersonCameraSensitivity.Value;
            }

            if (data.FreeLookCameraTouchSensitivity != null)
            {
                _freelookSnapBackState.TouchSensitivity = data.FreeLookCameraTouchSensitivity.Value;
            }

            if (data.FixedCameraSensitivity != null)
            {
                _freelookSnapBackState.Sensitivity = data.FixedCameraSensitivity.Value;
            }

            if (data.MobileFirstPersonCameraMoveSpeed != null)
            {
                _navMeshCameraState.TouchSpeed = data.MobileFirstPersonCameraMoveSpeed.Value;
                _freeFlightCameraState.TouchSpeed = data.MobileFirstPersonCameraMoveSpeed.Value;
            }

            if (data.MobileFirstPersonCameraSensitivity != null)
            {
                _navMeshCameraState.TouchSensitivity = data.MobileFirstPersonCameraSensitivity.Value;
                _freeFlightCameraState.TouchSensitivity = data.MobileFirstPersonCameraSensitivity.Value;
            }

            if (data.MobileFirstPersonPinchCameraSensitivity != null)
            {
                _zoomUtil.PinchSpeed = data.MobileFirstPersonPinchCameraSensitivity.Value;
            }
        }

        /// <summary>
        /// Reruns RefreshCamera with the current camera type and scene mode. This re-subscribes
        /// drag start and, for orbit and fixed-lock, resets field of view and syncs the camera.
        /// </summary>
        public void ForceRefreshCamera()
        {
            RefreshCamera(_sceneController.ActiveCameraType.Value, _sceneController.ActiveSceneMode.Value);
        }

        /// <summary>
        /// Keeps the current view direction and moves the camera to frame the selected scene
        /// objects. When no selection has extent, it frames all free-play roots instead. Framing is
        /// skipped for the nav-mesh, human, first-person and fixed-lock types; a null
        /// _activeCameraType proceeds.
        /// </summary>
        void OnFocus()
        {
            if (_activeCameraType != null)
            {
                if (_activeCameraType == CameraSettingsData.CameraType.NavMesh ||
                    _activeCameraType == CameraSettingsData.CameraType.Human3d ||
                    _activeCameraType == CameraSettingsData.CameraType.NavMeshFirstPerson ||
                    _activeCameraType == CameraSettingsData.CameraType.NavMeshOnScreenFirstPerson ||
                    _activeCameraType == CameraSettingsData.CameraType.FixedLock)
                {
                    return;
                }
            }

            Bounds bounds = new Bounds();

            foreach (var item in _sceneManager.SceneObjectViews)
            {
                if (item.IsSelected)
                {
                    // A default Bounds has zero size, so the first selected item's box replaces it
                    // instead of being encapsulated with it; later items extend that box.
                    if (bounds.size == Vector3.zero)
                    {
                        bounds = item.GetBounds(false);
                    }
                    else
                    {
                        bounds.Encapsulate(item.GetBounds(false));
                    }
                }
            }

            // No selection, or a selection whose combined box has no extent, falls back to the
            // free-play root views.
            if (bounds.size == Vector3.zero)
            {
                var b = new Bounds();
                foreach (var item in _sceneManager.FreePlayRootViews)
                {
                    b.Encapsulate(item.GetBounds(true));
                }
                bounds = b;
            }

            var direction = _playerCamera.Rotation * Vector3.forward;

            float distance;
            Vector3 newPosition;

            // Returns the camera position and focus distance that frame the bounds along the
            // current view direction at the current field of view. The position is applied with
            // Slow movement mode.
            CameraUtil.CalculateFocusPoint(direction, _playerCamera.FieldOfView, bounds, 1.2f, out distance, out newPosition);

            _playerCamera.MovementMode = PlayerCamera.MovementModes.Slow;
            _playerCamera.Position = newPosition;
            _playerCamera.FocusDistance = distance;
        }

        /// <summary>
        /// Drops the previous viewport's subscriptions and binds to the new viewport's events. A
        /// null viewport falls back to the input manager's events. The camera-type subscription
        /// lives here, so each new event source also receives a fresh drag-start subscription
        /// through OnCameraTypeChanged.
        /// </summary>
        void OnViewportChanged(IMgViewport viewport)
        {
            _subscriptions.Flush();

            if (viewport != null)
            {
                _controlEvents = viewport.Events;
            }
            else
            {
                _controlEvents = _inputManager.FallbackEvents;
            }

            _controlEvents.DragSourceEnd.Subscribe(OnDragEnd).AddTo(_subscriptions);
            _controlEvents.ScrollEvent.Subscribe(OnMouseWheel).AddTo(_subscriptions);
            _sceneController.ActiveCameraType.Subscribe(this.OnCameraTypeChanged).AddTo(_subscriptions);
        }

        /// <summary>
        /// Outside read-only mode, roll is removed from the camera before the camera is refreshed.
        /// </summary>
        void OnSceneModeChanged(SceneManager.SceneMode mode)
        {
            if(mode != SceneManager.SceneMode.ReadOnly)
            {
                ClearZRotation();
            }
            RefreshCamera(_sceneController.ActiveCameraType.Value, mode);
        }

        void OnCameraTypeChanged(CameraSettingsData.CameraType cameraType)
        {
            RefreshCamera(cameraType, _sceneController.ActiveSceneMode.Value);
        }

        /// <summary>
        /// Read-only mode flushes the drag-start subscription, turns off the first-person UI and
        /// leaves _activeCameraType and the current state untouched, so drags do nothing. Orbit and
        /// fixed-lock clear the state and wait for drag start to pick a state. The flight and
        /// nav-mesh types enter their state at once with Immediate movement. Any unhandled type
        /// throws.
        /// </summary>
        void RefreshCamera(CameraSettingsData.CameraType cameraType, SceneManager.SceneMode sceneMode)
        {
            _cameraSubscription.Flush();

            if (sceneMode == SceneManager.SceneMode.ReadOnly)
            {
                _freeFlightCameraState.UiEnabled = false;
                _navMeshCameraState.UiEnabled = false;
                return;
            }

            _freeFlightCameraState.UiEnabled = true;
            _navMeshCameraState.UiEnabled = true;
            _activeCameraType = cameraType;
            switch (cameraType)
            {
                case CameraSettingsData.CameraType.Orbit:
                    {
                        _stateManager.ClearState();
                        _controlEvents.DragSourceStart.Subscribe(OnDragStartOrbitCamera).AddTo(_cameraSubscription);

                        _playerCamera.FieldOfView = _playerCamera.InitialFieldOfView;
                        _playerCamera.SyncImmediate();
                        break;
                    }
                case CameraSettingsData.CameraType.FixedLock:
                    {
                        _stateManager.ClearState();
                        _controlEvents.DragSourceStart.Subscribe(OnDragStartFixedCamera).AddTo(_cameraSubscription);

                        _playerCamera.Position = _playerCamera.FixedPosition;
                        _playerCamera.Rotation = _playerCamera.FixedRotation;
                        _playerCamera.FieldOfView = _playerCamera.InitialFieldOfView;
                        _playerCamera.SyncImmediate();
                        break;
                    }
                // FreeFlight and WalkingFlight share the same state and differ only in whether
                // keyboard input drives it.
                case CameraSettingsData.CameraType.FreeFlight:
                    {
                        _stateManager.ChangeState(_freeFlightCameraState);
                        _freeFlightCameraState.UseKeyboardInput = true;
                        _playerCamera.MovementMode = PlayerCamera.MovementModes.Immediate;
                        break;
                    }
                case CameraSettingsData.CameraType.WalkingFlight:
                    {
                        _stateManager.ChangeState(_freeFlightCameraState);
                        _freeFlightCameraState.UseKeyboardInput = false;
                        _playerCamera.MovementMode = PlayerCamera.MovementModes.Immediate;
                        break;
                    }
                case CameraSettingsData.CameraType.NavMesh:
                case CameraSettingsData.CameraType.Human3d:
                case CameraSettingsData.CameraType.NavMeshFirstPerson:
                case CameraSettingsData.CameraType.NavMeshOnScreenFirstPerson:
                    {
                        // NavMesh and NavMeshFirstPerson use keyboard input; Human3d and
                        // NavMeshOnScreenFirstPerson do not.
                        if (cameraType == CameraSettingsData.CameraType.NavMesh || cameraType == CameraSettingsData.CameraType.NavMeshFirstPerson)
                        {
                            _stateManager.ChangeState(_navMeshCameraState);
                            _navMeshCameraState.UseKeyboardInput = true;
                            _playerCamera.MovementMode = PlayerCamera.MovementModes.Immediate;
                        }
                        else
                        {
                            _stateManager.ChangeState(_navMeshCameraState);
                            _navMeshCameraState.UseKeyboardInput = false;
                            _playerCamera.MovementMode = PlayerCamera.MovementModes.Immediate;
                        }
                        break;
                    }
                default:
                    throw Assert.CreateException("No input set up for CameraType '{0}'", cameraType);
            }
        }

        /// <summary>
        /// Compares the distance between two touches on the previous frame (positions minus deltas)
        /// with the current distance. Example: 100 px apart before and 120 px now gives (100 − 120)
        /// × 0.016 s = −0.32, which is negated to +0.32. Spreading the fingers gives a positive
        /// value and pinching gives a negative one, scaled by frame time.
        /// </summary>
        void PinchGesture()
        {
            if (MtInput.TouchCount != 2)
            {
                return;
            }

            var touch0 = MtInput.Touches[0];
            var touch1 = MtInput.Touches[1];

            if (_touchIdOne != touch0.touchId || _touchIdTwo != touch1.touchId)
            {
                _touchIdOne = touch0.touchId;
                _touchIdTwo = touch1.touchId;
                return; // delays the action by one frame to avoid jerking motion
            }

            // The gesture proceeds when at least one of the two touches moved this frame.
            if (touch0.phase != MtTouchPhase.Moved &&
                touch1.phase != MtTouchPhase.Moved)
            {
                return;
            }

            Vector2 t0, t1;

            t0 = touch0.position - touch0.deltaPosition;
            t1 = touch1.position - touch1.deltaPosition;


            float prevTouchDeltaMag = (t0 - t1).magnitude;
            float touchDeltaMag = (touch1.position - touch0.position).magnitude;

            float deltaMagnitudeDiff = (prevTouchDeltaMag - touchDeltaMag) * Time.deltaTime;

            OnPinchGesture(-deltaMagnitudeDiff);
        }

        /// <summary>
        /// Clears the state, which ends the snap-back state a touch drag may have entered, and then
        /// zooms. In fixed-lock mode the zoom uses a focal point ahead of the fixed position, at
        /// the initial focus distance clamped to at least 0, and pivots on the fixed position.
        /// Afterwards it switches to Fast movement and starts the 0.5 s timer that Tick counts
        /// down.
        /// </summary>
        void OnPinchGesture(float multiplier)
        {
            _stateManager.ClearState();

            if (_sceneController.ActiveCameraType != null && _sceneController.ActiveCameraType.Value == CameraSettingsData.CameraType.FixedLock)
            {
                var focalPoint = _playerCamera.FixedPosition + _playerCamera.ForwardDirection * Mathf.Max(0, _playerCamera.InitialFocusDistance);
                var pivot = _playerCamera.FixedPosition;
                _zoomUtil.ApplyDelta(multiplier, _playerCamera, focalPoint, pivot, true);
            }
            else
            {
                _zoomUtil.ApplyDelta(multiplier, _playerCamera, false, true);
            }

            _playerCamera.MovementMode = PlayerCamera.MovementModes.Fast;
            _scrollMode = 0.5f;
            _currentTime = 0;
        }

        /// <summary>
        /// Scroll is ignored while movement is disabled, before Reinitialize, during touch orbit or
        /// a first-person state, while any finger touches the screen, or with no Unity camera.
        /// Otherwise the event is marked used and a zoom runs like the pinch path, with Fast mode
        /// and a 0.5 s timer.
        /// </summary>
        void OnMouseWheel(IMgScrollArgs args)
        {
            if (MovementDisabled || !_enabled)
            {
                return;
            }

            if (_stateManager.CurrentState is TouchCameraOrbitState || _navMeshCameraState.Active || _freeFlightCameraState.Active)
            {
                return;
            }

            if (MtInput.TouchCount > 0)
            {
                return;
            }

            if (_playerCamera.UnityCamera == null)
            {
                return;
            }

            args.Use();

            _stateManager.ClearState();
            if (_sceneController.ActiveCameraType != null && _sceneController.ActiveCameraType.Value == CameraSettingsData.CameraType.FixedLock)
            {
                var focalPoint = _playerCamera.FixedPosition + _playerCamera.ForwardDirection * Mathf.Max(0, _playerCamera.InitialFocusDistance);
                var pivot = _playerCamera.FixedPosition;
                _zoomUtil.ApplyDelta(args.ScrollDelta.y, _playerCamera, focalPoint, pivot, false);
            }
            else
            {
                _zoomUtil.ApplyDelta(args.ScrollDelta.y, _playerCamera, false, false);
            }

            _playerCamera.MovementMode = PlayerCamera.MovementModes.Fast;
            _scrollMode = 0.5f;
            _currentTime = 0;
        }

        /// <summary>
        /// Ends pinch polling and any drag-owned state. It then returns to Slow movement, except in
        /// the first-person states, which keep the Immediate mode that RefreshCamera set.
        /// </summary>
        void OnDragEnd(IMgDragEndArgs args)
        {
            if (_onPinchStarted)
            {
                _onPinchStarted = false;
            }

            if (_dragStarted)
            {
                _dragStarted = false;
                _stateManager.ClearState();
            }

            if (!_freeFlightCameraState.Active && !_navMeshCameraState.Active)
            {
                _playerCamera.MovementMode = PlayerCamera.MovementModes.Slow;
            }
        }

        /// <summary>
        /// Movement must be enabled, the handler must have been reinitialized, and the event must
        /// be unused. A left drag is refused while rotation is disabled. Any touch enters touch
        /// orbit whatever the button. Mouse left enters orbit and right enters panning. Other
        /// buttons still set _dragStarted and Immediate mode but enter no state.
        /// </summary>
        void OnDragStartOrbitCamera(IMgDragStartArgs args)
        {
            if (MovementDisabled || !_enabled)
            {
                return;
            }

            if (args.Button == MouseButtons.Left && RotationDisabled)
            {
                return;
            }

            if (args.IsUsed)
            {
                return;
            }

            _playerCamera.MovementMode = PlayerCamera.MovementModes.Immediate;
            args.Use();

            _dragStarted = true;
            if (_touchCameraOrbitState != null && MtInput.TouchCount > 0)
            {
                _stateManager.ChangeState(_touchCameraOrbitState);
            }
            else
            {
                switch (args.Button)
                {
                    case MouseButtons.Left:
                        {
                            _stateManager.ChangeState(_orbitState);
                            break;
                        }
                    case MouseButtons.Right:
                        {
                            _stateManager.ChangeState(_panningState);
                            break;
                        }
                }
            }
        }

        /// <summary>
        /// The mouse path is tried first, and the touch path only when that reports false. The
        /// event is marked used when either reports true.
        /// </summary>
        void OnDragStartFixedCamera(IMgDragStartArgs args)
        {
            if (MovementDisabled || !_enabled)
            {
                return;
            }

            if (args.IsUsed)
            {
                return;
            }

            if(TryStartAdvanecdFixedCamera(args.Button))
            {
                args.Use();
            }
            else if(TryStartAdvancedFixedCameraTouch())
            {
                args.Use();
            }
        }

        /// <summary>
        /// Only the right button enters the snap-back state. The return value is _dragStarted, not
        /// whether this call started anything, so a press while a drag is still flagged also
        /// reports true and the touch path is not tried.
        /// </summary>
        bool TryStartAdvanecdFixedCamera(MouseButtons button)
        {
            if (button == MouseButtons.Right)
            {
                _stateManager.ChangeState(_freelookSnapBackState);
                _playerCamera.MovementMode = PlayerCamera.MovementModes.Immediate;
                _dragStarted = true;
            }
            return _dragStarted;
        }

        /// <summary>
        /// One or two touches enter the snap-back state and turn on pinch polling in Tick. Any
        /// other touch count only reports the existing _dragStarted flag.
        /// </summary>
        bool TryStartAdvancedFixedCameraTouch()
        {
            if (MtInput.TouchCount != 1 && MtInput.TouchCount != 2)
            {
                return _dragStarted;
            }

            _onPinchStarted = true;
            _dragStarted = true;
            _stateManager.ChangeState(_freelookSnapBackState);
            _playerCamera.MovementMode = PlayerCamera.MovementModes.Immediate;
            return _dragStarted;
        }

        void ClearZRotation()
        {
            // Rebuilds the rotation from the forward vector with world up, so yaw and pitch are
            // kept and roll becomes zero. Example: a view rolled 15° comes back level, looking the
            // same way.
            _playerCamera.Rotation = Quaternion.LookRotation(_playerCamera.Rotation * Vector3.forward, Vector3.up);
            _playerCamera.SyncImmediate();
        }
        /// <summary>
        /// Pushes the flag into both first-person states. When movement becomes disabled while
        /// neither is active, the current state is cleared, ending any orbit, pan or snap-back
        /// drag. The first-person states stay and rely on their MovementEnabled flag instead.
        /// </summary>
        void UpdateMovementDisabled()
        {
            _navMeshCameraState.MovementEnabled = !MovementDisabled;
            _freeFlightCameraState.MovementEnabled = !MovementDisabled;
            if (MovementDisabled && !_navMeshCameraState.Active  && !_freeFlightCameraState.Active)
            {
                _stateManager.ClearState();
            }
        }

        /// <summary>
        /// Only the nav-mesh and free-flight states receive this flag; orbit drags check
        /// RotationDisabled themselves at drag start.
        /// </summary>
        void UpdateRotationDisabled()
        {
            _navMeshCameraState.RotationEnabled = !RotationDisabled;
            _freeFlightCameraState.RotationEnabled = !RotationDisabled;
        }

        void UpdateZoomDisabled()
        {
            _navMeshCameraState.ZoomEnabled = !ZoomDisabled;
            _freeFlightCameraState.ZoomEnabled = !ZoomDisabled;
        }
    }
}
