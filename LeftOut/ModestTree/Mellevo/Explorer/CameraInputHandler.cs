/*
 * Turns pointer, wheel, touch and soft-stick input into camera states on MtCameraStateManager and
 * movement modes on PlayerCamera. Initialize subscribes to the viewport, the soft controller and
 * the scene mode. The viewport handler picks the control whose streams are used and re-subscribes
 * to the camera type, and RefreshCamera attaches the drag and mouse-down handlers that fit the
 * active camera type. Speeds start from CameraSettingsData defaults and are overridden by
 * Reinitialize, which also enables input. A wheel zoom sets a fast movement mode that Tick turns
 * back after a short delay.
 */
using System;
using ModestTree;
using ModestTree.Util;
using UniRx;
using Zenject;
using UnityEngine;

namespace ModestTree.Mellevo.Explorer
{
    public class CameraInputHandler : DisposableCollectorBase, IInitializable, ITickable
    {
        readonly ExplorerSceneController _sceneController;
        readonly CameraMouseWheelZoomUtil _zoomUtil;
        readonly ExplorerPlayerViewport _playerViewport;
        readonly MtCameraStateManager _stateManager;
        readonly ModestTree.Dalrelor.MgInputManager _inputManager;
        readonly PlayerCamera _playerCamera;
        readonly SoftControllerCameraInputProvider _softController;
        readonly CameraFreelookMovementState2 _freelookMovementState2;
        readonly CameraFreelookMovementState _freelookMovementState;
        readonly TouchCameraOrbitState _touchCameraOrbitState;
        readonly CameraPanningState _panningState;
        readonly CameraOrbitState _orbitState;

        /// <summary>
        /// _subscriptions holds subscriptions tied to the current control and is flushed on each
        /// viewport change; _cameraSubscription holds those tied to the camera type and is flushed
        /// by RefreshCamera.
        /// </summary>
        readonly DisposeGroup _subscriptions = new DisposeGroup();
        readonly DisposeGroup _cameraSubscription = new DisposeGroup();

        /// <summary>
        /// Set only when this class itself starts a camera state from a drag or mouse down;
        /// OnDragEnd clears the state only in that case.
        /// </summary>
        bool _dragStarted;
        bool _movementDisabled;
        ModestTree.Dalrelor.IMgControl _control;

        /// <summary>
        /// Seconds of fast movement to run after a wheel scroll, compared against _currentTime;
        /// null when no scroll timer is running.
        /// </summary>
        float? _scrollMode = null;
        float _currentTime;
        /// <summary>
        /// False until Reinitialize, so touch, wheel and drag input do nothing before camera
        /// settings arrive.
        /// </summary>
        bool _enabled;

        [Inject]
        public CameraInputHandler(
            SoftControllerCameraInputProvider softController,
            CameraFreelookMovementState2 freelookMovementState2,
            CameraFreelookMovementState freelookMovementState,
            CameraMouseWheelZoomUtil zoomUtil,
            ExplorerSceneController sceneController,
            ExplorerPlayerViewport playerViewport,
            TouchCameraOrbitState touchCameraOrbitState,
            MtCameraStateManager stateManager,
            CameraPanningState panningState,
            CameraOrbitState orbitState,
            ModestTree.Dalrelor.MgInputManager inputManager,
            PlayerCamera playerCamera)
            
        {
            _softController = softController;
            _freelookMovementState2 = freelookMovementState2;
            _freelookMovementState = freelookMovementState;
            _zoomUtil = zoomUtil;
            _sceneController = sceneController;
            _playerViewport = playerViewport;
            _touchCameraOrbitState = touchCameraOrbitState;
            _stateManager = stateManager;
            _panningState = panningState;
            _orbitState = orbitState;
            _inputManager = inputManager;
            _playerCamera = playerCamera;
            _enabled = false;
        }
        public bool InputDisabled
        {
            get { return _movementDisabled; }
            set
            {
                _movementDisabled = value;
                // Clearing the state ends any orbit, pan or freelook already under way, rather
                // than only blocking new ones.
                if(_movementDisabled)
                {
                    _stateManager.ClearState();
                }
            }
        }

