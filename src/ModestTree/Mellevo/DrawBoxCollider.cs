/*
 * Lets the user resize a box-shaped collider model by dragging six face handles, and draws the
 * box's outline. ShowGizmo creates one handle per face. Each Draw reads the current model from the
 * gizmo manager, draws its twelve edges and moves each handle to the center of its face. While a
 * handle is dragged, OnGizmoChangeTick turns the viewport movement since the last tick into a
 * distance along that handle's local axis, resizes the box and writes the model back to the
 * manager.
 */
using System.Collections.Generic;
using UnityEngine;
using Zenject;
using ModestTree.Dalrelor;
using Object = UnityEngine.Object;

namespace ModestTree.Mellevo
{
    /// <summary>
    /// Center and size are kept in the local space of the gizmo manager's matrices; world points
    /// are converted into it when dragging and out of it when drawing.
    /// </summary>
    public class DrawBoxCollider : DrawCollider<BoxCollider>
    {
        /// <summary>
        /// One handle per box face. OnGizmoChangeTick compares the sender with them by reference to
        /// choose axis and sign, and DrawGizmoHandle repositions them on every Draw. They stay null
        /// until ShowGizmo runs.
        /// </summary>
        GizmoHandle _leftGizmoHandle;
        GizmoHandle _rightGizmoHandle;
        GizmoHandle _upGizmoHandle;
        GizmoHandle _downGizmoHandle;
        GizmoHandle _forwardGizmoHandle;
        GizmoHandle _backGizmoHandle;

        /// <summary>
        /// Only passes both managers to the base; the handles are created later, in ShowGizmo.
        /// </summary>
        public DrawBoxCollider(GizmoManager gizmoManager, GizmoHandleManager gizmoHandleManager)
          : base(gizmoManager, gizmoHandleManager)
        { }

        /// <summary>
        /// Both handles on an axis share that axis's color: X for left/right, Y for up/down, Z for
        /// forward/back. A second call overwrites the fields with new handles.
        /// </summary>
        public override void ShowGizmo()
        {
            _leftGizmoHandle = CreateGizmoHandle("LeftGizmo - Box Collider", GizmoStyle.PositionStyle, GizmoSettings.XAxisColor);
            _rightGizmoHandle = CreateGizmoHandle("RightGizmo - Box Collider", GizmoStyle.PositionStyle, GizmoSettings.XAxisColor);
            _upGizmoHandle = CreateGizmoHandle("UpGizmo - Box Collider", GizmoStyle.PositionStyle, GizmoSettings.YAxisColor);
            _downGizmoHandle = CreateGizmoHandle("DownGizmo - Box Collider", GizmoStyle.PositionStyle, GizmoSettings.YAxisColor);
            _forwardGizmoHandle = CreateGizmoHandle("ForwardGizmo - Box Collider", GizmoStyle.PositionStyle, GizmoSettings.ZAxisColor);
            _backGizmoHandle = CreateGizmoHandle("BackGizmo - Box Collider", GizmoStyle.PositionStyle, GizmoSettings.ZAxisColor);
        }

