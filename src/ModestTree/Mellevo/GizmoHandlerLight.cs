/*
 * Shows a rotation gizmo for an object held in a position and a rotation edit context, and lets
 * two draggable controls turn it. OnSpawned stores the camera and both contexts, spawns a
 * horizontal and a vertical control, and subscribes OnPostRender to the camera's after-render
 * stream. Each rendered frame then redraws the wire rings and re-places the controls from the
 * current context values. A drag start on a control spawns a rotate-around-axis change handler,
 * which Update drives until the drag ends. OnDespawned undoes all of this, and OnSpawned's asserts
 * require that before the instance is reused.
 */
using System.Collections.Generic;
using ModestTree.Util;
using UniRx;
using Zenject;
using UnityEngine;
using ModestTree;
using System;

namespace ModestTree.Mellevo
{
    public class GizmoHandlerLight : IPoolable<Camera, int, IEditContext, IEditContext>, IGizmoModeHandler
    {
        private readonly Gizmo3dUserSettings _gizmoModel;
        private readonly Settings _settings;
        private readonly GizmoControlHandlerSpawner _changeHandlerSpawner;
        private readonly Pool _pool;
        private readonly GizmoControlSpawner _gizmoControlSpawner;

        /// <summary>
        /// Holds every subscription made while spawned: the control drag events and the render
        /// callback. OnDespawned flushes it, and OnSpawned asserts it is empty.
        /// </summary>
        private readonly DisposeGroup _disposables = new DisposeGroup();

        private IEditContext _positionContext;
        private IEditContext _rotationContext;
        private Camera _camera;
        private int _renderLayer;

        private Vector3 _startDragPosition;
        private bool _isDragging;
        private IGizmoControlHandler _changeHandler;
        /// <summary>
        /// One control per ControlTypes value, filled in OnSpawned and cleared in OnDespawned.
        /// GetChangeHandler and DrawGizmoHandle index it directly, so they only work while spawned.
        /// </summary>
        private readonly Dictionary<ControlTypes, GizmoControl> _controls = new Dictionary<ControlTypes, GizmoControl>();

        /// <summary>
        /// Segments per ring. 36 gives 10 degrees per segment, so i % 6 picks every 60 degrees and
        /// i % 3 every 30 degrees.
        /// </summary>
        private const int SampleLinesCount = 36;

        public GizmoHandlerLight(
            GizmoControlSpawner gizmoControlSpawner, Pool pool,
            GizmoControlHandlerSpawner changeHandlerSpawner,
            Settings settings, Gizmo3dUserSettings gizmoModel)
        {
            _gizmoModel = gizmoModel;
            _settings = settings;

            _changeHandlerSpawner = changeHandlerSpawner;
            _pool = pool;
            _gizmoControlSpawner = gizmoControlSpawner;

            // Also run on despawn, so a newly built instance and a returned one pass the same
            // OnSpawned asserts.
            SetDefaults();
        }

        private Vector3 GetCurrentPosition()
        {
            return _positionContext.GetValue<Vector3>();
        }

        private void SetDefaults()
        {
            _positionContext = null;
            _rotationContext = null;
            _camera = null;
            _renderLayer = 0;
            _startDragPosition = Vector3.zero;
            _isDragging = false;
            _changeHandler = null;
        }

        public void Despawn()
        {
            _pool.Despawn(this);
        }

        private GizmoControl SpawnControl(ControlTypes type, GizmoStyle style, Color color)
        {
            // The type name is passed as the control's name. Each drag event stays tied to this
            // type through the captured parameter.
            var control = _gizmoControlSpawner.Spawn(type.ToString(), style, color, _renderLayer);

            control.GizmoDragStarted.Subscribe(_ => OnGizmoChangeStarted(type)).AddTo(_disposables);
            control.GizmoDragEnded.Subscribe(_ => OnGizmoChangeEnded()).AddTo(_disposables);

            // Add throws if a type is spawned twice before the dictionary is cleared.
            _controls.Add(type, control);

            return control;
        }

        public void OnSpawned(Camera camera,
            int renderLayer,
            IEditContext positionContext,
            IEditContext rotationContext)
        {
            // These hold only if the instance is new or OnDespawned ran since the last spawn.
            Assert.That(_disposables.IsEmpty);
            Assert.That(_controls.Count == 0);
            Assert.IsNull(_positionContext);
            Assert.IsNull(_camera);

            _camera = camera;
            _renderLayer = renderLayer;

            _positionContext = positionContext;
            _rotationContext = rotationContext;

            SpawnControl(ControlTypes.Horizontal, GizmoStyle.RotationStyle, GizmoSettings.XAxisColor);
            SpawnControl(ControlTypes.Vertical, GizmoStyle.SunStyle, GizmoSettings.YAxisColor);

            // Redrawing follows the camera's after-render events, not Update. The subscription
            // ends when _disposables is flushed.
            camera.gameObject.GetOrAddComp<CameraMonoBehaviourEvents>().AfterRenderStream.Subscribe(_ => OnPostRender()).AddTo(_disposables);
        }