        public void Initialize()
        {
            // The viewport subscription comes first because RefreshCamera subscribes to _control,
            // which only OnViewportChanged sets.
            _playerViewport.ViewportProperty.Subscribe(OnViewportChanged).AddTo(this);
            _softController.ControlsTouchedStream.Subscribe(OnControlsTouched).AddTo(this);
            _sceneController.ActiveSceneMode.Subscribe(OnSceneModeChanged).AddTo(this);
            ResetToDefault();
        }

        public override void Dispose()
        {
            _subscriptions.Flush();
            _cameraSubscription.Flush();
        }

        public void Tick()
        {
            // Example: a wheel tick sets 0.5 and resets the clock. About 30 frames later at 60
            // frames per second, the mode drops to Normal if a drag is in progress, else to Slow.
            // Each further wheel tick restarts the 0.5 seconds.
            if(_scrollMode != null) // turn off 'fast scroll' mode
            {
                _currentTime += Time.deltaTime;
                if(_scrollMode <= _currentTime)
                {
                    _playerCamera.MovementMode = 
                        _dragStarted ? PlayerCamera.MovementModes.Normal : PlayerCamera.MovementModes.Slow;
                    _scrollMode = null;
                }
            }
        }

        public void Reinitialize(CameraSettingsData cameraData)
        {
            // Resetting first means a setting left null in the new data returns to its default
            // instead of keeping a value from earlier data.
            ResetToDefault();
            ApplyCameraData(cameraData);
            _enabled = true;
        }

        public void ResetToDefault()
        {
            _panningState.Speed = CameraSettingsData.Defaults.OrbitCameraPanSpeed;
            _orbitState.Speed = CameraSettingsData.Defaults.OrbitCameraRotateSpeed;
            _zoomUtil.Speed = CameraSettingsData.Defaults.OrbitCameraZoomSpeed;

            _touchCameraOrbitState.PanSpeed = CameraSettingsData.Defaults.OrbitCameraPanSpeed;;
            _touchCameraOrbitState.RotateSpeed = CameraSettingsData.Defaults.OrbitCameraRotateSpeed;
            _touchCameraOrbitState.ZoomSpeed = CameraSettingsData.Defaults.OrbitCameraZoomSpeed;

            _freelookMovementState.Speed = CameraSettingsData.Defaults.FirstPersonCameraMoveSpeed;
            _freelookMovementState.Sensitivity = CameraSettingsData.Defaults.FirstPersonCameraSensitivity;

            _freelookMovementState2.Speed = CameraSettingsData.Defaults.MobileFirstPersonCameraMoveSpeed;
            _freelookMovementState2.Sensitivity = CameraSettingsData.Defaults.MobileFirstPersonCameraSensitivity;
        }

        public void ApplyCameraData(CameraSettingsData data)
        {
            // Null data keeps whatever speeds are current.
            if(data == null)
            {
                return;
            }

            // Orbit values go to both the mouse states and the touch orbit state, so both input
            // styles move at the same speed. Each null field leaves its current value.
            if(data.OrbitCameraPanSpeed != null)
            {
                _panningState.Speed = (float)data.OrbitCameraPanSpeed;
                _touchCameraOrbitState.PanSpeed = (float)data.OrbitCameraPanSpeed;
            }
            if(data.OrbitCameraRotateSpeed != null)
            {
                _orbitState.Speed = (float)data.OrbitCameraRotateSpeed;
                _touchCameraOrbitState.RotateSpeed = (float)data.OrbitCameraRotateSpeed;
            }
            if(data.OrbitCameraZoomSpeed != null)
            {
                _zoomUtil.Speed = (float)data.OrbitCameraZoomSpeed;
                _touchCameraOrbitState.ZoomSpeed = (float)data.OrbitCameraZoomSpeed;
            }

            if(data.FirstPersonCameraMoveSpeed != null)
            {
                _freelookMovementState.Speed = (float)data.FirstPersonCameraMoveSpeed;
            }
            if(data.FirstPersonCameraSensitivity != null)
            {
                _freelookMovementState.Sensitivity = (float)data.FirstPersonCameraSensitivity;

            }

            // Mobile values go to the second freelook state, the one the soft sticks drive in
            // OnControlsTouched.
            if(data.MobileFirstPersonCameraMoveSpeed != null)
            {
                _freelookMovementState2.Speed = (float)data.MobileFirstPersonCameraMoveSpeed;
            }
            if(data.MobileFirstPersonCameraSensitivity != null)
            {
                _freelookMovementState2.Sensitivity = (float)data.MobileFirstPersonCameraSensitivity;
            }
        }

