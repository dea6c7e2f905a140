/*
 * Pooled handler that draws a camera's view frustum as lines and places three draggable controls
 * on it: the near plane, the far plane and the field of view. All camera values are read from edit
 * contexts. OnSpawned stores the contexts, spawns the controls and subscribes OnPostRender to the
 * camera's after-render stream, so every render redraws the frustum and repositions the controls.
 * A drag start on a control creates a change handler for that control's type, Update forwards to
 * that handler while dragging, and a drag end despawns it. OnDespawned tears all of this down and
 * resets the fields, so the asserts at the start of the next OnSpawned pass.
 */
using System.Collections.Generic;
using ModestTree;
using ModestTree.Util;
using UniRx;
using UnityEngine;
using Zenject;

namespace ModestTree.Mellevo
{
    public class GizmoHandlerCamera : IPoolable<Camera, int, Gizmo3dInputArgs.CameraArgsInfo, IEditContext, IEditContext>, IGizmoModeHandler
    {
        readonly GizmoControlHandlerSpawner _changeHandlerSpawner;
        readonly Settings _settings;
        readonly GizmoControlSpawner _gizmoControlSpawner;
        readonly Pool _pool;

        /// <summary>
        /// Collects the render subscription from OnSpawned and the drag subscriptions from
        /// SpawnControl. All of them are released together in OnDespawned.
        /// </summary>
        readonly DisposeGroup _disposables = new DisposeGroup();

        IEditContext _cameraFarClipContext;
        IEditContext _cameraNearClipContext;
        IEditContext _cameraFovContext;
        IEditContext _positionContext;
        IEditContext _aspectContext;
        IEditContext _rotationContext;
        Camera _camera;
        /// <summary>
        /// Passed to every control spawned in SpawnControl.
        /// </summary>
        int _renderLayer;

        /// <summary>
        /// _isDragging and _changeHandler are always set and cleared together: true with a handler
        /// during a drag, false with null otherwise.
        /// </summary>
        bool _isDragging;
        IGizmoControlHandler _changeHandler;

        /// <summary>
        /// Holds one control per ControlTypes value. Dictionary.Add throws on a duplicate key, so
        /// each type can be spawned only once between despawns.
        /// </summary>
        readonly Dictionary<ControlTypes, GizmoControl> _controls = new Dictionary<ControlTypes, GizmoControl>();

        public GizmoHandlerCamera(
            Pool pool,
            GizmoControlSpawner gizmoControlSpawner, Settings settings,
            GizmoControlHandlerSpawner changeHandlerSpawner)
        {
            _changeHandlerSpawner = changeHandlerSpawner;
            _settings = settings;
            _gizmoControlSpawner = gizmoControlSpawner;
            _pool = pool;

            // Gives a fresh instance the same cleared state that OnDespawned leaves behind.
            SetDefaults();
        }

        void SetDefaults()
        {
            _positionContext = null;
            _aspectContext = null;
            _rotationContext = null;
            _cameraFarClipContext = null;
            _cameraNearClipContext = null;
            _cameraFovContext = null;

            _camera = null;
            _renderLayer = 0;
        }

        public void Despawn()
        {
            _pool.Despawn(this);
        }

