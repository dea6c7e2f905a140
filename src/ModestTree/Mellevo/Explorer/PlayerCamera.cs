/*
 * Wraps a Unity Camera so the rest of the game sees one camera object: most properties pass
 * straight through to the camera, while position and rotation are targets that Tick eases the
 * transform toward each frame at a speed set by MovementMode. Initialize must run before state
 * changes reach the camera, because it subscribes OnStateChanged to the state manager's
 * active-state stream. On each state change the camera takes its pose and focus distance from the
 * state when the client is offline, then records that pose as the fixed pose. Reinitialize resets
 * the clip planes and type lock to defaults before applying any overrides from camera data.
 * Dispose destroys the camera's GameObject and then ends the subscription.
 */
using System;
using UnityEngine;
using ModestTree;
using Zenject;
using UnityEngine.SceneManagement;
using ModestTree.Util;
using UniRx;

namespace ModestTree.Mellevo.Explorer
{
    /// <summary>
    /// The camera transform eases each tick toward the desired position and rotation; Position and
    /// Rotation read and write those targets, not the current transform.
    /// </summary>
    public class PlayerCamera : DisposableCollectorBase, IMtCamera, IInitializable, ITickable
    {
        /// <summary>
        /// Per-mode easing rates, read only by GetInterpolationSpeed; Tick multiplies them by frame
        /// time, so they are rates per second, and any value whose product with the frame time
        /// reaches 1 snaps to the target in one frame.
        /// </summary>
        [Serializable]
        public class Settings
        {
            [Serializable]
            public class InterpolationSpeedInfo
            {
                public float Slow;
                public float Fast;
                public float Immediate;
            }

            public InterpolationSpeedInfo InterpolationSpeeds;
        }

        /// <summary>
        /// None gives a speed of 0, so Tick leaves the transform where it is and IsTransitioning
        /// reports false. Slow is the default value, so a new camera eases at Slow speed until
        /// MovementMode is set.
        /// </summary>
        public enum MovementModes
        {
            Slow,
            Fast,
            Immediate,
            None
        }

        /// <summary>
        /// ResetToDefault sets this to false and ApplyCameraData overrides it from LockCameraType;
        /// outside code sees it only through the read-only CameraTypeLocked.
        /// </summary>
        readonly ReactiveProperty<bool> _cameraTypeLocked = new ReactiveProperty<bool>();

        /// <summary>
        /// Starting each event with an empty delegate lets the class raise it without a null check
        /// when nobody has subscribed.
        /// </summary>
        public event Action FocusDistanceChanged = delegate { };
        public event Action PositionChanged = delegate { };
        public event Action RotationChanged = delegate { };

        /// <summary>
        /// The setter raises PositionChanged even when the value is unchanged, unlike
        /// FocusDistance, which raises its event only on a change.
        /// </summary>
        public Vector3 Position
        {
            get
            {
                return _desiredPosition;
            }
            set
            {
                _desiredPosition = value;
                PositionChanged();
            }
        }

        public Quaternion Rotation
        {
            get
            {
                return _desiredRotation;
            }
            set
            {
                _desiredRotation = value;
                RotationChanged();
            }
        }

        public Camera UnityCamera
        {
            get
            {
                return _camera;
            }
        }

        public GameObject GameObject
        {
            get
            {
                return _camera.gameObject;
            }
        }
        
        public bool IsEnabled
        {
            get
            {
                return _camera.enabled;
            }
            set
            {
                _camera.enabled = value;
            }
        }

        public float AspectRatio
        {
            get
            {
                return _camera.aspect;
            }
            set
            {
                _camera.aspect = value;
            }
        }

        public float OrthoSize
        {
            get
            {
                return _camera.orthographicSize;
            }
            set
            {
                _camera.orthographicSize = value;
            }
        }

        /// <summary>
        /// The setter turns every value other than Orthographic into perspective.
        /// </summary>
        public ProjectionType ProjectionType
        {
            get
            {
                if (_camera.orthographic)
                {
                    return ProjectionType.Orthographic;
                }

                return ProjectionType.Perspective;
            }
            set
            {
                _camera.orthographic = (value == ProjectionType.Orthographic);
            }
        }

        public RenderTexture TargetTexture
        {
            get
            {
                return _camera.targetTexture;
            }
            set
            {
                _camera.targetTexture = value;
            }
        }

        /// <summary>
        /// The comparison is exact, so setting the current value again raises nothing.
        /// </summary>
        public float FocusDistance
        {
            get
            {
                return _focusDistance;
            }
            set
            {
                if (_focusDistance != value)
                {
                    _focusDistance = value;
                    FocusDistanceChanged();
                }
            }
        }

