/*
 * Shows and runs a pooled rotation gizmo made of six drag controls, two per local axis, placed on
 * three circles around the edited position. OnSpawned creates the controls and subscribes to their
 * drag start and end events and to the camera's after-render stream. Each render pass draws the
 * circles, moves and scales the controls, and draws a filled trail while a drag is active. A drag
 * start spawns a rotate-around-axis change handler, which Update drives each frame, and a drag end
 * despawns it. OnDespawned removes the subscriptions, ends any active drag, despawns the controls
 * and resets every field so the instance can be spawned again.
 */
using System;
using System.Collections.Generic;
using ModestTree;
using UniRx;
using UnityEngine;
using UnityEngine.Serialization;
using Zenject;

using ModestTree.Util;

namespace ModestTree.Mellevo
{
    /// <summary>
    /// Zenject calls OnSpawned with the camera, render layer and two edit contexts on each spawn,
    /// and OnDespawned when the instance goes back to the pool.
    /// </summary>
    public class GizmoHandlerRotation : IPoolable<Camera, int, IEditContext,  IEditContext>, IGizmoModeHandler
    {
        /// <summary>
        /// Each circle is built from 36 segments, so each segment spans 360 / 36 = 10 degrees. The
        /// trail also steps in 10 degree increments.
        /// </summary>
        protected const int SampleLinesCount = 36;

        private readonly Settings _settings;

        private readonly GizmoControlHandlerSpawner _changeHandlerSpawner;
        /// <summary>
        /// Keyed by axis type, and Dictionary.Add throws on a duplicate key, so each type can be
        /// spawned only once per spawn cycle. OnDespawned clears the dictionary before the next
        /// cycle.
        /// </summary>
        private readonly Dictionary<ControlTypes, GizmoControl> _controls = new Dictionary<ControlTypes, GizmoControl>();
        /// <summary>
        /// Holds every subscription made while spawned. OnSpawned asserts it is empty, so
        /// OnDespawned must flush it before the instance is reused.
        /// </summary>
        private readonly DisposeGroup _disposables = new DisposeGroup();
        private readonly Pool _pool;
        private readonly GizmoControlSpawner _gizmoControlSpawner;
        /// <summary>
        /// May be null, in which case CurrentPosition falls back to the origin. The rotation
        /// context below is asserted non-null on spawn.
        /// </summary>
        private IEditContext _positionContext;
        private IEditContext _rotationContext;

        private Camera _camera;
        private int _renderLayer;
        private bool _isDragging;
        private IGizmoControlHandler _changeHandler;

        private GizmoControl _currentDragControl;
        /// <summary>
        /// Signed trail angle from the previous render. It is reset to 0 at drag start so the first
        /// frame with a nonzero angle picks the sweep direction.
        /// </summary>
        private float _lastAngle;
        private bool _isClockwise;
        /// <summary>
        /// World position of the dragged control when the drag began; the trail sweeps from here.
        /// </summary>
        private Vector3 _startPosition;

        public GizmoHandlerRotation(
            GizmoControlSpawner gizmoControlSpawner,
            Pool pool,
            GizmoControlHandlerSpawner changeHandlerSpawner,
            Settings settings)
        {
            _settings = settings;
            _changeHandlerSpawner = changeHandlerSpawner;
            _pool = pool;
            _gizmoControlSpawner = gizmoControlSpawner;
            // The constructor leaves the same state as OnDespawned does, so the null checks in
            // OnSpawned also hold on the first spawn.
            SetDefaults();
        }

        /// <summary>
        /// Resets only the per-spawn fields. The controls dictionary and subscriptions are cleared
        /// separately in OnDespawned.
        /// </summary>
        void SetDefaults()
        {
            _positionContext = null;
            _rotationContext = null;
            _camera = null;
            _renderLayer = 0;
            _isDragging = false;
            _changeHandler = null;
            _currentDragControl = null;
            _lastAngle = 0;
            _isClockwise = false;
            _startPosition = Vector3.zero;
        }