        public void OnSpawned(Camera camera, int renderLayer,
            Gizmo3dInputArgs.CameraArgsInfo cameraArgs,
            IEditContext positionContext, IEditContext rotationContext)
        {
            // Every field must be in the state SetDefaults and OnDespawned produce. Spawning again
            // without a despawn in between fails here.
            Assert.That(_disposables.IsEmpty);
            Assert.IsNull(_cameraFovContext);
            Assert.IsNull(_cameraNearClipContext);
            Assert.IsNull(_cameraFarClipContext);
            Assert.IsNull(_camera);
            Assert.That(_controls.Count == 0);
            Assert.IsNull(_positionContext);
            Assert.IsNull(_aspectContext);
            Assert.IsNull(_rotationContext);

            _cameraFarClipContext = cameraArgs.FarClipContext;
            _cameraNearClipContext = cameraArgs.NearClipContext;
            _cameraFovContext = cameraArgs.FovContext;
            _camera = camera;
            _renderLayer = renderLayer;
            _positionContext = positionContext;
            _rotationContext = rotationContext;
            _aspectContext = cameraArgs.AspectContext;

            // The controls must exist before OnPostRender is subscribed, because DrawGizmoHandle
            // looks up all three by key.
            SpawnControl(ControlTypes.Near, GizmoStyle.PositionStyle, Color.white);
            SpawnControl(ControlTypes.Far, GizmoStyle.PositionStyle, Color.white);
            SpawnControl(ControlTypes.Fov, GizmoStyle.PositionStyle, Color.white);

            // Reuses the events component if the camera already has one, instead of adding a
            // second.
            var cameraEvents = camera.gameObject.GetOrAddComp<CameraMonoBehaviourEvents>();
            cameraEvents.AfterRenderStream.Subscribe(new System.Action(OnPostRender)).AddTo(_disposables);
        }

        public void OnPostRender()
        {
            // Values are read fresh on every render, so edits made through the contexts elsewhere
            // show up on the next frame.
            var cameraFarClip = _cameraFarClipContext.GetValue<float>();
            var cameraNearClip = _cameraNearClipContext.GetValue<float>();
            var cameraFov = _cameraFovContext.GetValue<float>();

            var position = _positionContext.GetValue<Vector3>();
            var rotation = _rotationContext.GetValue<Quaternion>();
            var aspect = _aspectContext.GetValue<float>();

            DrawGizmo(cameraFarClip, cameraNearClip, cameraFov, position, rotation, aspect);
            DrawGizmoHandle(cameraFarClip, cameraNearClip, cameraFov, position, rotation, aspect);
        }

