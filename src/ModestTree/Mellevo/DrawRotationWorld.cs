/*
 * Draws and drives a world-axis rotation gizmo: three rings around the gizmo center, each carrying
 * two opposite drag handles, plus a filled trail showing how far the current drag has turned.
 * OnGizmoChangeBegin records the grabbed handle and resets the accumulated turn. Each
 * OnGizmoChangeTick turns pointer motion around the center's screen position into an angle about
 * that handle's world axis, and applies it to the shared GizmoManager context. Draw places the
 * rings and handles using the turn accumulated in _startQuaternion, and OnGizmoChangeEnd resets
 * that turn so the rings realign with the world axes.
 */
using System.Collections.Generic;
using UnityEngine;
using Zenject;
using ModestTree;
using ModestTree.Util;

namespace ModestTree.Mellevo
{
    public class DrawRotationWorld
        : DrawGizmoBase<Quaternion>
    {
        /// <summary>
        /// When true, each tick's angle is truncated toward zero to a multiple of 5 degrees.
        /// </summary>
        public bool UseSnap { get; set; }


        /// <summary>
        /// One handle per ring; each Op handle sits on the opposite side of the same ring and
        /// rotates about the same axis.
        /// </summary>
        GizmoHandle _xAxisHandle, _yAxisHandle, _zAxisHandle;
        GizmoHandle _xAxisOpHandle, _yAxisOpHandle, _zAxisOpHandle;

        /// <summary>
        /// World position of the grabbed handle at drag start; the trail measures its arc from
        /// here.
        /// </summary>
        Vector3 _startPosition;
        /// <summary>
        /// Turn accumulated over the current drag, starting from identity; ring and handle drawing
        /// both orient by it.
        /// </summary>
        Quaternion _startQuaternion;

        /// <summary>
        /// Trail direction, latched by DrawGizmoTrail near the start of the arc and kept once the
        /// arc passes 90 degrees.
        /// </summary>
        bool isClockwise;
        /// <summary>
        /// Signed trail angle from the previous frame; 0 marks a fresh drag, so the direction may
        /// be latched again.
        /// </summary>
        float _lastAngle;

        /// <summary>
        /// Handle grabbed in the current drag; set only when the sender was active.
        /// </summary>
        GizmoHandle _currentAxisHandle;


        public DrawRotationWorld(
            GizmoManager gizmoManager,
            GizmoHandleManager gizmoHandleManager) : base(gizmoManager, gizmoHandleManager)
        {
        }

        /// <summary>
        /// Creates all six handles; Draw positions every one of them, so this must run first.
        /// </summary>
        public override void ShowGizmo()
        {
            _xAxisHandle = CreateGizmoHandle("X Axis World - Rotation", GizmoStyle.RotationStyle, GizmoSettings.XAxisColor);
            _yAxisHandle = CreateGizmoHandle("Y Axis World - Rotation", GizmoStyle.RotationStyle, GizmoSettings.YAxisColor);
            _zAxisHandle = CreateGizmoHandle("Z Axis World - Rotation", GizmoStyle.RotationStyle, GizmoSettings.ZAxisColor);
            _xAxisOpHandle = CreateGizmoHandle("X Axis Op World - Rotation", GizmoStyle.RotationStyle, GizmoSettings.XAxisColor);
            _yAxisOpHandle = CreateGizmoHandle("Y Axis Op World - Rotation", GizmoStyle.RotationStyle, GizmoSettings.YAxisColor);
            _zAxisOpHandle = CreateGizmoHandle("Z Axis Op World - Rotation", GizmoStyle.RotationStyle, GizmoSettings.ZAxisColor);
        }

        /// <summary>
        /// Per-drag state is reset only for an active sender; an inactive one leaves the previous
        /// handle and accumulation in place.
        /// </summary>
        protected override void OnGizmoChangeBegin(GizmoHandle sender, Vector2 viewportPosition)
        {
            base.OnGizmoChangeBegin(sender, viewportPosition);

            if (sender.IsActive)
            {
                _currentAxisHandle = sender;

                _startPosition = _currentAxisHandle.transform.position;
                _startQuaternion = Quaternion.identity;

                _lastAngle = 0f;

            }
        }

        protected override void OnGizmoChangeTick(GizmoHandle sender, Vector2 viewportPosition)
        {
            // Skips when the pointer has not moved since the last applied step;
            // _lastViewportPosition advances only when a step is applied.
            if(viewportPosition == _lastViewportPosition)
            {
                return;
            }

            if (sender.IsActive)
            {
                Vector3 viewportCenterPosition = _currentCamera.WorldToViewportPoint(_gizmoManager.CenterPosition);

                // Both vectors run from the gizmo center's screen position to the previous and
                // current pointer positions, with depth dropped so the angle is measured in the
                // screen plane.
                Vector3 v1 = new Vector3(viewportCenterPosition.x, viewportCenterPosition.y, 0) - new Vector3(_lastViewportPosition.x, _lastViewportPosition.y, 0);
                Vector3 v2 = new Vector3(viewportCenterPosition.x, viewportCenterPosition.y, 0) - new Vector3(viewportPosition.x, viewportPosition.y, 0);

                Vector3 axis;
                // Each axis has two handles, so both are checked; a handle that is neither an X
                // nor a Y handle rotates about Z.
                if (sender == _xAxisHandle || sender == _xAxisOpHandle)
                    axis = Vector3.right;
                else if (sender == _yAxisHandle || sender == _yAxisOpHandle)
                    axis = Vector3.up;
                else
                    axis = Vector3.forward;

                // The reference direction passed to Vector3Util.Angle flips with the sign of the
                // camera-to-center vector along the axis.
                Vector3 orthogonal = Vector3.Dot(_gizmoManager.CenterPosition - _currentCamera.transform.position, axis) < 0 ? Vector3.forward : Vector3.back;

                float angle = Vector3Util.Angle(v1, v2, orthogonal);

                if (UseSnap)
                {
                    // The int cast truncates toward zero: 7.3 becomes 5, -7.3 becomes -5 and 4.9
                    // becomes 0. A zero step returns before _lastViewportPosition is updated, so
                    // small moves are still measured from the old point and add up until they
                    // reach 5 degrees.
                    angle = (int)(angle / 5) * 5;
                    if (angle < float.Epsilon && angle > -float.Epsilon)
                    {
                        return;
                    }
                }

                GizmoModel model = _gizmoManager.CurrentContext.Value;
                // Pre-multiplying applies the turn about the fixed world axis rather than about
                // the object's own axis.
                Quaternion q = Quaternion.AngleAxis(angle, axis) * model.Rotation;

                // Accumulated separately so the drawn rings and handles turn with the drag.
                _startQuaternion *= Quaternion.AngleAxis(angle, axis);

                model.Rotation = q;

                // Assigning the edited model back to the context is what publishes the new
                // rotation.
                _gizmoManager.CurrentContext.Value = model;

                // Advanced only after a step was applied, so the next tick measures from this
                // point.
                _lastViewportPosition = viewportPosition;
            }
        }

        protected override void OnGizmoChangeEnd(GizmoHandle sender, Vector2 viewportPosition)
        {
            // Cleared before the base end handling so the next Draw shows the rings and handles
            // world-aligned again.
            _startQuaternion = Quaternion.identity;
            base.OnGizmoChangeEnd(sender, viewportPosition);
        }

        /// <summary>
        /// The trail reads the grabbed handle's position, so it is drawn after DrawGizmoHandle has
        /// placed the handles.
        /// </summary>
        protected override void Draw()
        {
            DrawGizmo();
            DrawGizmoHandle();
            DrawGizmoTrail();
        }

        void DrawGizmo()
        {
            List<Vector3> vertices = new List<Vector3>();
            Vector3 center = _gizmoManager.CenterPosition;
            Quaternion r = _startQuaternion;

            // Rings sit at 1.25 times the desired length; DrawGizmoHandle and DrawGizmoTrail use
            // the same radius, so the handles land on the rings.
            float radius = _gizmoManager.GetDesiredLength(_currentCamera) * 1.25f;

            // X ring in the YZ plane. Each sample adds its start and end point, so DrawLines
            // receives pairs; with SampleLinesCount 4 the ring is a square of 4 segments from 8
            // vertices.
            for (int i = 0; i < SampleLinesCount; i++)
            {
                vertices.Add(center + r * new Vector3(0, Mathf.Cos((i * 2 * Mathf.PI) / SampleLinesCount) * radius, Mathf.Sin(i * 2 * Mathf.PI / SampleLinesCount) * radius));
                vertices.Add(center + r * new Vector3(0, Mathf.Cos(((i + 1) * 2 * Mathf.PI) / SampleLinesCount) * radius, Mathf.Sin((i + 1) * 2 * Mathf.PI / SampleLinesCount) * radius));
            }
            GizmoUtil.DrawLines(vertices, GizmoSettings.XAxisColor);
            vertices.Clear();

            // Y ring, in the XZ plane.
            for (int i = 0; i < SampleLinesCount; i++)
            {
                vertices.Add(center + r * new Vector3(Mathf.Sin(i * 2 * Mathf.PI / SampleLinesCount) * radius, 0, Mathf.Cos((i * 2 * Mathf.PI) / SampleLinesCount) * radius));
                vertices.Add(center + r * new Vector3(Mathf.Sin((i + 1) * 2 * Mathf.PI / SampleLinesCount) * radius, 0, Mathf.Cos(((i + 1) * 2 * Mathf.PI) / SampleLinesCount) * radius));
            }
            GizmoUtil.DrawLines(vertices, GizmoSettings.YAxisColor);
            vertices.Clear();

            vertices.Clear();
            // Z ring, in the XY plane.
            for (int i = 0; i < SampleLinesCount; i++)
            {
                vertices.Add(center + r * new Vector3(Mathf.Cos(i * 2 * Mathf.PI / SampleLinesCount) * radius, Mathf.Sin(i * 2 * Mathf.PI / SampleLinesCount) * radius, 0f));
                vertices.Add(center + r * new Vector3(Mathf.Cos((i + 1) * 2 * Mathf.PI / SampleLinesCount) * radius, Mathf.Sin((i + 1) * 2 * Mathf.PI / SampleLinesCount) * radius, 0f));
            }
            GizmoUtil.DrawLines(vertices, GizmoSettings.ZAxisColor);
            vertices.Clear();
        }

        void DrawGizmoHandle()
        {
            Vector3 center = _gizmoManager.CenterPosition;
            Quaternion q = _startQuaternion;

            float radius = _gizmoManager.GetDesiredLength(_currentCamera) * 1.25f;
            float scale = _gizmoManager.GetDesiredScale(_currentCamera);

            // Each handle sits on its own ring and looks along the ring's tangent, with its up
            // vector set to the ring's axis. For example, the X handle sits at the up point of the
            // YZ ring, looks along forward and has right as its up. DrawGizmoTrail uses the
            // handle's up as the rotation axis.
            _xAxisHandle.transform.position = center + q * Vector3.up * radius;
            _xAxisHandle.transform.rotation = Quaternion.LookRotation(q * Vector3.forward, q * Vector3.right);
            _xAxisHandle.transform.localScale = Vector3.one * scale;

            _yAxisHandle.transform.position = center + q * Vector3.forward * radius;
            _yAxisHandle.transform.rotation = Quaternion.LookRotation(q * Vector3.right, q * Vector3.up);
            _yAxisHandle.transform.localScale = Vector3.one * scale;

            _zAxisHandle.transform.position = center + q * Vector3.right * radius;
            _zAxisHandle.transform.rotation = Quaternion.LookRotation(q * Vector3.up, q * Vector3.forward);
            _zAxisHandle.transform.localScale = Vector3.one * scale;

            // Op handles mirror the first three to the opposite point of each ring, with the same
            // orientation.
            _xAxisOpHandle.transform.position = center + q * Vector3.down * radius;
            _xAxisOpHandle.transform.rotation = Quaternion.LookRotation(q * Vector3.forward, q * Vector3.right);
            _xAxisOpHandle.transform.localScale = Vector3.one * scale;

            _yAxisOpHandle.transform.position = center + q * Vector3.back * radius;
            _yAxisOpHandle.transform.rotation = Quaternion.LookRotation(q * Vector3.right, q * Vector3.up);
            _yAxisOpHandle.transform.localScale = Vector3.one * scale;

            _zAxisOpHandle.transform.position = center + q * Vector3.left * radius;
            _zAxisOpHandle.transform.rotation = Quaternion.LookRotation(q * Vector3.up, q * Vector3.forward);
            _zAxisOpHandle.transform.localScale = Vector3.one * scale;
        }

        void DrawGizmoTrail()
        {
            // Drawn only while some handle is being dragged.
            if(_xAxisHandle.IsGizmoChanging || _yAxisHandle.IsGizmoChanging || _zAxisHandle.IsGizmoChanging
                || _xAxisOpHandle.IsGizmoChanging || _yAxisOpHandle.IsGizmoChanging || _zAxisOpHandle.IsGizmoChanging)
            {
                Vector3 center = _gizmoManager.CenterPosition;
                Quaternion q = _gizmoManager.CenterRotation;
                float radius = _gizmoManager.GetDesiredLength(_currentCamera) * 1.25f;
                
                // v2 follows the grabbed handle, which moves as _startQuaternion accumulates, so
                // the angle from v1 to v2 is the turn drawn so far.
                Vector3 v1 = _startPosition - center;
                Vector3 v2 = _currentAxisHandle.transform.position - center;

                // Vector3.Angle is unsigned, from 0 to 180; the sign is recovered from which side
                // of the handle's up the cross product lies on.
                float angle = Vector3.Angle(v1, v2);
                Vector3 cross = Vector3.Cross(v1, v2);

                // At exactly 0 or 180 the vectors are parallel and the cross product is zero, so
                // the side test is skipped and the angle stays unsigned.
                if(angle > 0 && angle < 180)
                {
                    if(Vector3.Angle(cross, _currentAxisHandle.transform.up) < 90) //right
                    {
                        angle = -angle;

                        // Direction is latched only within 90 degrees of the start, and only on a
                        // sign flip or a fresh drag. Past 90 it holds, so the trail can grow
                        // beyond 180.
                        if(Mathf.Abs(angle) < 90 && (Mathf.Sign(_lastAngle * angle) < 0 || _lastAngle == 0))
                        {
                            isClockwise = false;
                        }
                    }
                    else //left
                    {
                        if (Mathf.Abs(angle) < 90)
                        {
                            if (Mathf.Sign(_lastAngle * angle) < 0 || _lastAngle == 0)
                            {
                                isClockwise = true;
                            }
                        }
                    }
                }

                _lastAngle = angle;

                // Maps the angle into 0 to 360 in the latched direction. Counter-clockwise, -30
                // becomes 30; clockwise, -30 becomes 330.
                if (isClockwise)
                {
                    if (angle < 0) angle = 360 + angle;
                }
                else
                {
                    angle = -angle;
                    if (angle < 0) angle = 360 + angle;
                }

                List<Vector3> vertices = new List<Vector3>();

                vertices.Add(_startPosition);

                // Adds one point every 10 degrees by rotating v1 about the handle's up (negated
                // for clockwise), scaled out to the ring radius. An angle of 35 gives 3 points, so
                // 5 vertices with the start and end.
                int baseValue = Mathf.FloorToInt(angle / 10);

                for (int i = 0; i < baseValue; i++)
                {
                    Vector3 axisDirection;
                    if (isClockwise)
                        axisDirection = Quaternion.AngleAxis((i + 1) * 10, -_currentAxisHandle.transform.up) * v1;
                    else
                        axisDirection = Quaternion.AngleAxis((i + 1) * 10, _currentAxisHandle.transform.up) * v1;

                    Vector3 trailPosition = center + axisDirection.normalized * radius;

                    vertices.Add(trailPosition);
                }

                vertices.Add(_currentAxisHandle.transform.position);

                // Converted to viewport space because the trail is drawn as a flat screen-space
                // fan.
                for (int i = 0; i < vertices.Count; i++)
                {
                    vertices[i] = _currentCamera.WorldToViewportPoint(vertices[i]);
                }

                Vector3 targetViewportPosition = _gizmoManager.GetTargetViewportPosition(_currentCamera);
                List<Vector3> l2 = new List<Vector3>();
                // Each consecutive pair of arc points forms a wedge with the target's viewport
                // position, written as two triangles of opposite winding at depth zero.
                for (int i = 0; i < vertices.Count - 1; i++)
                {
                    l2.Add(new Vector3(vertices[i].x, vertices[i].y, 0));
                    l2.Add(new Vector3(targetViewportPosition.x, targetViewportPosition.y, 0));
                    l2.Add(new Vector3(vertices[i + 1].x, vertices[i + 1].y, 0));
                    l2.Add(new Vector3(targetViewportPosition.x, targetViewportPosition.y, 0));
                    l2.Add(new Vector3(vertices[i].x, vertices[i].y, 0));
                    l2.Add(new Vector3(vertices[i + 1].x, vertices[i + 1].y, 0));
                }

                GizmoUtil.DrawGizmoCircleTrail(l2, _gizmoManager.GizmoTrailMaterial);

            }
        }

        /// <summary>
        /// Zenject factory whose Create takes a Camera.
        /// </summary>
        public class Factory : PlaceholderFactory<Camera, DrawRotationWorld>
        {
        }
    }
}