        /// <summary>
        /// Does nothing unless the sender is active. The drag is measured from
        /// _lastViewportPosition to the new viewport position, which then becomes the start point
        /// for the next tick.
        /// </summary>
        protected override void OnGizmoChangeTick(GizmoHandle sender, Vector2 viewportPosition)
        {
            if (sender.IsActive)
            {
                var position = _gizmoManager.CenterPosition;
                var rotation = _gizmoManager.CenterRotation;

                var collider = _gizmoManager.CurrentContext.Value;
                var center = collider.Center;
                var size = collider.Size;

                // Both viewport points are unprojected at the handle's distance from the camera,
                // so the same viewport movement maps to a larger world movement for a farther
                // handle.
                float distance = Vector3.Distance(_currentCamera.transform.position, sender.transform.position);
                var prePos = _currentCamera.ViewportToWorldPoint(
                    new Vector3(_lastViewportPosition.x, _lastViewportPosition.y, distance));
                var eventPos = _currentCamera.ViewportToWorldPoint(
                    new Vector3(viewportPosition.x, viewportPosition.y, distance));
                // In the model's local space the delta can be compared with plain unit axes even
                // when the box is rotated.
                var prePos2 = _gizmoManager.WorldToLocalMatrix.MultiplyPoint(prePos);
                var eventPos2 = _gizmoManager.WorldToLocalMatrix.MultiplyPoint(eventPos);

                Vector3 direction;
                float dis;
                // Each branch projects the delta onto its face's outward axis and makes the length
                // negative when the delta points more than 90 degrees away, toward the box. The
                // center moves by half the change toward the dragged face, so the opposite face
                // stays put. Example: size.x 2, center.x 0, delta +0.5 along x gives size.x 2.5
                // and center.x 0.25; the right face goes from 1 to 1.5 and the left stays at -1.
                if (sender == _rightGizmoHandle)
                {
                    direction = Vector3.right;
                    dis = Vector3.Project(eventPos2 - prePos2, direction).magnitude;
                    if (Vector3.Angle(eventPos2 - prePos2, direction) > 90)
                    {
                        dis = -dis;
                    }
                    // Stops the size going below zero. With size.x 1 and dis -3, dis becomes -1,
                    // size.x becomes 0 and center.x moves by -0.5, so the box collapses onto the
                    // fixed left face.
                    if (size.x + dis < 0)
                    {
                        dis = -size.x;
                    }
                    size.x += dis;
                    center.x += dis / 2;
                }
                else if (sender == _leftGizmoHandle)
                {
                    // The outward axis here is -x, so a positive dis still grows the box, but the
                    // center moves the other way, keeping the right face fixed.
                    direction = Vector3.left;
                    dis = Vector3.Project(eventPos2 - prePos2, direction).magnitude;
                    if (Vector3.Angle(eventPos2 - prePos2, direction) > 90)
                    {
                        dis = -dis;
                    }
                    if (size.x + dis < 0)
                    {
                        dis = -size.x;
                    }
                    size.x += dis;
                    center.x -= dis / 2;
                }
                else if (sender == _upGizmoHandle)
                {
                    direction = Vector3.up;
                    dis = Vector3.Project(eventPos2 - prePos2, direction).magnitude;
                    if (Vector3.Angle(eventPos2 - prePos2, direction) > 90)
                    {
                        dis = -dis;
                    }
                    if (size.y + dis < 0)
                    {
                        dis = -size.y;
                    }
                    size.y += dis;
                    center.y += dis / 2;
                }
                else if (sender == _downGizmoHandle)
                {
                    direction = Vector3.down;
                    dis = Vector3.Project(eventPos2 - prePos2, direction).magnitude;
                    if (Vector3.Angle(eventPos2 - prePos2, direction) > 90)
                    {
                        dis = -dis;
                    }
                    if (size.y + dis < 0)
                    {
                        dis = -size.y;
                    }
                    size.y += dis;
                    center.y -= dis / 2;
                }
                else if (sender == _forwardGizmoHandle)
                {
                    direction = Vector3.forward;
                    dis = Vector3.Project(eventPos2 - prePos2, direction).magnitude;
                    if (Vector3.Angle(eventPos2 - prePos2, direction) > 90)
                    {
                        dis = -dis;
                    }
                    if (size.z + dis < 0)
                    {
                        dis = -size.z;
                    }
                    size.z += dis;
                    center.z += dis / 2;
                }
                else
                {
                    // Reached for the back handle and for any sender that matches none of the
                    // other five.
                    direction = Vector3.back;
                    dis = Vector3.Project(eventPos2 - prePos2, direction).magnitude;
                    if (Vector3.Angle(eventPos2 - prePos2, direction) > 90)
                    {
                        dis = -dis;
                    }
                    if (size.z + dis < 0)
                    {
                        dis = -size.z;
                    }
                    size.z += dis;
                    center.z -= dis / 2;
                }

                // The next Draw reads the values written back here. _lastViewportPosition advances
                // only on this path, that is, for active senders.
                collider.Center = center;
                collider.Size = size;
                _gizmoManager.CurrentContext.Value = collider;
                _lastViewportPosition = viewportPosition;
            }
        }