        /// <summary>
        /// This reads the current transform, not the target rotation, so while easing it lags
        /// behind Rotation.
        /// </summary>
        public Vector3 LookDirection
        {
            get
            {
                return _camera.transform.forward;
            }
        }

        public Rect ViewportRect
        {
            get
            {
                return _camera.rect;
            }
        }

        public CameraClearFlags ClearFlags
        {
            get
            {
                return _camera.clearFlags;
            }
            set
            {
                _camera.clearFlags = value;
            }
        }

        public Color BackgroundColor
        {
            get
            {
                return _camera.backgroundColor;
            }
            set
            {
                _camera.backgroundColor = value;
            }
        }

        public int CullingMask
        {
            get
            {
                return _camera.cullingMask;
            }
            set
            {
                _camera.cullingMask = value;
            }
        }

        public float Depth
        {
            get
            {
                return _camera.depth;
            }
        }

        public float FieldOfView
        {
            get
            {
                return _camera.fieldOfView;
            }
            set
            {
                _camera.fieldOfView = value;
            }
        }

        public float NearClipPlane
        {
            get
            {
                return _camera.nearClipPlane;
            }
            set
            {
                _camera.nearClipPlane = value;
            }
        }

        public float PixelWidth
        {
            get
            {
                return _camera.pixelWidth;
            }
        }
        public float PixelHeight
        {
            get
            {
                return _camera.pixelHeight;
            }
        }

        public float FarClipPlane
        {
            get
            {
                return _camera.farClipPlane;
            }
            set
            {
                _camera.farClipPlane = value;
            }
        }

        /// <summary>
        /// This combines the target Position with the current forward vector. For example, Position
        /// (0,0,0), forward (0,0,1) and FocusDistance 50 give (0,0,50); while rotating, the point
        /// is off the target's line of sight.
        /// </summary>
        public Vector3 FocusPoint
        {
            get
            {
                return this.Position + this.LookDirection * this.FocusDistance;
            }
        }

        public Vector3 UpDirection
        {
            get
            {
                return _camera.transform.up;
            }
        }

        public Vector3 RightDirection
        {
            get
            {
                return _camera.transform.right;
            }
        }

        public Vector3 ForwardDirection
        {
            get
            {
                return _camera.transform.forward;
            }
        }

        /// <summary>
        /// The pose a fixed camera returns to: the active state's camera pose unless a script sets it.
        /// </summary>
        public Vector3 FixedPosition { get; set; }
        /// <summary>
        /// OnStateChanged sets this together with FixedPosition from the same targets.
        /// </summary>
        public Quaternion FixedRotation { get; set; }
        /// <summary>
        /// Captured once in the constructor; later FieldOfView changes do not update it.
        /// </summary>
        public float InitialFieldOfView { get; private set; }
        /// <summary>
        /// Stays 50 until the first state change, which copies the current FocusDistance into it.
        /// </summary>
        public float InitialFocusDistance { get; private set; } = 50;

        /// <summary>
        /// True while the transform is still easing toward the desired pose.
        /// </summary>
        public bool IsTransitioning
        {
            get
            {
                // Exact comparisons; in None mode this is false even when the pose differs from
                // the targets.
                return _movementMode != MovementModes.None
                    && (_transform.position != _desiredPosition || _transform.rotation != _desiredRotation);
            }
        }

        public IReadOnlyReactiveProperty<bool> CameraTypeLocked
        {
            get
            {
                return _cameraTypeLocked;
            }
        }

        /// <summary>
        /// Subscriptions are forwarded to the events component on the camera's GameObject, so the
        /// handlers are stored there rather than on this object.
        /// </summary>
        public event Action BeforeRender
        {
            add
            {
                _cameraEvents.BeforeRender += value;
            }
            remove
            {
                _cameraEvents.BeforeRender -= value;
            }
        }

        public event Action AfterRender
        {
            add
            {
                _cameraEvents.AfterRender += value;
            }
            remove
            {
                _cameraEvents.AfterRender -= value;
            }
        }

        public event Action BeforeCull
        {
            add
            {
                _cameraEvents.BeforeCull += value;
            }
            remove
            {
                _cameraEvents.BeforeCull -= value;
            }
        }

        readonly ExplorerClient _explorerClient;
        readonly StateManager _stateManager;
        readonly Settings _settings;
        readonly Camera _camera;

        /// <summary>
        /// Targets the transform moves toward in Tick, not where the camera is this frame.
        /// </summary>
        Vector3 _desiredPosition;
        Quaternion _desiredRotation;
        /// <summary>
        /// Starts at the same 50 as InitialFocusDistance.
        /// </summary>
        float _focusDistance = 50;

        PlayerCamera.MovementModes _movementMode;

