/*
 * Drives a camera pose from published camera and state data. A transform created under the model
 * manager's scalar root holds the logical pose. ApplyData sets the desired position, rotation and
 * focus and picks a movement mode, and Tick moves the transform toward that target, either by
 * per-frame smoothing or along a timed eased curve, then copies it onto the attached Unity camera.
 * In XR the direction reverses: LateTick copies the device-driven camera pose back into the
 * transform and the targets. SetCamera attaches or detaches the camera and pushes the clip planes,
 * and Dispose destroys the pose transform.
 */
using System.Linq;
using UnityEngine;
using Zenject;
using ModestTree; 
using System.Runtime.CompilerServices;
using System;
using ModestTree.Util;
using UniRx;

namespace ModestTree.Mellevo.Explorer
{
    public class CameraObject : DisposableCollectorBase
    {
        public static readonly Pid Id = LegacyExplorerData.LegacyCameraPid;

        /// <summary>
        /// Slow and Fast smooth toward the target every frame at a speed taken from Settings.
        /// Immediate snaps to the target on every Tick. Linear and the Ease modes run one timed
        /// transition from the previous pose. None leaves the transform where it is.
        /// </summary>
        public enum MovementModes
        {
            Slow,
            Fast,
            Immediate,
            Linear,
            EaseIn,
            EaseOut,
            EaseInOut,
            None
        }

        [System.Serializable]
        public class Settings
        {
            /// <summary>
            /// The speeds are per second: Tick multiplies them by the frame time and caps the
            /// product at 1.
            /// </summary>
            public InterpolationSpeedInfo InterpolationSpeeds;

            [System.Serializable]
            public class InterpolationSpeedInfo
            {
                public float Slow;
                public float Fast;
                public float Immediate;
            }
        }

        public const string DisplayName = "Camera";

        /// <summary>
        /// Starts as true, and within this class only SetHighlightsEnabled changes it.
        /// </summary>
        private readonly ReactiveProperty<bool> _highlightsEnabled = new ReactiveProperty<bool>(true);

        private readonly ReactiveProperty<bool> _cameraTypeLocked = new ReactiveProperty<bool>();
        private readonly ReactiveProperty<IMtCamera> _camera = new ReactiveProperty<IMtCamera>();

        private readonly ExplorerClient _explorerClient;
        private readonly ModelManager _modelManager;
        private readonly CameraObject.Settings _settings;

        /// <summary>
        /// Transform of the attached Unity camera, or null while no camera is set. Outside XR it is
        /// the target of the pose; in XR it is the source of the pose.
        /// </summary>
        private Transform _cameraTransform;

        /// <summary>
        /// Holds the logical pose for the life of the object; Dispose destroys its game object.
        /// </summary>
        private Transform _transform;
        /// <summary>
        /// Start pose of a timed transition; ApplyData and SyncImmediate overwrite it.
        /// </summary>
        private Vector3 _previousPosition;
        private Quaternion _previousRotation;
        /// <summary>
        /// Target pose that Tick and SyncImmediate move toward.
        /// </summary>
        private Vector3 _desiredPosition;
        private Quaternion _desiredRotation;
        /// <summary>
        /// Pose last set by camera data. The Position and Rotation setters leave it untouched, so
        /// it keeps the data pose while the target is moved elsewhere.
        /// </summary>
        private Vector3 _fixedPosition;
        private Quaternion _fixedRotation;
        private CameraObject.MovementModes _movementMode;
        private StateData.CameraTransitionOrders _cameraTransitionOrder;
        private StateData.CameraTransitionStyles _cameraTransitionStyle;
        private float _cameraTransitionTime;
        private bool _enableCameraTransition;
        private float _desiredFov;
        private float _previousFov;
        private float _initialFov;
        /// <summary>
        /// Value of Time.realtimeSinceStartup at the moment the current timed transition began.
        /// </summary>
        private float _startTransitionTime;
        /// <summary>
        /// Extra wait before the timed curve starts to move; it is nonzero only for the CameraAfter
        /// order.
        /// </summary>
        private float _transitionDelayTime;
        private float _nearClipPlane = CameraSettingsData.Defaults.CameraNearClip;
        private float _farClipPlane = CameraSettingsData.Defaults.CameraFarClip;
        private float _focusDistance = 50f;
        private float _initialFocusDistance = 50;
        private bool _isTransitioning;
        private bool _isEditor;
        private bool _isInXr;
        /// <summary>
        /// Reinitialize clears this flag so the next full camera change applies its pose even when
        /// camera transitions are disabled.
        /// </summary>
        private bool _initialStateApplied;