        Vector3 CurrentPosition
        {
            get
            {
                if (_positionContext == null)
                {
                    return Vector3.zero;
                }
                return _positionContext.GetValue<Vector3>();
            }
        }

        /// <summary>
        /// Returns the instance to its pool, and the pool then calls OnDespawned.
        /// </summary>
        public void Despawn()
        {
            _pool.Despawn(this);
        }

        /// <summary>
        /// Names the control after its enum value. Both drag subscriptions go into _disposables, so
        /// flushing it on despawn detaches the handler from the control's events.
        /// </summary>
        GizmoControl SpawnControl(ControlTypes type, Color color)
        {
            var control = _gizmoControlSpawner.Spawn(type.ToString(), GizmoStyle.RotationStyle, color, _renderLayer);
            control.GizmoDragStarted.Subscribe(_ => OnGizmoChangeStarted(control, type)).AddTo(_disposables);
            control.GizmoDragEnded.Subscribe(_ => OnGizmoChangeEnded()).AddTo(_disposables);
            _controls.Add(type, control);
            return control;
        }

        /// <summary>
        /// Releases the change handler and clears the drag state. It asserts that a drag is active,
        /// so it must follow a matching OnGizmoChangeStarted.
        /// </summary>
        void OnGizmoChangeEnded()
        {
            Assert.That(_isDragging);
            Assert.IsNotNull(_changeHandler);

            _currentDragControl = null;
            _changeHandler.Despawn();
            _changeHandler = null;
            _isDragging = false;
        }

        /// <summary>
        /// Captures the start position for the trail and spawns the change handler with the world
        /// axis of the grabbed control. Opposite controls get opposite axes: with identity
        /// rotation, XAxis1 gives (1,0,0) and XAxis2 gives (-1,0,0).
        /// </summary>
        void OnGizmoChangeStarted(GizmoControl control, ControlTypes type)
        {
            Assert.That(!_isDragging);
            Assert.IsNull(_changeHandler);

            _lastAngle = 0;
            _currentDragControl = control;
            _startPosition = control.transform.position;
            var axis = _rotationContext.GetValue<Quaternion>() * GetAxis(type);
            _changeHandler = _changeHandlerSpawner.SpawnRotateAroundAxis(control, _camera, _positionContext, _rotationContext, axis);
            _isDragging = true;
        }

        /// <summary>
        /// Maps each control type to its local axis. Any other value throws.
        /// </summary>
        Vector3 GetAxis(ControlTypes type)
        {
            switch (type)
            {
                case ControlTypes.XAxis1:
                    return Vector3.right;
                case ControlTypes.XAxis2:
                    return Vector3.left;
                case ControlTypes.YAxis1:
                    return Vector3.up;
                case ControlTypes.YAxis2:
                    return Vector3.down;
                case ControlTypes.ZAxis1:
                    return Vector3.forward;
                case ControlTypes.ZAxis2:
                    return Vector3.back;
            }

            throw Assert.CreateException();
        }

        /// <summary>
        /// Requires a fully reset instance (see SetDefaults) and a non-null rotation context,
        /// because drawing reads the rotation every frame.
        /// </summary>
        public void OnSpawned(
            Camera camera, int renderLayer, IEditContext positionContext, IEditContext rotationContext)
        {
            Assert.That(_disposables.IsEmpty);
            Assert.IsNull(_positionContext);
            Assert.IsNull(_rotationContext);
            Assert.IsNull(_camera);
            Assert.IsNotNull(rotationContext);

            _camera = camera;
            _renderLayer = renderLayer;
            _positionContext = positionContext;
            _rotationContext = rotationContext;

            SpawnControl(ControlTypes.XAxis1, GizmoSettings.XAxisColor);
            SpawnControl(ControlTypes.XAxis2, GizmoSettings.XAxisColor);
            SpawnControl(ControlTypes.YAxis1, GizmoSettings.YAxisColor);
            SpawnControl(ControlTypes.YAxis2, GizmoSettings.YAxisColor);
            SpawnControl(ControlTypes.ZAxis1, GizmoSettings.ZAxisColor);
            SpawnControl(ControlTypes.ZAxis2, GizmoSettings.ZAxisColor);

            // Drawing hooks the camera's after-render event. The component is reused if the camera
            // already has one.
            camera.gameObject.GetOrAddComp<CameraMonoBehaviourEvents>().AfterRenderStream
                .Subscribe(_ => OnPostRender()).AddTo(_disposables);
        }

