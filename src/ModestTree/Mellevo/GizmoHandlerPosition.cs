/*
 * Shows a move gizmo for an object held in a position edit context, with three axis arrows and
 * three plane squares that drag it. OnSpawned spawns six controls and hooks OnPostRender to the
 * camera's after-render stream. Each frame that redraws the axis lines and re-places the controls,
 * and during a drag it also draws a dashed trail from the drag start to the current position. Axes
 * come from GetAxes, which uses the rotation context only in local move space. A drag start spawns
 * the matching change handler and Update drives it; OnDespawned flushes subscriptions, ends any
 * drag and despawns the controls.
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
    public class GizmoHandlerPosition : IPoolable<Camera, int, IEditContext, IEditContext>, IGizmoModeHandler
    {
        private readonly Gizmo3dUserSettings _gizmoModel;
        private readonly Settings _settings;
        private readonly GizmoControlHandlerSpawner _changeHandlerSpawner;
        private readonly Pool _pool;
        private readonly GizmoControlSpawner _gizmoControlSpawner;

        /// <summary>
        /// Holds the control drag subscriptions and the render callback. OnDespawned flushes it,
        /// and OnSpawned asserts it is empty.
        /// </summary>
        private readonly DisposeGroup _disposables = new DisposeGroup();

        private IEditContext _positionContext;
        private IEditContext _rotationContext;
        private Camera _camera;
        private int _renderLayer;

        /// <summary>
        /// Position captured when a drag begins. DrawGizmoTrail draws from here to the current
        /// position.
        /// </summary>
        private Vector3 _startDragPosition;
        private bool _isDragging;
        private IGizmoControlHandler _changeHandler;
        /// <summary>
        /// One control per ControlTypes value, present only between OnSpawned and OnDespawned. The
        /// drawing and handler code index it directly.
        /// </summary>
        private readonly Dictionary<ControlTypes, GizmoControl> _controls = new Dictionary<ControlTypes, GizmoControl>();

        public GizmoHandlerPosition(
            GizmoControlSpawner gizmoControlSpawner, Pool pool,
            GizmoControlHandlerSpawner changeHandlerSpawner,
            Settings settings, Gizmo3dUserSettings gizmoModel)
        {
            _gizmoModel = gizmoModel;
            _settings = settings;

            _changeHandlerSpawner = changeHandlerSpawner;
            _pool = pool;
            _gizmoControlSpawner = gizmoControlSpawner;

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
            // The type name becomes the control's name, and the captured type routes its drag
            // start to the matching handler.
            var control = _gizmoControlSpawner.Spawn(type.ToString(), style, color, _renderLayer);

            control.GizmoDragStarted.Subscribe(_ => OnGizmoChangeStarted(type)).AddTo(_disposables);
            control.GizmoDragEnded.Subscribe(_ => OnGizmoChangeEnded()).AddTo(_disposables);

            // Add throws if a type is spawned twice before the dictionary is cleared.
            _controls.Add(type, control);

            return control;
        }

        private void GetAxes(out Vector3 rightDir, out Vector3 upDir, out Vector3 forwardDir)
        {
            // Local axes need both the Local move space setting and a rotation context; a null
            // context falls back to world axes. This is re-read on every call, so the drawn gizmo
            // follows a setting change on the next frame.
            if (_gizmoModel.MoveSpace == Gizmo3dSpaces.Local && _rotationContext != null)
            {
                var rotation = _rotationContext.GetValue<Quaternion>();
                rightDir = rotation * Vector3.right;
                upDir = rotation * Vector3.up;
                forwardDir = rotation * Vector3.forward;
            }
            else
            {
                rightDir = Vector3.right;
                upDir = Vector3.up;
                forwardDir = Vector3.forward;
            }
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

            // Each axis arrow and its plane square share a colour. The X square moves the object
            // in the plane of the other two axes.
            SpawnControl(ControlTypes.XAxis, GizmoStyle.PositionStyle, GizmoSettings.XAxisColor);
            SpawnControl(ControlTypes.YAxis, GizmoStyle.PositionStyle, GizmoSettings.YAxisColor);
            SpawnControl(ControlTypes.ZAxis, GizmoStyle.PositionStyle, GizmoSettings.ZAxisColor);
            SpawnControl(ControlTypes.XPan, GizmoStyle.PanStyle, GizmoSettings.XAxisColor);
            SpawnControl(ControlTypes.YPan, GizmoStyle.PanStyle, GizmoSettings.YAxisColor);
            SpawnControl(ControlTypes.ZPan, GizmoStyle.PanStyle, GizmoSettings.ZAxisColor);

            // Drawing follows the camera's after-render events. The subscription ends when
            // _disposables is flushed.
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
            // Only one control may drag at a time.
            Assert.That(!_isDragging);
            Assert.IsNull(_changeHandler);

            // The handler is created and the start position captured before the flag turns on
            // Update and the trail.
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
            Vector3 rightDir;
            Vector3 upDir;
            Vector3 forwardDir;

            // Axes are read once here, so a handler keeps the drag-start axes even if the object
            // turns or the space setting changes mid-drag.
            GetAxes(out rightDir, out upDir, out forwardDir);

            switch (type)
            {
                case ControlTypes.XAxis:
                    {
                        // The dragged axis comes first, followed by the other two in cyclic order:
                        // X gets right, up, forward; Y gets up, forward, right; Z gets forward,
                        // right, up.
                        return _changeHandlerSpawner.SpawnDragPositionOnAxis(
                            _controls[type], _camera, _positionContext,
                            rightDir, upDir, forwardDir);
                    }
                case ControlTypes.YAxis:
                    {
                        return _changeHandlerSpawner.SpawnDragPositionOnAxis(
                            _controls[type], _camera, _positionContext,
                            upDir, forwardDir, rightDir);
                    }
                case ControlTypes.ZAxis:
                    {
                        return _changeHandlerSpawner.SpawnDragPositionOnAxis(
                            _controls[type], _camera, _positionContext,
                            forwardDir, rightDir, upDir);
                    }
                case ControlTypes.XPan:
                    {
                        // Each plane handler gets the axis its square's plane leaves out. XPan
                        // gets right, and its square lies between up and forward.
                        return _changeHandlerSpawner.SpawnDragPositionOnPlane(
                            _camera, _positionContext, rightDir);
                    }
                case ControlTypes.YPan:
                    {
                        return _changeHandlerSpawner.SpawnDragPositionOnPlane(
                            _camera, _positionContext, upDir);
                    }
                case ControlTypes.ZPan:
                    {
                        return _changeHandlerSpawner.SpawnDragPositionOnPlane(
                            _camera, _positionContext, forwardDir);
                    }
                default:
                    {
                        throw Assert.CreateException();
                    }
            }
        }

        public void OnDespawned()
        {
            // Subscriptions go first, so no drag or render event arrives during teardown.
            _disposables.Flush();

            // A drag still running is ended so its change handler is despawned.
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
            var position = GetCurrentPosition();

            // Sizes scale with the frustum height at the object so the gizmo keeps its on-screen
            // size. A height of 10 and a ratio of 0.2 give axes 2 units long.
            var frustumHeight = GizmoHandlerUtil.GetFrustumHeightAtPosition(_camera, position);
            var length = frustumHeight * _settings.LengthToFrustumRatio;
            var scale = frustumHeight * _settings.ControlScaleToFrustumRatio;

            DrawGizmo(position, length);
            DrawGizmoHandle(position, length, scale);
            DrawGizmoTrail();
        }

        private void DrawGizmo(Vector3 position, float length)
        {
            Vector3 rightDir;
            Vector3 upDir;
            Vector3 forwardDir;

            GetAxes(out rightDir, out upDir, out forwardDir);

            // The list comes from a shared pool and goes back when the block is disposed at the
            // end of the using.
            using (var block = DisposeBlock.Spawn())
            {
                var list = block.Spawn<List<Vector3>>(ListPool<Vector3>.Instance);

                // Each axis is one line from the object out to where its arrow control sits, in
                // that control's normal colour.
                list.Add(position);
                list.Add(position + rightDir * length);
                GizmoUtil.DrawLines(list, _controls[ControlTypes.XAxis].NormalColor);
                list.Clear();

                list.Add(position);
                list.Add(position + upDir * length);
                GizmoUtil.DrawLines(list, _controls[ControlTypes.YAxis].NormalColor);
                list.Clear();

                list.Add(position);
                list.Add(position + forwardDir * length);
                GizmoUtil.DrawLines(list, _controls[ControlTypes.ZAxis].NormalColor);
                list.Clear();
            }
        }

        private void DrawGizmoHandle(Vector3 position, float length, float scale)
        {
            Vector3 rightDir;
            Vector3 upDir;
            Vector3 forwardDir;

            GetAxes(out rightDir, out upDir, out forwardDir);

            var xAxis = _controls[ControlTypes.XAxis];

            xAxis.transform.position = position + rightDir * length;
            // Points along the axis, with its up vector aimed from the camera toward the arrow.
            xAxis.transform.rotation =
                Quaternion.LookRotation(rightDir, xAxis.transform.position - _camera.transform.position);
            xAxis.transform.localScale = Vector3.one * scale;

            var yAxis = _controls[ControlTypes.YAxis];

            yAxis.transform.position = position + upDir * length;
            yAxis.transform.rotation =
                Quaternion.LookRotation(upDir, yAxis.transform.position - _camera.transform.position);
            yAxis.transform.localScale = Vector3.one * scale;

            var zAxis = _controls[ControlTypes.ZAxis];
            zAxis.transform.position = position + forwardDir * length;
            zAxis.transform.rotation =
                Quaternion.LookRotation(forwardDir, zAxis.transform.position - _camera.transform.position);
            zAxis.transform.localScale = Vector3.one * scale;

            var xPan = _controls[ControlTypes.XPan];
            // Plane squares sit halfway along the two axes they span. With a length of 2 and world
            // axes, XPan is at position + (0, 1, 1).
            xPan.transform.position = position + (upDir + forwardDir) * length / 2;
            xPan.transform.rotation =
                Quaternion.LookRotation(upDir, rightDir);
            xPan.transform.localScale = Vector3.one * scale;

            var yPan = _controls[ControlTypes.YPan];
            yPan.transform.position = position + (rightDir + forwardDir) * length / 2;
            yPan.transform.rotation =
                Quaternion.LookRotation(forwardDir, upDir);
            yPan.transform.localScale = Vector3.one * scale;

            var zPan = _controls[ControlTypes.ZPan];
            zPan.transform.position = position + (rightDir + upDir) * length / 2;
            zPan.transform.rotation =
                Quaternion.LookRotation(rightDir, forwardDir);
            zPan.transform.localScale = Vector3.one * scale;
        }

        private void DrawGizmoTrail()
        {
            if (_isDragging)
            {
                // Viewport z is distance from the camera. Setting both ends just past the near
                // clip plane keeps the trail's world points from being clipped by it.
                float offset = _camera.nearClipPlane + 0.0001f;

                // The trail is built in viewport space, where x and y run 0 to 1 across the view,
                // so dash, gap and thickness sizes are fractions of the view.
                Vector3 start = _camera.WorldToViewportPoint(_startDragPosition);
                start.z = offset;
                Vector3 end = _camera.WorldToViewportPoint(GetCurrentPosition());
                end.z = offset;

                Vector3 lineDir = end - start;
                var lineLength = lineDir.magnitude;

                // A zero-length line would divide by zero below, so nothing is drawn while the
                // object is still at its start point.
                if (Mathf.Approximately(lineLength, 0))
                {
                    return;
                }

                lineDir = lineDir / lineLength;

                // Perpendicular to the line in the viewport plane. Each dash is offset by this
                // both ways, so its full width is twice TrailThickness.
                Vector3 thicknessDir = new Vector3(lineDir.y, -lineDir.x, 0) * _settings.TrailThickness;

                GL.PushMatrix();
                // The material pass is set before GL.Begin so the quads are drawn with it.
                _settings.GizmoTrailMaterial.SetPass(0);
                GL.Begin(GL.QUADS);

                var progress = 0f;
                var scan = start;
                // Walks the line in steps of dash plus gap, cutting the last dash at the end. For
                // a length of 0.25, dash 0.1 and gap 0.05, it draws 0 to 0.1 and 0.15 to 0.25,
                // then progress reaches 0.3 and the loop stops.
                while (true)
                {
                    var gapLength = _settings.LineLengthSize;
                    if (progress + gapLength > lineLength)
                    {
                        gapLength = lineLength - progress;
                    }

                    Vector3 gapEnd = scan + lineDir * gapLength;

                    // Four corners per dash make one GL quad, each turned back into a world point
                    // at the near-plane depth.
                    GL.Vertex(_camera.ViewportToWorldPoint(scan + thicknessDir));
                    GL.Vertex(_camera.ViewportToWorldPoint(scan - thicknessDir));
                    GL.Vertex(_camera.ViewportToWorldPoint(gapEnd - thicknessDir));
                    GL.Vertex(_camera.ViewportToWorldPoint(gapEnd + thicknessDir));

                    progress += _settings.LineLengthSize + _settings.LineGapSize;
                    scan = start + lineDir * progress;
                    if (progress >= lineLength)
                    {
                        break;
                    }
                }

                GL.End();
                GL.PopMatrix();
            }
        }

        [Serializable]
        public class Settings
        {
            /// <summary>
            /// Dash, gap and thickness are viewport fractions used by DrawGizmoTrail. The two
            /// ratios are multiplied by the frustum height at the object.
            /// </summary>
            public float LineGapSize;
            public float LineLengthSize;
            public float ControlScaleToFrustumRatio;
            public float TrailThickness;
            public float LengthToFrustumRatio;

            /// <summary>
            /// Its first pass is set before the trail quads are drawn.
            /// </summary>
            public Material GizmoTrailMaterial;
        }

        private enum ControlTypes
        {
            XAxis,
            YAxis,
            ZAxis,
            XPan,
            YPan,
            ZPan
        }

        public class Pool : PoolableMemoryPool<Camera, int, IEditContext, IEditContext, GizmoHandlerPosition>
        {
        }
    }
}