        /// <summary>
        /// Set in the constructor; it carries the render events and the image effects added through
        /// this class.
        /// </summary>
        CameraMonoBehaviourEvents _cameraEvents;

        public PlayerCamera.MovementModes MovementMode
        {
            get
            {
                return _movementMode;
            }
            set
            {
                _movementMode = value;
            }
        }

        public PlayerCamera(
            ExplorerClient explorerClient,
            StateManager stateManager,
            PlayerCamera.Settings settings,
            Camera camera)
        {
            _explorerClient = explorerClient;
            _stateManager = stateManager;
            _settings = settings;
            _camera = camera;
            // The transform is cached once here; Tick, SyncImmediate and IsBehindCamera all use
            // this cached reference.
            _transform = _camera.transform;
            InitialFieldOfView = _camera.fieldOfView;

             _cameraEvents = _camera.gameObject.GetOrAddComp<CameraMonoBehaviourEvents>();
        }

        public void Initialize()
        {
            // AddTo ties the subscription to this collector, so base.Dispose ends it.
            _stateManager.ActiveStateChangedStream.Subscribe(OnStateChanged)
                .AddTo(this);
        }

        /// <summary>
        /// The camera's GameObject is destroyed before the subscriptions end, so members that touch
        /// the camera are not usable after Dispose.
        /// </summary>
        public override void Dispose()
        {
            if (_camera != null)
            {
                GameObject.Destroy(_camera.gameObject);
            }
            base.Dispose();
        }

        Transform _transform;
        float? _transitionTime = null;
        float _currentTime = 0f;

        public void Tick()
        {
            // The step is capped at 1 so a large speed or long frame snaps to the target rather
            // than overshooting it. With speed 5 at 60 fps each frame covers about 8% of the gap.
            float interpolationSpeed = Mathf.Min(1f, GetInterpolationSpeed(_movementMode) * Time.deltaTime);
            // Easing from the current position each frame closes a fixed share of the remaining
            // gap, so movement slows as it nears the target.
            _transform.position = Vector3.Lerp(_transform.position, _desiredPosition, interpolationSpeed);
            _transform.rotation = Quaternion.Slerp(_transform.rotation, _desiredRotation, interpolationSpeed);
        }

        /// <summary>
        /// Unlike the Position and Rotation setters, this raises no changed events.
        /// </summary>
        public void StartTransition(Vector3 position, Quaternion rotation)
        {
            // The movement mode is not changed here; Tick eases at whatever speed MovementMode
            // currently gives.
            _desiredPosition = position;
            _desiredRotation = rotation;
        }

        /// <summary>
        /// Puts the transform on the targets at once, skipping easing, for example after a
        /// teleport.
        /// </summary>
        public void SyncImmediate()
        {
            // Afterwards the pose equals the targets, so IsTransitioning is false until a target
            // changes.
            _transform.position = _desiredPosition;
            _transform.rotation = _desiredRotation;
        }

        public void Reinitialize(PublishData publishData)
        {
            // CameraData may be null, in which case only the defaults are applied.
            Reinitialize(publishData.CameraData);
        }

        public void Reinitialize(CameraSettingsData cameraData)
        {
            // Defaults come first so settings missing from cameraData fall back to them, not to
            // values from an earlier call.
            ResetToDefault();
            ApplyCameraData(cameraData);
        }

        public void ResetToDefault()
        {
            _cameraTypeLocked.Value = false;

            // Only the clip planes and the type lock are reset; field of view, projection and
            // other camera settings keep their current values.
            _camera.nearClipPlane = CameraSettingsData.Defaults.CameraNearClip;
            _camera.farClipPlane = CameraSettingsData.Defaults.CameraFarClip;
        }

        private void ApplyCameraData(CameraSettingsData cameraData)
        {
            // Null data leaves the camera at the defaults.
            if (cameraData == null)
            {
                return;
            }
            // Each field is optional; only the ones that hold a value override the defaults.
            if (cameraData.LockCameraType.HasValue)
            {
                _cameraTypeLocked.Value = cameraData.LockCameraType.Value;
            }

            if(cameraData.CameraNearClip.HasValue)
            {
                _camera.nearClipPlane = cameraData.CameraNearClip.Value;
            }

            if (cameraData.CameraFarClip.HasValue)
            {
                _camera.farClipPlane = cameraData.CameraFarClip.Value;
            }
        }