        private void OnGizmoChangeEnded()
        {
            Assert.That(_isDragging);
            Assert.IsNotNull(_changeHandler);

            _changeHandler.Despawn();
            _changeHandler = null;
            _isDragging = false;
        }

        private void OnGizmoChangeStarted(ControlTypes type)
        {
            // Only one drag can run at a time: a second control starting while one is dragging
            // fails this assert.
            Assert.That(!_isDragging);
            Assert.IsNull(_changeHandler);

            // The handler is created before the drag flag is set, so Update never sees the flag
            // without a handler.
            _changeHandler = GetChangeHandler(type);
            _startDragPosition = GetCurrentPosition();
            _isDragging = true;
        }

        public void Update()
        {
            if (_isDragging)
            {
                _changeHandler.Update();
            }
        }

        private IGizmoControlHandler GetChangeHandler(ControlTypes type)
        {
            switch (type)
            {
                case ControlTypes.Horizontal:
                    {
                        return _changeHandlerSpawner.SpawnRotateAroundAxis(
                            _controls[type], _camera, _positionContext, _rotationContext,
                            Vector3.up);
                    }
                case ControlTypes.Vertical:
                    {
                        // The vertical control turns about the object's local right axis as it is
                        // at drag start. For an identity rotation this is world X, and it does not
                        // follow the rotation during the drag.
                        var localNormal = _rotationContext.GetValue<Quaternion>() * Vector3.right;
                        return _changeHandlerSpawner.SpawnRotateAroundAxis(
                            _controls[type], _camera, _positionContext, _rotationContext,
                            localNormal);
                    }
                default:
                    {
                        throw Assert.CreateException();
                    }
            }
        }

        public void OnDespawned()
        {
            // Subscriptions go first, so no drag or render event reaches this instance while it is
            // being torn down.
            _disposables.Flush();

            // A drag still in progress is ended here, so its change handler is despawned too.
            if (_changeHandler != null)
            {
                OnGizmoChangeEnded();
            }

            foreach (var control in _controls.Values)
            {
                control.Despawn();
            }

            _controls.Clear();

            SetDefaults();
        }

        public void OnPostRender()
        {
            var position = _positionContext.GetValue<Vector3>();
            var rotation = _rotationContext.GetValue<Quaternion>();

            // Gizmo size scales with the frustum height at the object, keeping a steady on-screen
            // size at any distance. For example, a height of 10 and a ratio of 0.2 give a length
            // of 2.
            var frustumHeight = GizmoHandlerUtil.GetFrustumHeightAtPosition(_camera, position);
            var length = frustumHeight * _settings.LengthToFrustumRatio;
            var scale = frustumHeight * _settings.ControlScaleToFrustumRatio;

            DrawGizmo(position, rotation, length);
            DrawGizmoHandle(position, rotation, length, scale);
        }