        public CameraObject(
            ExplorerClient explorerClient,
            ModelManager modelManager,
            CameraObject.Settings settings)
        {
            _explorerClient = explorerClient;
            _modelManager = modelManager;
            _settings = settings;

            _previousFov = _initialFov = _desiredFov = 60f;
            // At this point _desiredPosition still holds its default of zero, so the fixed and
            // previous positions start at the origin.
            _fixedPosition = _previousPosition = _desiredPosition;
            _fixedRotation = _previousRotation = _desiredRotation = Quaternion.identity;

            // The pose object sits under the model manager's scalar root. The code below reads and
            // writes only its world position and rotation.
            _transform = new GameObject(DisplayName).transform;
            _transform.SetParent(_modelManager.ScalarRoot.transform);
        }

        #region PublicProperties

        public bool IsEditor
        {
            get => _isEditor;
            set => _isEditor = value;
        }

        public Transform Transform
        {
            get => _transform;
        }

        public Camera UnityCamera
        {
            get => Camera?.UnityCamera;
        }

        public IMtCamera Camera
        {
            get => _camera.Value;
        }

        public IReadOnlyReactiveProperty<bool> HighlightsEnabled
        {
            get => _highlightsEnabled;
        }

        public IReadOnlyReactiveProperty<bool> CameraTypeLockedStream
        {
            get => _cameraTypeLocked;
        }

        public IReadOnlyReactiveProperty<IMtCamera> CameraStream
        {
            get => _camera;
        }

        public Vector3 Position
        {
            get => _desiredPosition;

            // Changing from None to Immediate makes the next Tick snap to the new value. In any
            // other mode the value becomes that mode's new target, so Slow glides to it and a
            // timed transition bends toward it partway through the curve.
            set
            {
                if (_movementMode == MovementModes.None)
                {
                    _movementMode = MovementModes.Immediate;
                }

                _desiredPosition = value;
            }
        }

        public Quaternion Rotation
        {
            get => _desiredRotation;

            set
            {
                if (_movementMode == MovementModes.None)
                {
                    _movementMode = MovementModes.Immediate;
                }

                _desiredRotation = value;
            }
        }

        public Vector3 FixedPosition
        {
            get => _fixedPosition;

            set => _fixedPosition = value;
        }

        public Quaternion FixedRotation
        {
            get => _fixedRotation;

            set => _fixedRotation = value;
        }

        public Vector3 ActualPosition
        {
            // In XR the device moves the camera, so the camera's transform holds the real pose.
            // Otherwise the pose transform holds it, and it lags behind Position while the camera
            // is moving.
            get => _isInXr ? _cameraTransform.position : _transform.position;
        }

        public Quaternion ActualRotation
        {
            get => _isInXr ? _cameraTransform.rotation : _transform.rotation;
        }

        public float FocusDistance
        {
            get => _focusDistance;

            set
            {
                if (_focusDistance != value)
                {
                    _focusDistance = value;
                }
            }
        }

        public Vector3 FocusPoint
        {
            // Combines the target position with the current transform's forward direction, so
            // during a move the two can disagree. Example: Position (0, 0, 0), forward (0, 0, 1)
            // and distance 50 give (0, 0, 50).
            get => Position + LookDirection * FocusDistance;
        }

        public float FieldOfView
        {
            get => _desiredFov;
            // Stores only the target; Tick or SyncImmediate pushes it to the camera.
            set => _desiredFov = value;
        }

        public float InitialFieldOfView
        {
            get => _initialFov;
        }