        void DrawGizmo(
            float farClipPlane, float nearClipPlane, float fieldOfView,
            Vector3 position, Quaternion rotation, float aspect)
        {
            // Points are added in pairs, one pair per edge: four edges of the far rectangle, four
            // of the near rectangle, and four joining matching corners. That gives 12 edges and 24
            // points.
            var vertices = new List<Vector3>();

            // These are half-extents, since the corners below use plus and minus. For example,
            // with a 60 degree field of view and a far distance of 100, the half-height is 100 *
            // tan(30°) ≈ 57.7. With an aspect of 1.5, the half-width is ≈ 86.6.
            var farPlaneHeight = farClipPlane * Mathf.Tan(fieldOfView * .5f * Mathf.Deg2Rad);
            var nearPlaneHeight = nearClipPlane * Mathf.Tan(fieldOfView * .5f * Mathf.Deg2Rad);

            var farPlaneWidth = farPlaneHeight * aspect;
            var nearPlaneWidth = nearPlaneHeight * aspect;

            // Each corner is built in camera-local space, with x and y as the half-extents and z
            // as the plane distance, then rotated by the camera rotation and offset by its
            // position.
            vertices.Add(position + rotation * new Vector3(farPlaneWidth, farPlaneHeight, farClipPlane));
            vertices.Add(position + rotation * new Vector3(farPlaneWidth, -farPlaneHeight, farClipPlane));

            vertices.Add(position + rotation * new Vector3(farPlaneWidth, -farPlaneHeight, farClipPlane));
            vertices.Add(position + rotation * new Vector3(-farPlaneWidth, -farPlaneHeight, farClipPlane));

            vertices.Add(position + rotation * new Vector3(-farPlaneWidth, -farPlaneHeight, farClipPlane));
            vertices.Add(position + rotation * new Vector3(-farPlaneWidth, farPlaneHeight, farClipPlane));

            vertices.Add(position + rotation * new Vector3(-farPlaneWidth, farPlaneHeight, farClipPlane));
            vertices.Add(position + rotation * new Vector3(farPlaneWidth, farPlaneHeight, farClipPlane));


            vertices.Add(position + rotation * new Vector3(nearPlaneWidth, nearPlaneHeight, nearClipPlane));
            vertices.Add(position + rotation * new Vector3(nearPlaneWidth, -nearPlaneHeight, nearClipPlane));

            vertices.Add(position + rotation * new Vector3(nearPlaneWidth, -nearPlaneHeight, nearClipPlane));
            vertices.Add(position + rotation * new Vector3(-nearPlaneWidth, -nearPlaneHeight, nearClipPlane));

            vertices.Add(position + rotation * new Vector3(-nearPlaneWidth, -nearPlaneHeight, nearClipPlane));
            vertices.Add(position + rotation * new Vector3(-nearPlaneWidth, nearPlaneHeight, nearClipPlane));

            vertices.Add(position + rotation * new Vector3(-nearPlaneWidth, nearPlaneHeight, nearClipPlane));
            vertices.Add(position + rotation * new Vector3(nearPlaneWidth, nearPlaneHeight, nearClipPlane));


            vertices.Add(position + rotation * new Vector3(farPlaneWidth, farPlaneHeight, farClipPlane));
            vertices.Add(position + rotation * new Vector3(nearPlaneWidth, nearPlaneHeight, nearClipPlane));

            vertices.Add(position + rotation * new Vector3(farPlaneWidth, -farPlaneHeight, farClipPlane));
            vertices.Add(position + rotation * new Vector3(nearPlaneWidth, -nearPlaneHeight, nearClipPlane));

            vertices.Add(position + rotation * new Vector3(-farPlaneWidth, farPlaneHeight, farClipPlane));
            vertices.Add(position + rotation * new Vector3(-nearPlaneWidth, nearPlaneHeight, nearClipPlane));

            vertices.Add(position + rotation * new Vector3(-farPlaneWidth, -farPlaneHeight, farClipPlane));
            vertices.Add(position + rotation * new Vector3(-nearPlaneWidth, -nearPlaneHeight, nearClipPlane));

            GizmoUtil.DrawLines(vertices, Color.white);
        }

        void DrawGizmoHandle(
            float farClipPlane, float nearClipPlane, float fieldOfView,
            Vector3 position, Quaternion rotation, float aspect)
        {
            // All three controls use the same uniform scale: the frustum height returned for the
            // camera position multiplied by ControlScaleToFrustumRatio.
            var hScale = GizmoHandlerUtil.GetFrustumHeightAtPosition(_camera, position) * _settings.ControlScaleToFrustumRatio;

            var neartc = _controls[ControlTypes.Near].transform;
            neartc.position = position + rotation * (Vector3.forward * nearClipPlane);
            // The near control faces back toward the camera (negative forward), while the far
            // control below faces away (positive forward). Both keep the camera's up direction.
            neartc.rotation = Quaternion.LookRotation(-(rotation * Vector3.forward), rotation * Vector3.up);
            neartc.localScale = Vector3.one * hScale;

            var fartc = _controls[ControlTypes.Far].transform;
            fartc.position = position + rotation * (Vector3.forward * farClipPlane);
            fartc.rotation = Quaternion.LookRotation((rotation * Vector3.forward), rotation * Vector3.up);
            fartc.localScale = Vector3.one * hScale;

            var fovtc = _controls[ControlTypes.Fov].transform;
            // Sits at the middle of the far plane's right edge. Its x is the far half-width (the
            // same value as farPlaneWidth in DrawGizmo), y is 0 and z is the far distance.
            fovtc.position = position + (rotation
                * new Vector3(farClipPlane * Mathf.Tan(fieldOfView * .5f * Mathf.Deg2Rad) * aspect, 0, farClipPlane));
            fovtc.rotation = Quaternion.LookRotation(rotation * Vector3.right, rotation * Vector3.up);
            fovtc.localScale = Vector3.one * hScale;
        }