        void OnControlsTouched(bool touched)
        {
            if(!_enabled) return;

            // Touching the soft sticks hands control to the mobile freelook state with immediate
            // camera movement; releasing clears the state and switches to slow movement.
            if(touched)
            {
                _playerCamera.MovementMode = PlayerCamera.MovementModes.Immediate;
                _stateManager.ChangeState(_freelookMovementState2);
            }
            else
            {
                _playerCamera.MovementMode = PlayerCamera.MovementModes.Slow;
                _stateManager.ClearState();
            }
        }

        void OnViewportChanged(ModestTree.Dalrelor.MgViewport viewport)
        {
            // Handlers bound to the previous control are dropped before binding to the new one.
            _subscriptions.Flush();
            
            if(viewport != null)
            {
                _control = viewport;
            }
            else
            {
                // With no viewport, input comes from the input manager's root control.
                _control = _inputManager.RootControl;
            }

            _control.DragSourceEndStream.Subscribe(OnDragEnd).AddTo(_subscriptions);
            _control.MouseWheelStream.Subscribe(OnMouseWheel).AddTo(_subscriptions);
            // The camera-type subscription lives in _subscriptions, so it is redone for each
            // control, and RefreshCamera binds to whatever _control is at that time.
            _sceneController.ActiveCameraType.Subscribe(OnCameraTypeChanged).AddTo(_subscriptions);
        }

        void OnSceneModeChanged(ExplorerSceneController.SceneMode mode)
        {
            // Outside AR, any roll left on the camera is removed before the input handlers are
            // rebuilt.
            if(mode != ExplorerSceneController.SceneMode.Ar)
            {
                ClearZRotation();
            }
            RefreshCamera(_sceneController.ActiveCameraType.Value, mode);
        }
        void OnCameraTypeChanged(CameraSettingsData.CameraType cameraType)
        {
            RefreshCamera(cameraType, _sceneController.ActiveSceneMode.Value);
        }
        //Refreshes the camera's underlying input state machine
        void RefreshCamera(CameraSettingsData.CameraType cameraType, ExplorerSceneController.SceneMode sceneMode)
        {
            //Clear out all the old camera subscriptions
            _cameraSubscription.Flush();

            // In AR no drag or mouse-down handler is bound and the soft sticks stay hidden.
            if(sceneMode == ExplorerSceneController.SceneMode.Ar)
            {
                _softController.Hide();
                return;
            }

            switch (cameraType)
            {
                case CameraSettingsData.CameraType.Orbit:
                    //disable soft sticks
                    _softController.Hide();
                    //Capture Grab Drag for rotate and pan
                    _control.DragSourceStartStream
                        .Subscribe(OnDragStartOrbitCamera)
                        .AddTo(_cameraSubscription);
                    break;
                case CameraSettingsData.CameraType.FirstPerson:
                    _softController.Hide();
                    //Start early on mouse down, for freelook and pan
                    _control.MouseDownStream
                        .Subscribe(OnMouseDownAdvancedCamera)
                        .AddTo(_cameraSubscription);
                    //Also start on drag, for freelook and pan
                    _control.DragSourceStartStream
                        .Subscribe(OnDragStartFirstPersonCamera)
                        .AddTo(_cameraSubscription);
                    break;
                case CameraSettingsData.CameraType.SoftController:
                    _softController.Show();
                    break;
                default:
                    Assert.CreateException("No input set up for CameraType '{0}'", cameraType);
                    break;
            }
        }