        public float InitialFocusDistance
        {
            get => _initialFocusDistance;
            set => _initialFocusDistance = value;
        }


        public StateData.CameraTransitionOrders CameraTransitionOrder
        {
            get => _cameraTransitionOrder;
        }

        public float CameraTransitionTime
        {
            get => _cameraTransitionTime;
        }

        public bool IsTransitioning
        {
            get => _isTransitioning;
        }

        public Vector3 LookDirection
        {
            get => _transform.forward;
        }

        public Vector3 ForwardDirection
        {
            get => _transform.forward;
        }

        public Vector3 RightDirection
        {
            get => _transform.right;
        }

        public Vector3 UpDirection
        {
            get => _transform.up;
        }

        public float NearClipPlane
        {
            get => _nearClipPlane;
            set
            {
                // The value is kept even when no camera is attached, so SetCamera and ApplyData
                // can apply it later.
                _nearClipPlane = value;
                if (UnityCamera != null)
                {
                    UnityCamera.nearClipPlane = _nearClipPlane;
                }
            }
        }

        public float FarClipPlane
        {
            get => _farClipPlane;
            set
            {
                _farClipPlane = value;
                if (UnityCamera != null)
                {
                    UnityCamera.farClipPlane = _farClipPlane;
                }
            }
        }

        #endregion

        #region PublicMethods

        public Ray ScreenPointToRay(Vector3 screenPos)
        {
            return Camera?.ScreenPointToRay(screenPos) ?? default(Ray);
        }

        public Vector3 ScreenToWorldPoint(Vector2 screenPos)
        {
            // The depth is 0.01 past the near plane, so the returned point sits just in front of
            // the camera. With no camera the result is Vector3.zero.
            return Camera?.ScreenToWorldPoint(new Vector3(screenPos.x, screenPos.y, Camera.NearClipPlane + 0.01f)) ?? Vector3.zero;
        }

        public Vector3 WorldToViewportPoint(Vector3 worldPos)
        {
            return Camera?.WorldToViewportPoint(worldPos) ?? Vector3.zero;
        }

        public Vector3 WorldToScreenPoint(Vector3 worldPos)
        {
            return Camera?.WorldToScreenPoint(worldPos) ?? Vector3.zero;
        }

        public Ray ViewportPointToRay(Vector3 viewportPos)
        {
            // With no camera this falls back to a ray from the origin along +Z, whereas
            // ScreenPointToRay returns a default Ray.
            return Camera?.ViewportPointToRay(viewportPos) ?? new Ray(Vector3.zero, Vector3.forward);
        }

        public MovementModes MovementMode
        {
            get => _movementMode;

            set
            {
                // Records the target FOV as the start of the next FOV blend, so the new mode
                // blends from the current target.
                _previousFov = _desiredFov;
                _movementMode = value;
            }
        }

        public Rect ViewportRect
        {
            get => Camera?.ViewportRect ?? default(Rect);
        }

        #endregion

        #region InternalMethods

        public void Reinitialize(PublishData publish)
        {
            // After this reset, the next full camera change applies its pose even if transitions
            // are disabled.
            _initialStateApplied = false;

            this._previousFov = this._initialFov = this._desiredFov = 60f;
            // _desiredPosition is not reset, so the fixed and previous positions take the current
            // target, while the rotations return to identity.
            this._fixedPosition = this._previousPosition = this._desiredPosition;
            this._fixedRotation = this._previousRotation = this._desiredRotation = Quaternion.identity;

            // A null publish passes null data, so the full apply falls back to the default lock
            // and clip values.
            this.ApplyData(publish?.CameraData, true);
        }