        /// <summary>
        /// The model is read once, so the edges and the handles use the same center and size.
        /// </summary>
        protected override void Draw()
        {
            var collider = _gizmoManager.CurrentContext.Value;
            DrawGizmo(collider);
            DrawGizmoHandle(collider);
        }

        private void DrawGizmo(GizmoModel collider)
        {
            var center = collider.Center;
            var size = collider.Size;

            // 24 points in 12 consecutive pairs. Each pair is two corners that differ on one axis
            // only, so the pairs are the box's twelve edges, grouped around four corners that each
            // start three edges.
            List<Vector3> lines = new List<Vector3>();
            lines.Add(
                new Vector3(center.x + size.x / 2, center.y + size.y / 2, center.z + size.z / 2));//333
            lines.Add(
                new Vector3(center.x - size.x / 2, center.y + size.y / 2, center.z + size.z / 2));//-133
            lines.Add(
                new Vector3(center.x + size.x / 2, center.y + size.y / 2, center.z + size.z / 2));//333
            lines.Add(
                new Vector3(center.x + size.x / 2, center.y - size.y / 2, center.z + size.z / 2));//3-13
            lines.Add(
                new Vector3(center.x + size.x / 2, center.y + size.y / 2, center.z + size.z / 2));//333
            lines.Add(
                new Vector3(center.x + size.x / 2, center.y + size.y / 2, center.z - size.z / 2));//33-1
            lines.Add(
                new Vector3(center.x + size.x / 2, center.y - size.y / 2, center.z - size.z / 2));//3-1-1
            lines.Add(
                new Vector3(center.x - size.x / 2, center.y - size.y / 2, center.z - size.z / 2));//-1-1-1
            lines.Add(
                new Vector3(center.x + size.x / 2, center.y - size.y / 2, center.z - size.z / 2));//3-1-1
            lines.Add(
                new Vector3(center.x + size.x / 2, center.y + size.y / 2, center.z - size.z / 2));//33-1
            lines.Add(
                new Vector3(center.x + size.x / 2, center.y - size.y / 2, center.z - size.z / 2));//3-1-1
            lines.Add(
                new Vector3(center.x + size.x / 2, center.y - size.y / 2, center.z + size.z / 2));//3-13
            lines.Add(
                new Vector3(center.x - size.x / 2, center.y + size.y / 2, center.z - size.z / 2));//-13-1
            lines.Add(
                new Vector3(center.x + size.x / 2, center.y + size.y / 2, center.z - size.z / 2));//33-1
            lines.Add(
                new Vector3(center.x - size.x / 2, center.y + size.y / 2, center.z - size.z / 2));//-13-1
            lines.Add(
                new Vector3(center.x - size.x / 2, center.y - size.y / 2, center.z - size.z / 2));//-1-1-1
            lines.Add(
                new Vector3(center.x - size.x / 2, center.y + size.y / 2, center.z - size.z / 2));//-13-1
            lines.Add(
                new Vector3(center.x - size.x / 2, center.y + size.y / 2, center.z + size.z / 2));//-133
            lines.Add(
                new Vector3(center.x - size.x / 2, center.y - size.y / 2, center.z + size.z / 2));//-1-13
            lines.Add(
                new Vector3(center.x + size.x / 2, center.y - size.y / 2, center.z + size.z / 2));//3-13
            lines.Add(
                new Vector3(center.x - size.x / 2, center.y - size.y / 2, center.z + size.z / 2));//-1-13
            lines.Add(
                new Vector3(center.x - size.x / 2, center.y + size.y / 2, center.z + size.z / 2));//-133
            lines.Add(
                new Vector3(center.x - size.x / 2, center.y - size.y / 2, center.z + size.z / 2));//-1-13
            lines.Add(
                new Vector3(center.x - size.x / 2, center.y - size.y / 2, center.z - size.z / 2));//-1-1-1

            // Corners are converted to world space in place, so the outline follows the transform
            // in LocalToWorldMatrix.
            for (int i = 0; i < lines.Count; ++i)
            {
                lines[i] = _gizmoManager.LocalToWorldMatrix.MultiplyPoint(lines[i]);
            }
            GizmoUtil.DrawLines(lines, GizmoSettings.ColliderColor);
        }