        /// <summary>
        /// Subscriptions are flushed first so no drag event arrives while the controls are torn
        /// down. An active drag is then ended so its change handler is despawned.
        /// </summary>
        public void OnDespawned()
        {
            _disposables.Flush();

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

        enum ControlTypes
        {
            XAxis1, XAxis2,
            YAxis1, YAxis2,
            ZAxis1, ZAxis2,
        }

        /// <summary>
        /// Sizes scale with the frustum height at the gizmo so it keeps a steady on-screen size.
        /// For example, LengthToFrustumRatio 0.1 at a frustum height of 20 gives a circle radius of
        /// 2.
        /// </summary>
        public void OnPostRender()
        {
            var position = CurrentPosition;
            var frustumLength = GizmoHandlerUtil.GetFrustumHeightAtPosition(_camera, position);
            var rotation = _rotationContext.GetValue<Quaternion>();
            var length = _settings.LengthToFrustumRatio * frustumLength;
            var scale = _settings.ControlScaleToFrustumRatio * frustumLength;

            DrawCircles(position, rotation, length);
            DrawGizmoHandle(position, rotation, length, scale);
            DrawGizmoTrail(position, rotation, length);
        }

        /// <summary>
        /// Draws one circle per axis in the plane perpendicular to it: the local YZ plane for X, XZ
        /// for Y and XY for Z. Points are added in pairs, segment i running from i*10 degrees to
        /// (i+1)*10 degrees, so the last segment ends at 360 and closes the circle.
        /// </summary>
        void DrawCircles(Vector3 position, Quaternion rotation, float length)
        {
            using (var block = DisposeBlock.Spawn())
            {
                // The pooled list is returned when the block is disposed.
                var linePoints = block.Spawn(ListPool<Vector3>.Instance);

                for (int i = 0; i < SampleLinesCount; i++)
                {
                    linePoints.Add(position + rotation
                        * new Vector3(0, Mathf.Cos(i * 2 * Mathf.PI / SampleLinesCount) * length, Mathf.Sin(i * 2 * Mathf.PI / SampleLinesCount) * length));

                    linePoints.Add(position + rotation
                        * new Vector3(0, Mathf.Cos((i + 1) * 2 * Mathf.PI / SampleLinesCount) * length, Mathf.Sin((i + 1) * 2 * Mathf.PI / SampleLinesCount) * length));
                }
                GizmoUtil.DrawLines(linePoints, GizmoSettings.XAxisColor);
                linePoints.Clear();

                for (int i = 0; i < SampleLinesCount; i++)
                {
                    linePoints.Add(position + rotation
                        * new Vector3(Mathf.Sin(i * 2 * Mathf.PI / SampleLinesCount) * length, 0, Mathf.Cos(i * 2 * Mathf.PI / SampleLinesCount) * length));

                    linePoints.Add(position + rotation
                        * new Vector3(Mathf.Sin((i + 1) * 2 * Mathf.PI / SampleLinesCount) * length, 0, Mathf.Cos((i + 1) * 2 * Mathf.PI / SampleLinesCount) * length));
                }
                GizmoUtil.DrawLines(linePoints, GizmoSettings.YAxisColor);
                linePoints.Clear();

                linePoints.Clear();
                for (int i = 0; i < SampleLinesCount; i++)
                {
                    linePoints.Add(position + rotation
                        * new Vector3(Mathf.Cos(i * 2 * Mathf.PI / SampleLinesCount) * length, Mathf.Sin(i * 2 * Mathf.PI / SampleLinesCount) * length, 0));

                    linePoints.Add(position + rotation
                        * new Vector3(Mathf.Cos((i + 1) * 2 * Mathf.PI / SampleLinesCount) * length, Mathf.Sin((i + 1) * 2 * Mathf.PI / SampleLinesCount) * length, 0));
                }
                GizmoUtil.DrawLines(linePoints, GizmoSettings.ZAxisColor);
                linePoints.Clear();
            }
        }

        /// <summary>
        /// Each control sits on its own axis's circle, and its pair partner sits opposite on the
        /// same circle. For example, XAxis1 is at local up and XAxis2 at local down, both in the YZ
        /// plane. The LookRotation up argument makes each control's transform.up equal its rotation
        /// axis, which DrawGizmoTrail relies on.
        /// </summary>
        void DrawGizmoHandle(Vector3 position, Quaternion rotation, float length, float scale)
        {
            var rightControl = _controls[ControlTypes.XAxis1];
            rightControl.transform.position = position + rotation * Vector3.up * length;
            rightControl.transform.rotation = Quaternion.LookRotation((rotation * Vector3.forward), (rotation * Vector3.right));
            rightControl.transform.localScale = Vector3.one * scale;

            var upControl = _controls[ControlTypes.YAxis1];
            upControl.transform.position = position + rotation * Vector3.forward * length;
            upControl.transform.rotation = Quaternion.LookRotation((rotation * Vector3.right), (rotation * Vector3.up));
            upControl.transform.localScale = Vector3.one * scale;

            var fwdControl = _controls[ControlTypes.ZAxis1];
            fwdControl.transform.position = position + rotation * Vector3.right * length;
            fwdControl.transform.rotation = Quaternion.LookRotation((rotation * Vector3.up), (rotation * Vector3.forward));
            fwdControl.transform.localScale = Vector3.one * scale;

            var rightControl2 = _controls[ControlTypes.XAxis2];
            rightControl2.transform.position = position + rotation * Vector3.down * length;
            rightControl2.transform.rotation = Quaternion.LookRotation((rotation * Vector3.forward), (rotation * Vector3.right));
            rightControl2.transform.localScale = Vector3.one * scale;

            var upControl2 = _controls[ControlTypes.YAxis2];
            upControl2.transform.position = position + rotation * Vector3.back * length;
            upControl2.transform.rotation = Quaternion.LookRotation((rotation * Vector3.right), (rotation * Vector3.up));
            upControl2.transform.localScale = Vector3.one * scale;

            var fwdControl2 = _controls[ControlTypes.ZAxis2];
            fwdControl2.transform.position = position + rotation * Vector3.left * length;
            fwdControl2.transform.rotation = Quaternion.LookRotation((rotation * Vector3.up), (rotation * Vector3.forward));
            fwdControl2.transform.localScale = Vector3.one * scale;
        }

        void DrawGizmoTrail(Vector3 position, Quaternion rotation, float length)
        {
            if (!_isDragging)
            {
                return;
            }

            // Both vectors start at the gizmo center. Vector3.Angle is unsigned (0 to 180), so the
            // cross product against the control's up supplies the sign.
            var vectorCenterToStart = (_startPosition - position);
            var vectorCenterToCurrentControlPos = (_currentDragControl.transform.position - position);
            var angle = Vector3.Angle(vectorCenterToStart, vectorCenterToCurrentControlPos);
            var cross = Vector3.Cross(vectorCenterToStart, vectorCenterToCurrentControlPos);

            // At exactly 0 or 180 degrees the cross product is zero and gives no sign, so the raw
            // angle is kept along with the previous direction.
            if (angle > 0 && angle < 180)
            {
                if (Vector3.Angle(cross, _currentDragControl.transform.up) < 90)
                {
                    angle = -angle;

                    // The direction is chosen only near the start (under 90 degrees), on the first
                    // nonzero frame or when the sign flips there. The sign flip when passing 180
                    // degrees therefore does not reverse the sweep.
                    if (Mathf.Abs(angle) < 90 && (Mathf.Sign(_lastAngle * angle) < 0 || _lastAngle == 0))
                    {
                        _isClockwise = false;
                    }
                }
                else
                {
                    if (Mathf.Abs(angle) < 90 && (Mathf.Sign(_lastAngle * angle) < 0 || _lastAngle == 0))
                    {
                        _isClockwise = true;
                    }
                }
            }

            _lastAngle = angle;

            // Converts the signed angle into a 0 to 360 degree sweep in the chosen direction. For
            // example, clockwise with -30 gives 330. Counterclockwise, -30 becomes 30, and 30
            // becomes -30 and then 330.
            if (_isClockwise)
            {
                if (angle < 0)
                {
                    angle = 360 + angle;
                }
            }
            else
            {
                angle = -angle;

                if (angle < 0)
                {
                    angle = 360 + angle;
                }
            }

            var posList = new List<Vector3>();
            posList.Add(_startPosition);
            // One intermediate point per full 10 degrees. For example, a 95 degree sweep gives 9
            // points at 10, 20 and so on up to 90, and the control's own position closes the arc.
            var num = Mathf.FloorToInt(angle / 10f);
            for (int i = 0; i < num; i++)
            {
                Vector3 dir;
                if (_isClockwise)
                {
                    // Rotating the start vector about the control's up axis and rescaling to
                    // length keeps each point on the circle.
                    dir = Quaternion.AngleAxis((i + 1) * 10, -_currentDragControl.transform.up) * vectorCenterToStart;
                }
                else
                {
                    dir = Quaternion.AngleAxis((i + 1) * 10, _currentDragControl.transform.up) * vectorCenterToStart;
                }

                var newPos = position + dir.normalized * length;
                posList.Add(newPos);
            }
            posList.Add(_currentDragControl.transform.position);

            for (int i = 0; i < posList.Count; i++)
            {
                posList[i] = _camera.WorldToViewportPoint(posList[i]);
            }

            var centerPos = _camera.WorldToViewportPoint(position);

            var viewportPosList = new List<Vector3>();

            // Each consecutive pair of arc points yields six viewport points with z zeroed. These
            // list the wedge's three corners (two arc points and the center) twice, in two
            // different orders.
            for (int i = 0; i < posList.Count - 1; i++)
            {
                viewportPosList.Add(new Vector3(posList[i].x, posList[i].y, 0));
                viewportPosList.Add(new Vector3(centerPos.x, centerPos.y, 0));
                viewportPosList.Add(new Vector3(posList[i + 1].x, posList[i + 1].y, 0));
                viewportPosList.Add(new Vector3(centerPos.x, centerPos.y, 0));
                viewportPosList.Add(new Vector3(posList[i].x, posList[i].y, 0));
                viewportPosList.Add(new Vector3(posList[i + 1].x, posList[i + 1].y, 0));
            }

            GizmoUtil.DrawGizmoCircleTrail(viewportPosList, _settings.GizmoTrailMaterial);
        }

        /// <summary>
        /// Must be called every frame by the owner. It forwards only while a drag is active,
        /// because the change handler exists only then.
        /// </summary>
        public void Update()
        {
            if (_isDragging)
            {
                _changeHandler.Update();
            }
        }

        [Serializable]
        public class Settings
        {
            /// <summary>
            /// Both ratios multiply the frustum height computed in OnPostRender: one sets the
            /// circle radius, the other the control scale.
            /// </summary>
            public Material GizmoTrailMaterial;
            public float LengthToFrustumRatio;
            public float ControlScaleToFrustumRatio;
        }

        /// <summary>
        /// Zenject pool whose four spawn arguments are passed to OnSpawned in the same order.
        /// </summary>
        public class Pool : PoolableMemoryPool<Camera, int, IEditContext, IEditContext, GizmoHandlerRotation>
        {
        }
    }
}