        /// <summary>
        /// When connected, the targets are left as they are, yet the fixed pose is still recorded
        /// from the current targets.
        /// </summary>
        void OnStateChanged(StateManager.StateDataChangeArgs args)
        {
            var newState = args.StateData;

            // Offline, the saved view state drives the camera; every CameraChange value must be
            // set, or Value throws. Position and rotation skip their changed events.
            if (!_explorerClient.IsConnected.Value)
            {
                _desiredPosition = newState.CameraChange.Position.Value;
                _desiredRotation = newState.CameraChange.Rotation.Value;
                // Going through the property raises FocusDistanceChanged only if the saved
                // distance differs.
                this.FocusDistance = newState.CameraChange.FocusDistance.Value;
            }
            FixedPosition = _desiredPosition;
            FixedRotation = _desiredRotation;
            InitialFocusDistance = this.FocusDistance;
        }

        /// <summary>
        /// Maps a mode to its rate from Settings; Tick is its only caller.
        /// </summary>
        float GetInterpolationSpeed(MovementModes mode)
        {
            switch (mode)
            {
                case MovementModes.Slow:
                {
                    return _settings.InterpolationSpeeds.Slow;
                }
                case MovementModes.Fast:
                {
                    return _settings.InterpolationSpeeds.Fast;
                }
                case MovementModes.Immediate:
                {
                    return _settings.InterpolationSpeeds.Immediate;
                }
                case MovementModes.None:
                {
                    return 0f;
                }
                default:
                {
                    // An unknown mode is treated as a programming error.
                    throw ModestTree.Assert.CreateException();
                }
            }
        }

        public Plane[] GetFrustumPlanes()
        {
            // The planes come from the camera's current transform, not from the target pose.
            return GeometryUtility.CalculateFrustumPlanes(_camera);
        }

        public void Render()
        {
            _camera.Render();
        }

        public void AddImageEffect(ICameraImageEffect effect, int priority = 0)
        {
            _cameraEvents.AddImageEffect(effect, priority);
        }

        public void RemoveImageEffect(ICameraImageEffect effect)
        {
            _cameraEvents.RemoveImageEffect(effect);
        }

        public Vector3 ViewportToWorldPoint(Vector2 viewportPos)
        {
            // Points are placed just past the near plane so they map to a spot inside the view
            // frustum rather than on its clipping edge.
            return _camera.ViewportToWorldPoint(
                new Vector3(
                    viewportPos.x, viewportPos.y, _camera.nearClipPlane + 0.01f));
        }

        public Ray ScreenPointToRay(Vector3 screenPos)
        {
            return _camera.ScreenPointToRay(screenPos);
        }

        /// <summary>
        /// Uses the same small offset past the near plane as ViewportToWorldPoint.
        /// </summary>
        public Vector3 ScreenToWorldPoint(Vector2 screenPos)
        {
            return _camera.ScreenToWorldPoint(
                new Vector3(
                    screenPos.x, screenPos.y, _camera.nearClipPlane + 0.01f));
        }

        public Vector3 WorldToViewportPoint(Vector3 worldPos)
        {
            return _camera.WorldToViewportPoint(worldPos);
        }

        public Vector3 WorldToScreenPoint(Vector3 worldPos)
        {
            return _camera.WorldToScreenPoint(worldPos);
        }

        public Ray ViewportPointToRay(Vector3 viewportPos)
        {
            return _camera.ViewportPointToRay(viewportPos);
        }

        /// <summary>
        /// Measured from the current transform rather than the target pose, so results lag behind a
        /// camera that is still easing.
        /// </summary>
        public bool IsBehindCamera(Vector3 worldPos)
        {
            // Points exactly at the camera normalize to zero, give a dot of 0 and count as behind.
            var playerToObject = (worldPos - _transform.position).normalized;
            // Points level with the camera plane count as behind as well.
            return Vector3.Dot(_transform.forward, playerToObject) <= float.Epsilon;
        }

        public void LookAt(Vector3 position)
        {
            // Uses world up as the up vector.
            LookAt(position, Vector3.up);
        }

        public void LookAt(Vector3 position, Vector3 up)
        {
            // Focus distance is measured from the desired Position, which can differ from the
            // transform while easing.
            this.FocusDistance = (position - this.Position).magnitude;
            // This turns the transform directly and makes the result the new target rotation.
            _camera.transform.LookAt(position, up);
            _desiredRotation = _camera.transform.rotation;
            RotationChanged();
        }

        /// <summary>
        /// The size is the camera's pixel size truncated to whole pixels, with a 16-bit depth
        /// buffer.
        /// </summary>
        public RenderTexture AllocateTempTexture()
        {
            // Temporary textures come from a pool and must be handed back through
            // RenderTexture.ReleaseTemporary.
            return RenderTexture.GetTemporary(
                (int)this.PixelWidth, (int)this.PixelHeight, 16);
        }

        /// <summary>
        /// Same effect as setting IsEnabled to true; Disable matches setting it to false.
        /// </summary>
        public void Enable()
        {
            _camera.enabled = true;
        }

        public void Disable()
        {
            _camera.enabled = false;
        }
    }
}