        private void DrawGizmo(Vector3 position, Quaternion rotation, float length)
        {
            List<Vector3> list = new List<Vector3>();
            for (int i = 0; i < SampleLinesCount; i++)
            {
                // First shape: a ring of radius length/4, centred length units behind the object
                // along its rotated back axis and lying in the rotated XY plane. Points are added
                // in pairs, one pair per segment.
                list.Add(rotation * Vector3.back * length + position + rotation * new Vector3(Mathf.Cos(i * 2 * Mathf.PI / SampleLinesCount) * length / 4, Mathf.Sin(i * 2 * Mathf.PI / SampleLinesCount) * length / 4, 0));
                list.Add(rotation * Vector3.back * length + position + rotation * new Vector3(Mathf.Cos((i + 1) * 2 * Mathf.PI / SampleLinesCount) * length / 4, Mathf.Sin((i + 1) * 2 * Mathf.PI / SampleLinesCount) * length / 4, 0));
                // Every 60 degrees (six times), a line runs from the ring length units along
                // rotated forward. It ends in the plane through the object, so the ring and lines
                // form an open cylinder reaching back to it.
                if (i % 6 == 0)
                {
                    list.Add(rotation * Vector3.back * length + position + rotation * new Vector3(Mathf.Cos(i * 2 * Mathf.PI / SampleLinesCount) * length / 4, Mathf.Sin(i * 2 * Mathf.PI / SampleLinesCount) * length / 4, 0));
                    list.Add(rotation * Vector3.back * length + position + rotation * new Vector3(Mathf.Cos(i * 2 * Mathf.PI / SampleLinesCount) * length / 4, Mathf.Sin(i * 2 * Mathf.PI / SampleLinesCount) * length / 4, length));
                }
            }
            GizmoUtil.DrawLines(list, _settings.LightColor);
            list.Clear();

            for (int i = 0; i < SampleLinesCount; i++)
            {
                // Second ring: radius length in the world XZ plane around the object, with a tick
                // every 30 degrees running from the rim inward to 90 percent of the radius.
                list.Add(position + length * new Vector3(Mathf.Cos(i * 2 * Mathf.PI / SampleLinesCount), 0, Mathf.Sin(i * 2 * Mathf.PI / SampleLinesCount)));
                list.Add(position + length * new Vector3(Mathf.Cos((i + 1) * 2 * Mathf.PI / SampleLinesCount), 0, Mathf.Sin((i + 1) * 2 * Mathf.PI / SampleLinesCount)));
                if (i % 3 == 0)
                {
                    list.Add(position + length * new Vector3(Mathf.Cos(i * 2 * Mathf.PI / SampleLinesCount), 0, Mathf.Sin(i * 2 * Mathf.PI / SampleLinesCount)));
                    list.Add(position + 0.9f * length * new Vector3(Mathf.Cos(i * 2 * Mathf.PI / SampleLinesCount), 0, Mathf.Sin(i * 2 * Mathf.PI / SampleLinesCount)));
                }
            }
            GizmoUtil.DrawLines(list, GizmoSettings.LightColor);
            list.Clear();

            // Keeps only the yaw, so the third ring is a vertical circle in the local YZ plane
            // that turns with heading but ignores pitch and roll.
            var quaternion = Quaternion.AngleAxis(rotation.eulerAngles.y, Vector3.up);
            for (int i = 0; i < SampleLinesCount; i++)
            {
                list.Add(position + quaternion * (length * new Vector3(0, Mathf.Cos(i * 2 * Mathf.PI / SampleLinesCount), Mathf.Sin(i * 2 * Mathf.PI / SampleLinesCount))));
                list.Add(position + quaternion * (length * new Vector3(0, Mathf.Cos((i + 1) * 2 * Mathf.PI / SampleLinesCount), Mathf.Sin((i + 1) * 2 * Mathf.PI / SampleLinesCount))));
                if (i % 3 == 0)
                {
                    list.Add(position + quaternion * (length * new Vector3(0, Mathf.Cos(i * 2 * Mathf.PI / SampleLinesCount), Mathf.Sin(i * 2 * Mathf.PI / SampleLinesCount))));
                    list.Add(position + quaternion * (0.9f * length * new Vector3(0, Mathf.Cos(i * 2 * Mathf.PI / SampleLinesCount), Mathf.Sin(i * 2 * Mathf.PI / SampleLinesCount))));
                }
            }
            GizmoUtil.DrawLines(list, GizmoSettings.LightColor);
            list.Clear();
        }

        private void DrawGizmoHandle(Vector3 position, Quaternion rotation, float length, float scale)
        {

            // Yaw-only rotation, like the vertical ring, so the horizontal handle sits on the
            // level ring at the object's heading.
            var horizontalRotation = Quaternion.AngleAxis(rotation.eulerAngles.y, Vector3.up);

            var horizontalControl = _controls[ControlTypes.Horizontal];

            // With a yaw of 90 and a length of 2, the handle sits 2 units along world +X from the
            // object.
            horizontalControl.transform.position = position + horizontalRotation * Vector3.forward * length;
            // Faces along the ring's tangent, with its up vector pointing away from the camera.
            horizontalControl.transform.rotation = Quaternion.LookRotation(
                    horizontalRotation * Vector3.right, horizontalControl.transform.position - _camera.transform.position);
            horizontalControl.transform.localScale = Vector3.one * scale;

            var verticalControl = _controls[ControlTypes.Vertical];
            // The vertical handle sits at the centre of the back ring drawn by DrawGizmo and
            // always faces the camera.
            verticalControl.transform.position = position + rotation * Vector3.back * length;
            verticalControl.transform.LookAt(_camera.transform);
            verticalControl.transform.localScale = Vector3.one * scale;
        }

        [Serializable]
        public class Settings
        {
            /// <summary>
            /// Colour of the cylinder drawn behind the object.
            /// </summary>
            public Color LightColor;
            /// <summary>
            /// Multiplied by the frustum height at the object: this one sets the ring radius and
            /// handle distance, the next one sets the control scale.
            /// </summary>
            public float LengthToFrustumRatio;
            public float ControlScaleToFrustumRatio;
        }

        private enum ControlTypes
        {
            Horizontal,
            Vertical
        }

        public class Pool : PoolableMemoryPool<Camera, int, IEditContext, IEditContext, GizmoHandlerLight>
        {
        }
    }
}