        public void Tick()
        {
            // In XR the device owns the pose and LateTick reads it back, so Tick drives nothing.
            if (!_isInXr)
            {
                switch (_movementMode)
                {
                    case MovementModes.Immediate:
                        // The mode stays Immediate afterwards, so every later Tick snaps again.
                        SyncImmediate();
                        break;
                    case MovementModes.Slow:
                    case MovementModes.Fast:
                        // Exponential smoothing. With speed 5 and a 0.02 s frame the factor is
                        // 0.1, so each frame covers a tenth of the remaining gap. The target is
                        // approached, but this mode never ends on its own.
                        float abspeed = Mathf.Min(1, GetInterpolationSpeed(_movementMode) * Time.deltaTime);
                        _transform.position = Vector3.Lerp(_transform.position, _desiredPosition, abspeed);
                        _transform.rotation = Quaternion.Slerp(_transform.rotation, _desiredRotation, abspeed);
                        UnityCamera.fieldOfView = Mathf.Lerp(_previousFov, _desiredFov, abspeed);
                        // Storing the blended FOV makes the next frame blend from here, just as
                        // position blends from the current transform.
                        _previousFov = UnityCamera.fieldOfView;
                        break;
                    case MovementModes.Linear:
                    case MovementModes.EaseIn:
                    case MovementModes.EaseOut:
                    case MovementModes.EaseInOut:
                        // Blends from the pose captured when the transition began, not from the
                        // current transform, so the shape of the curve is kept.
                        float time = GetInterpolationTime(_movementMode);
                        _transform.position = Vector3.Lerp(_previousPosition, _desiredPosition, time);
                        _transform.rotation = Quaternion.Slerp(_previousRotation, _desiredRotation, time);
                        UnityCamera.fieldOfView = Mathf.Lerp(_previousFov, _desiredFov, time);

                        // When the curve ends, the mode drops to None, so later Ticks leave the
                        // pose alone until a new target arrives.
                        if (time >= 1f)
                        {
                            _isTransitioning = false;
                            _movementMode = MovementModes.None;
                            _previousFov = _desiredFov;
                        }
                        break;
                }

                // In the editor the camera is not moved here. Otherwise the camera copies the pose
                // transform.
                if (_camera.Value != null && !_isEditor)
                {
                    _cameraTransform.position = _transform.position;
                    _cameraTransform.rotation = _transform.rotation;
                }
            }
        }

        public void LateTick()
        {
            // Runs after Tick and copies the device's XR pose into the pose transform and the
            // targets, so when XR ends the camera resumes from that pose.
            if (_camera.Value != null && _isInXr)
            {
                _transform.position = _cameraTransform.position;
                _transform.rotation = _cameraTransform.rotation;
                _desiredPosition = _camera.Value.Position;
                _desiredRotation = _camera.Value.Rotation;
            }
        }

        public void ApplyData(CameraSettingsData data, bool applyFull)
        {
            // A full apply resets every field and uses the defaults wherever the data or a value
            // is null. A partial apply changes only the values that are present, and does nothing
            // for null data.
            if (applyFull)
            {
                _cameraTypeLocked.Value = data?.LockCameraType ?? CameraSettingsData.Defaults.LockCameraType;
                _nearClipPlane = data?.CameraNearClip ?? CameraSettingsData.Defaults.CameraNearClip;
                _farClipPlane = data?.CameraFarClip ?? CameraSettingsData.Defaults.CameraFarClip;
            }
            else
            {
                if (data == null)
                {
                    return;
                }

                if (data.LockCameraType.HasValue)
                {
                    _cameraTypeLocked.Value = data.LockCameraType.Value;
                }

                if (data.CameraNearClip.HasValue)
                {
                    _nearClipPlane = data.CameraNearClip.Value;
                }
                if (data.CameraFarClip.HasValue)
                {
                    _farClipPlane = data.CameraFarClip.Value;
                }
            }

            // Pushes the values to the attached camera so the camera matches the stored values.
            // Without a camera, SetCamera applies them later.
            if (Camera != null)
            {
                Camera.UnityCamera.nearClipPlane = _nearClipPlane;
                Camera.UnityCamera.farClipPlane = _farClipPlane;
            }
        }