        /// <summary>
        /// Puts each handle at its face center, converted to world space, and scales all six by
        /// GetDesiredScale for the current camera. This throws NullReferenceException if ShowGizmo
        /// has not filled the handle fields.
        /// </summary>
        private void DrawGizmoHandle(GizmoModel collider)
        {
            var rotation = _gizmoManager.CenterRotation;
            float scale = _gizmoManager.GetDesiredScale(_currentCamera);
            var center = collider.Center;
            var size = collider.Size;

            _leftGizmoHandle.transform.position = _gizmoManager.LocalToWorldMatrix.MultiplyPoint(
                new Vector3(center.x - size.x / 2, center.y, center.z));
            // Each handle looks along its face's outward axis rotated by CenterRotation, with a
            // perpendicular up vector, so it turns with the box.
            _leftGizmoHandle.transform.rotation = Quaternion.LookRotation(rotation * Vector3.left, rotation * Vector3.back);
            _leftGizmoHandle.transform.localScale = Vector3.one * scale;

            _rightGizmoHandle.transform.position = _gizmoManager.LocalToWorldMatrix.MultiplyPoint(
                new Vector3(center.x + size.x / 2, center.y, center.z));
            _rightGizmoHandle.transform.rotation = Quaternion.LookRotation(rotation * Vector3.right, rotation * Vector3.forward);
            _rightGizmoHandle.transform.localScale = Vector3.one * scale;

            _upGizmoHandle.transform.position = _gizmoManager.LocalToWorldMatrix.MultiplyPoint(
                new Vector3(center.x, center.y + size.y / 2, center.z));
            _upGizmoHandle.transform.rotation = Quaternion.LookRotation(rotation * Vector3.up, rotation * Vector3.right);
            _upGizmoHandle.transform.localScale = Vector3.one * scale;

            _downGizmoHandle.transform.position = _gizmoManager.LocalToWorldMatrix.MultiplyPoint(
                new Vector3(center.x, center.y - size.y / 2, center.z));
            _downGizmoHandle.transform.rotation = Quaternion.LookRotation(rotation * Vector3.down, rotation * Vector3.left);
            _downGizmoHandle.transform.localScale = Vector3.one * scale;

            _forwardGizmoHandle.transform.position = _gizmoManager.LocalToWorldMatrix.MultiplyPoint(
                new Vector3(center.x, center.y, center.z + size.z / 2));
            _forwardGizmoHandle.transform.rotation = Quaternion.LookRotation(rotation * Vector3.forward, rotation * Vector3.up);
            _forwardGizmoHandle.transform.localScale = Vector3.one * scale;

            _backGizmoHandle.transform.position = _gizmoManager.LocalToWorldMatrix.MultiplyPoint(
                new Vector3(center.x, center.y, center.z - size.z / 2));
            _backGizmoHandle.transform.rotation = Quaternion.LookRotation(rotation * Vector3.back, rotation * Vector3.down);
            _backGizmoHandle.transform.localScale = Vector3.one * scale;
        }

        /// <summary>
        /// Zenject factory whose Create takes a Camera and returns a DrawBoxCollider.
        /// </summary>
        public class Factory : PlaceholderFactory<Camera, DrawBoxCollider>
        {
        }
    }
}