        void OnMouseWheel(ModestTree.Dalrelor.MgMouseWheelArgs args)
        {
            if(_movementDisabled || !_enabled)
            {
                return;
            }

            // Because of slightly weird design of this Camera system, the mouse wheel will
            // quit out if the top state is orbit mode.
            // This is a bit awkward but we don't know which state is the current state
            // and don't want to use this class' "DragStarted" feature - since the user
            // might want to zoom without dragging on the touch input
            if(_stateManager.CurrentState is TouchCameraOrbitState)
            {
                return;
            }

            // While any finger is on the screen, the wheel event is left alone.
            if(Input.touches.Length > 0)
            {
                return;
            }

            if(_playerCamera.UnityCamera == null)
            {
                return;
            }

            // The event is consumed, any current state is cleared and the zoom is applied. The
            // camera then moves in Fast mode until Tick's timer runs out.
            args.Use();
            _stateManager.ClearState();
            _zoomUtil.ApplyDelta(args.WheelDelta.y, _playerCamera);
            _playerCamera.MovementMode = PlayerCamera.MovementModes.Fast;

            _scrollMode = 0.5f;
            _currentTime = 0;

        }

        void OnDragEnd(ModestTree.Dalrelor.MgDragEndArgs args)
        {
            if (_dragStarted)
            {
                _dragStarted = false;
                _stateManager.ClearState();
            }
            // Slow is set on every drag end, even for a drag this class did not start.
            _playerCamera.MovementMode = PlayerCamera.MovementModes.Slow;
        }

        void OnDragStartOrbitCamera(ModestTree.Dalrelor.MgDragStartArgs args)
        {
            if(_movementDisabled || !_enabled)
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
            
            // Any active touch selects the touch orbit state whatever the button; otherwise left
            // orbits and right pans. Other buttons still consume the drag and set _dragStarted
            // without changing state.
            if(_touchCameraOrbitState != null && Input.touches.Length > 0)
            {
                _stateManager.ChangeState(_touchCameraOrbitState);
            }
            else
            {
                switch(args.Button)
                {
                    case Zenject.MouseButtons.Left:
                        _stateManager.ChangeState(_orbitState);
                        break;
                    case Zenject.MouseButtons.Right:
                        _stateManager.ChangeState(_panningState);
                        break;
                }
            }
        }

        void OnDragStartFirstPersonCamera(ModestTree.Dalrelor.MgDragStartArgs args)
        {
            if(_movementDisabled || !_enabled)
            {
                return;
            }

            if(args.IsUsed)
            {
                return;
            }

            // Both first-person paths go through TryStartAdvancedCamera, and the event is consumed
            // only when a state was started.
            if(TryStartAdvancedCamera(args.Button))
            {    
                args.Use();
            }
        }

        void OnMouseDownAdvancedCamera(ModestTree.Dalrelor.MgMouseDownArgs args)
        {
            if(_movementDisabled || !_enabled)
            {
                return;
            }

            if(args.IsUsed)
            {
                return;
            }

            if(TryStartAdvancedCamera(args.Button))
            {    
                // A mouse down is marked with UseForDrag, where the drag-start path uses Use.
                args.UseForDrag();
            }
        }

        /// <summary>
        /// Middle button pans and right button looks around. Any other button starts nothing and
        /// returns false.
        /// </summary>
        bool TryStartAdvancedCamera(Zenject.MouseButtons button)
        {
            switch (button)
            {
                case Zenject.MouseButtons.Middle:
                    _stateManager.ChangeState(_panningState);
                    _playerCamera.MovementMode = PlayerCamera.MovementModes.Immediate;
                    _dragStarted = true;
                    break;
                case Zenject.MouseButtons.Right:
                    _stateManager.ChangeState(_freelookMovementState);
                    _playerCamera.MovementMode = PlayerCamera.MovementModes.Immediate;
                    _dragStarted = true;
                    break;
                default:
                    return false;
            }
            // True for middle and right, since both branches have just set _dragStarted.
            return _dragStarted;
        }

        void ClearZRotation()
        {
            // Looking along the current forward with world up keeps yaw and pitch but drops roll.
            // For example, a camera rolled 20° around its view axis keeps the same view direction
            // with a level horizon. SyncImmediate is called right after.
            _playerCamera.Rotation = Quaternion.LookRotation(_playerCamera.Rotation * Vector3.forward, Vector3.up);
            _playerCamera.SyncImmediate();
        }
    }
}