        public void ApplyData(CameraChangeData data, StateData stateData, bool applyFull, bool syncImmediate)
        {
            // While connected, able to process commands and not the presenter, this method ignores
            // camera changes entirely, including syncImmediate.
            if (_explorerClient.IsConnected.Value && _explorerClient.CanProcessCommands && !_explorerClient.IsPresenter)
            {
                return;
            }

            // The current pose and FOV become the start of the next timed transition. Without a
            // camera, the earlier start values remain.
            if (Camera != null)
            {
                _previousPosition = _transform.position;
                _previousRotation = _transform.rotation;
                _previousFov = UnityCamera.fieldOfView;
            }

            if (applyFull)
            {

                _enableCameraTransition = stateData?.EnableCameraTransition ?? true;
                _cameraTransitionOrder = stateData?.CameraTransitionOrder ?? StateData.Defaults.CameraTransitionOrder;
                _cameraTransitionStyle = stateData?.CameraTransitionStyle ?? StateData.Defaults.CameraTransitionStyle;
                _cameraTransitionTime = stateData?.CameraTransitionTime ?? StateData.Defaults.CameraTransitionTime;

                // With CameraAfter, the camera waits for the state transition time before its
                // curve starts.
                if (_cameraTransitionOrder == StateData.CameraTransitionOrders.CameraAfter)
                {
                    _transitionDelayTime = stateData?.StateTransitionTime ?? StateData.Defaults.StateTransitionTime;
                }
                else
                {
                    _transitionDelayTime = 0;
                }

                // With transitions disabled, the pose is still applied once, on the first full
                // apply after construction or Reinitialize. Later full applies keep the current
                // pose.
                if (_enableCameraTransition || !_initialStateApplied)
                {
                    _initialStateApplied = true;
                    _desiredPosition = data?.Position ?? CameraChangeData.Defaults.Position;
                    _desiredRotation = data?.Rotation ?? CameraChangeData.Defaults.Rotation;
                    _focusDistance = data?.FocusDistance ?? CameraChangeData.Defaults.FocusDistance;
                    _fixedPosition = _desiredPosition;
                    _fixedRotation = _desiredRotation;
                    _initialFocusDistance = _focusDistance;

                    _movementMode = ConvertToMovementMode(_cameraTransitionStyle);
                    _startTransitionTime = Time.realtimeSinceStartup;
                    // Each new transition sets the FOV target back to the initial 60 degrees.
                    _desiredFov = _initialFov;

                    _isTransitioning = true;
                }
            }
            else
            {
                // Partial changes start no transition and keep the movement mode, so in mode None
                // the new target shows only after syncImmediate or a later mode change. Null data
                // returns before syncImmediate runs.
                if (data == null)
                {
                    return;
                }

                if (data.Position.HasValue)
                {
                    _desiredPosition = data.Position.Value;
                    _fixedPosition = data.Position.Value;
                }

                if (data.Rotation.HasValue)
                {
                    _desiredRotation = data.Rotation.Value;
                    _fixedRotation = data.Rotation.Value;
                }

                if (data.FocusDistance.HasValue)
                {
                    _focusDistance = data.FocusDistance.Value;
                }
            }

            if (syncImmediate)
            {
                SyncImmediate();
            }
        }

        public void SetCamera(IMtCamera camera, bool isInXr)
        {
            _isInXr = isInXr;
            _camera.Value = camera;
            // A null camera clears the transform, so the block below is skipped and only the
            // stream reports null.
            _cameraTransform = camera?.UnityCamera.transform;
            
            if (_cameraTransform != null)
            {
                camera.UnityCamera.nearClipPlane = _nearClipPlane;
                camera.UnityCamera.farClipPlane = _farClipPlane;
                // Snaps the newly attached camera to the current target so it never shows a stale
                // pose.
                SyncImmediate();
            }
        }

        public void SetHighlightsEnabled(bool enabled)
        {
            _highlightsEnabled.Value = enabled;
        }

        /// <summary>
        /// Puts the target pose on the pose transform at once and, outside the editor and XR, puts
        /// it on the camera together with the target FOV. The previous pose is set equal to the
        /// target, so a timed mode that stays set blends between equal poses and holds still. The
        /// movement mode itself is not changed.
        /// </summary>
        public void SyncImmediate()
        {
            _transform.position = _desiredPosition;
            _transform.rotation = _desiredRotation;

            if (Camera != null && !_isEditor && !_isInXr)
            {
                Camera.Position = _desiredPosition;
                Camera.Rotation = _desiredRotation;
                Camera.FieldOfView = _desiredFov;
            }

            _previousPosition = _desiredPosition;
            _previousRotation = _desiredRotation;
            _isTransitioning = false;
        }