        GizmoControl SpawnControl(ControlTypes type, GizmoStyle style, Color color)
        {
            // The control is named by its enum value: "Near", "Far" or "Fov".
            var control = _gizmoControlSpawner.Spawn(type.ToString(), style, color, _renderLayer);

            // The lambda captures type, so the drag start knows which control was grabbed.
            control.GizmoDragStarted.Subscribe((_) => OnGizmoChangeStarted(type)).AddTo(_disposables);
            control.GizmoDragEnded.Subscribe((_) => OnGizmoChangeEnded()).AddTo(_disposables);

            _controls.Add(type, control);

            return control;
        }

        void OnGizmoChangeStarted(ControlTypes type)
        {
            // Only one drag may run at a time. A second start before the matching end fails these
            // asserts.
            Assert.That(!_isDragging);
            Assert.IsNull(_changeHandler);
            _changeHandler = GetChangeHandler(type);
            _isDragging = true;
        }

        void OnGizmoChangeEnded()
        {
            Assert.That(_isDragging);
            Assert.IsNotNull(_changeHandler);

            _changeHandler.Despawn();
            _changeHandler = null;
            _isDragging = false;
        }

        IGizmoControlHandler GetChangeHandler(ControlTypes type)
        {
            // The axes are taken from the rotation at the moment the drag starts. The clip-plane
            // handlers move along forward and the field-of-view handler along right. The bool
            // argument is true for the near plane and false for the far plane.
            var r = _rotationContext.GetValue<Quaternion>();
            var f = r * Vector3.forward;
            var ri = r * Vector3.right;

            switch (type)
            {
                case ControlTypes.Near:
                    {
                        return _changeHandlerSpawner.SpawnDragCameraClipPlaneOnAxis(
                            _camera, _positionContext, _cameraNearClipContext, _cameraFarClipContext, true, f);
                    }
                case ControlTypes.Far:
                    {
                        return _changeHandlerSpawner.SpawnDragCameraClipPlaneOnAxis(
                            _camera, _positionContext, _cameraNearClipContext, _cameraFarClipContext, false, f);
                    }
                case ControlTypes.Fov:
                    {
                        return _changeHandlerSpawner.SpawnDragCameraFovOnAxis(
                            _camera, _positionContext, _cameraFovContext, ri);
                    }
            }

            // Reached only for a ControlTypes value the switch does not handle.
            throw Assert.CreateException();
        }

        public void Update()
        {
            // Does nothing unless a drag is active, so it is harmless to call every frame.
            if (_isDragging)
            {
                _changeHandler.Update();
            }
        }

        public void OnDespawned()
        {
            // Subscriptions are released before the drag is ended and the controls are despawned.
            _disposables.Flush();

            // A drag still running at despawn is ended here, which despawns its handler and clears
            // _isDragging.
            if (_changeHandler != null)
            {
                OnGizmoChangeEnded();
            }

            foreach (var control in _controls.Values)
            {
                control.Despawn();
            }
            _controls.Clear();

            // Clears the contexts, camera and render layer so the asserts at the start of
            // OnSpawned hold for the next spawn.
            SetDefaults();
        }

        /// <summary>
        /// Supplies the five OnSpawned arguments in order: camera, render layer, camera args,
        /// position context and rotation context.
        /// </summary>
        public class Pool : PoolableMemoryPool<Camera, int, Gizmo3dInputArgs.CameraArgsInfo, IEditContext, IEditContext, GizmoHandlerCamera>
        {
        }

        [System.Serializable]
        public class Settings
        {
            /// <summary>
            /// Multiplier applied to the frustum height in DrawGizmoHandle to size the controls.
            /// </summary>
            public float ControlScaleToFrustumRatio;
        }

        enum ControlTypes
        {
            Near,
            Far,
            Fov
        }
    }
}