        private CameraObject.MovementModes ConvertToMovementMode(StateData.CameraTransitionStyles transition)
        {
            switch (transition)
            {
                case StateData.CameraTransitionStyles.EaseInOut:
                    return CameraObject.MovementModes.EaseInOut;
                case StateData.CameraTransitionStyles.EaseIn:
                    return CameraObject.MovementModes.EaseIn;
                case StateData.CameraTransitionStyles.EaseOut:
                    return CameraObject.MovementModes.EaseOut;
                case StateData.CameraTransitionStyles.Linear:
                // Any style not listed here falls back to Linear.
                default:
                    return CameraObject.MovementModes.Linear;
            }
        }

        /// <summary>
        /// Tick calls this only for Slow and Fast; the time-based modes and None throw.
        /// </summary>
        private float GetInterpolationSpeed(CameraObject.MovementModes mode)
        {
            switch (mode)
            {
                case CameraObject.MovementModes.Slow:
                    return _settings.InterpolationSpeeds.Slow;

                case CameraObject.MovementModes.Fast:
                    return _settings.InterpolationSpeeds.Fast;

                case CameraObject.MovementModes.Immediate:
                    return _settings.InterpolationSpeeds.Immediate;

                case CameraObject.MovementModes.Linear:
                case CameraObject.MovementModes.EaseIn:
                case CameraObject.MovementModes.EaseOut:
                case CameraObject.MovementModes.EaseInOut:
                    throw Assert.CreateException("Time-based interpolation does not use Interpolation speed");

                default:
                    throw Assert.CreateException(string.Format("Camera movement mode '{0}' does not have a set interpolation speed", mode));
            }
        }

        private float GetInterpolationTime(CameraObject.MovementModes mode)
        {
            // Elapsed time after the delay, as a fraction of the transition time clamped to 0..1.
            // Example: a 2 s transition with a 1 s delay, 2 s after the start, gives (2 - 1) / 2 =
            // 0.5. Until the delay ends the value clamps to 0 and the camera holds the start pose.
            var fraction = Mathf.Clamp01((Time.realtimeSinceStartup - _startTransitionTime - _transitionDelayTime) / _cameraTransitionTime);

            switch (mode)
            {
                case CameraObject.MovementModes.Linear:
                    return fraction;
                case CameraObject.MovementModes.EaseOut:
                    // At fraction 0.5, EaseOut gives sin(π/4) ≈ 0.71 (fast, then slow), EaseIn
                    // gives 1 - cos(π/4) ≈ 0.29 (slow, then fast), and EaseInOut gives a
                    // smoothstep value of 0.5.
                    return Mathf.Sin(fraction * Mathf.PI / 2);
                case CameraObject.MovementModes.EaseIn:
                    return 1 - Mathf.Cos(fraction * Mathf.PI / 2);
                case CameraObject.MovementModes.EaseInOut:
                    return Mathf.SmoothStep(0, 1, fraction);
                case CameraObject.MovementModes.Slow:
                case CameraObject.MovementModes.Fast:
                    throw Assert.CreateException("speed-based interpolation does not use Interpolation Time");

                default:
                    throw Assert.CreateException(string.Format("Camera movement mode '{0}' does not have a set interpolation time", mode));
            }
        }

        #endregion

        #region Nested classes

        /// <summary>
        /// Zenject placeholder factory for creating instances through the container.
        /// </summary>
        public class Factory : PlaceholderFactory<CameraObject> { }

        #endregion

        #region IDisposable

        public override void Dispose()
        {
            base.Dispose();

            // Base disposal runs first. Setting the transform to null makes a repeated Dispose
            // skip the destroy.
            if (_transform != null)
            {
                MonoBehaviour.Destroy(_transform.gameObject);
                _transform = null;
            }
        }

        #endregion
    }
}
