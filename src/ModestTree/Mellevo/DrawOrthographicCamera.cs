/*
 * Draws the view volume of an orthographic camera as a box and provides three drag handles that
 * edit the near clip, far clip and orthographic size. ShowGizmo creates the handles.
 * OnGizmoChangeTick turns each cursor step into a change of one value, enforces the near/far
 * ordering and writes the edited model back to CurrentContext. Draw computes the aspect ratio from
 * the visible part of the camera's viewport rect and stores it in _aspect before the box and
 * handles are built. _aspect therefore reflects the last Draw call.
 */
using System.Collections.Generic;

using UnityEngine;
using Zenject;

/*
 * 描画方向[カメラ-直線投影]
 */

namespace ModestTree.Mellevo
{
    public class DrawOrthographicCamera : DrawCamera
    {
        /// <summary>
        /// These handles are created in ShowGizmo and positioned by DrawGizmoHandle on every Draw.
        /// </summary>
        private GizmoHandle _nearClippingPlaneHandle;
        private GizmoHandle _farClippingPlaneHandle;
        private GizmoHandle _sizeHandle;

        public DrawOrthographicCamera(GizmoManager gizmoManager, GizmoHandleManager gizmoHandleManager)
            : base(gizmoManager, gizmoHandleManager)
        {
        }

        public override void ShowGizmo()
        {
            _nearClippingPlaneHandle = CreateGizmoHandle("Near Plane - OrthographicCamera", GizmoStyle.PositionStyle, GizmoSettings.OtherColor);
            _farClippingPlaneHandle = CreateGizmoHandle("Far Plane - OrthographicCamera", GizmoStyle.PositionStyle, GizmoSettings.OtherColor);
            _sizeHandle = CreateGizmoHandle("Size - OrthographicCamera", GizmoStyle.PositionStyle, GizmoSettings.OtherColor);
        }

        /// <summary>
        /// Only one value is changed per tick, chosen by which handle sent the event. All three
        /// values are then written back so the model stays consistent.
        /// </summary>
        protected override void OnGizmoChangeTick(GizmoHandle sender, Vector2 viewportPosition)
        {
            if (sender.IsActive)
            {
                var center = _gizmoManager.CenterPosition;
                var rot = _gizmoManager.CenterRotation;

                var camera = _gizmoManager.CurrentContext.Value;

                var nearClipPlane = camera.NearClipPlane;
                var farClipPlane = camera.FarClipPlane;
                var orthographicSize = camera.OrthographicSize;

                // The previous and current cursor positions are unprojected at the handle's
                // distance from the view camera. The drag can then be measured in world units
                // along the camera's axes.
                var depth = Vector3.Distance(_currentCamera.transform.position, sender.transform.position);

                var lastPosition = _currentCamera.ViewportToWorldPoint(new Vector3(_lastViewportPosition.x, _lastViewportPosition.y, depth));
                var thisPosition = _currentCamera.ViewportToWorldPoint(new Vector3(viewportPosition.x, viewportPosition.y, depth));

                if (sender == _nearClippingPlaneHandle)
                {
                    // ニアクリップ
                    var nearPlaneNormal = -(rot * Vector3.forward);

                    // Only the part of the drag along the near handle's outward normal, which
                    // points back toward the camera origin, is counted.
                    var nearPlaneMagnitude = Vector3.Project(thisPosition - lastPosition, nearPlaneNormal).magnitude;

                    // Moving toward the camera origin, at an angle under 90° to the normal,
                    // shrinks the near distance. For example, a 0.5 move that way takes 2.0 to
                    // 1.5.
                    if (Vector3.Angle(thisPosition - lastPosition, nearPlaneNormal) < 90)
                        nearPlaneMagnitude = -nearPlaneMagnitude;

                    var c = nearClipPlane + nearPlaneMagnitude;

                    // If the near plane would come within 0.01 of the far plane, the far plane is
                    // pushed out to stay 0.01 beyond it. Near 9.995 with far 10 moves far to
                    // 10.005.
                    if (c >= farClipPlane - 0.01f)
                        farClipPlane = c + 0.01f;

                    // The near distance never drops below 0.01 and never passes the far plane.
                    nearClipPlane = Mathf.Clamp(c, 0.01f, farClipPlane);
                }
                else if (sender == _farClippingPlaneHandle)
                {
                    // ファークリップ
                    var farPlaneNormal = rot * Vector3.forward;

                    var farPlaneMagnitude = Vector3.Project(thisPosition - lastPosition, farPlaneNormal).magnitude;

                    // The sign is set from the drag direction. Moving along forward, under 90°,
                    // increases the far distance, and moving against it decreases it.
                    if (Vector3.Angle(thisPosition - lastPosition, farPlaneNormal) > 90)
                        farPlaneMagnitude = -farPlaneMagnitude;

                    var c = farClipPlane + farPlaneMagnitude;

                    // A far value closer than 0.01 past the near plane is ignored for this tick,
                    // not clamped, so the far plane stops at the near plane.
                    if (c >= nearClipPlane + 0.01f)
                        farClipPlane = c;
                }
                else
                {
                    // サイズ
                    var normal = rot * Vector3.right;

                    // The size follows the drag along the camera's right axis in world units, and
                    // it has a minimum of 0.01.
                    var magnitude = Vector3.Project(thisPosition - lastPosition, normal).magnitude;

                    if (Vector3.Angle(thisPosition - lastPosition, normal) > 90)
                        magnitude = -magnitude;

                    orthographicSize = Mathf.Max(orthographicSize + magnitude, 0.01f);
                }

                // All three values are copied back, including the two that did not change, before
                // the model is stored.
                camera.NearClipPlane = nearClipPlane;
                camera.FarClipPlane = farClipPlane;
                camera.OrthographicSize = orthographicSize;

                _gizmoManager.CurrentContext.Value = camera;
                _lastViewportPosition = viewportPosition;
            }
        }

        protected override void Draw()
        {
            var camera = _gizmoManager.CurrentContext.Value;

            // When the camera's rect does not overlap _standard, nothing is drawn and the handles
            // are not moved this frame.
            if (!_standard.Overlaps(camera.Rect))
                return;

            // These are the edges of the intersection of the camera rect and _standard, in
            // normalized viewport units.
            var right = Mathf.Min(camera.Rect.xMax, _standard.xMax);
            var left = Mathf.Max(camera.Rect.xMin, _standard.xMin);
            var top = Mathf.Min(camera.Rect.yMax, _standard.yMax);
            var bottom = Mathf.Max(camera.Rect.yMin, _standard.yMin);

            // The visible width and height are converted to pixels. For a full rect on a 1920×1080
            // screen, _aspect works out to about 1.78.
            var width = Screen.width * Mathf.Max(0, right - left);
            var height = Screen.height * Mathf.Max(0, top - bottom);
            _aspect = width / height;

            DrawGizmo(camera);
            DrawGizmoHandle(camera);
        }

        private void DrawGizmo(GizmoModel camera)
        {
            var farClipPlane = camera.FarClipPlane;
            var nearClipPlane = camera.NearClipPlane;

            var center = _gizmoManager.CenterPosition;
            var rot = _gizmoManager.CenterRotation;

            // ビューフラスタム
            var orthographicSize = camera.OrthographicSize;
            // Orthographic size is the half-height of the box, and its half-width is that times
            // _aspect. Size 5 with aspect 1.6 gives a half-width of 8.
            var forwardOrthographicSize = orthographicSize * _aspect;

            // The list holds pairs of points. Twelve edges make 24 points: four for the far
            // rectangle, four for the near rectangle and four connecting them.
            var lines = new List<Vector3>();

            // Corners are offset from the centre in the camera's local frame and then rotated into
            // world space by the centre rotation.
            lines.Add(center + rot * new Vector3(forwardOrthographicSize, orthographicSize, farClipPlane));
            lines.Add(center + rot * new Vector3(forwardOrthographicSize, -orthographicSize, farClipPlane));

            lines.Add(center + rot * new Vector3(forwardOrthographicSize, -orthographicSize, farClipPlane));
            lines.Add(center + rot * new Vector3(-forwardOrthographicSize, -orthographicSize, farClipPlane));

            lines.Add(center + rot * new Vector3(-forwardOrthographicSize, -orthographicSize, farClipPlane));
            lines.Add(center + rot * new Vector3(-forwardOrthographicSize, orthographicSize, farClipPlane));

            lines.Add(center + rot * new Vector3(-forwardOrthographicSize, orthographicSize, farClipPlane));
            lines.Add(center + rot * new Vector3(forwardOrthographicSize, orthographicSize, farClipPlane));

            lines.Add(center + rot * new Vector3(forwardOrthographicSize, orthographicSize, nearClipPlane));
            lines.Add(center + rot * new Vector3(forwardOrthographicSize, -orthographicSize, nearClipPlane));

            lines.Add(center + rot * new Vector3(forwardOrthographicSize, -orthographicSize, nearClipPlane));
            lines.Add(center + rot * new Vector3(-forwardOrthographicSize, -orthographicSize, nearClipPlane));

            lines.Add(center + rot * new Vector3(-forwardOrthographicSize, -orthographicSize, nearClipPlane));
            lines.Add(center + rot * new Vector3(-forwardOrthographicSize, orthographicSize, nearClipPlane));

            lines.Add(center + rot * new Vector3(-forwardOrthographicSize, orthographicSize, nearClipPlane));
            lines.Add(center + rot * new Vector3(forwardOrthographicSize, orthographicSize, nearClipPlane));

            // The near and far rectangles have the same size, so the edges joining matching
            // corners are parallel.
            lines.Add(center + rot * new Vector3(forwardOrthographicSize, orthographicSize, farClipPlane));
            lines.Add(center + rot * new Vector3(forwardOrthographicSize, orthographicSize, nearClipPlane));

            lines.Add(center + rot * new Vector3(forwardOrthographicSize, -orthographicSize, farClipPlane));
            lines.Add(center + rot * new Vector3(forwardOrthographicSize, -orthographicSize, nearClipPlane));

            lines.Add(center + rot * new Vector3(-forwardOrthographicSize, orthographicSize, farClipPlane));
            lines.Add(center + rot * new Vector3(-forwardOrthographicSize, orthographicSize, nearClipPlane));

            lines.Add(center + rot * new Vector3(-forwardOrthographicSize, -orthographicSize, farClipPlane));
            lines.Add(center + rot * new Vector3(-forwardOrthographicSize, -orthographicSize, nearClipPlane));

            GizmoUtil.DrawLines(lines, GizmoSettings.CameraColor);
        }

        private void DrawGizmoHandle(GizmoModel camera)
        {
            var farClipPlane = camera.FarClipPlane;
            var nearClipPlane = camera.NearClipPlane;

            var orthographicSize = camera.OrthographicSize;

            var center = _gizmoManager.CenterPosition;
            var rot = _gizmoManager.CenterRotation;

            // Every handle uses the same view-dependent scale from GetDesiredScale.
            var scale = _gizmoManager.GetDesiredScale(_currentCamera);

            // The near handle sits on the forward axis at the near distance and faces back toward
            // the camera origin. Dragging toward where it faces shortens the near distance.
            _nearClippingPlaneHandle.transform.position = center + rot * Vector3.forward * nearClipPlane;
            _nearClippingPlaneHandle.transform.rotation = Quaternion.LookRotation(-(rot * Vector3.forward), rot * Vector3.up);
            _nearClippingPlaneHandle.transform.localScale = Vector3.one * scale;

            // The far handle sits at the far distance and faces forward, the direction that
            // lengthens the far distance.
            _farClippingPlaneHandle.transform.position = center + rot * Vector3.forward * farClipPlane;
            _farClippingPlaneHandle.transform.rotation = Quaternion.LookRotation(rot * Vector3.forward, rot * Vector3.up);
            _farClippingPlaneHandle.transform.localScale = Vector3.one * scale;

            // The size handle sits at the midpoint of the far rectangle's right edge, half-width =
            // size × _aspect. Dragging it along its facing direction, right, makes the box larger.
            _sizeHandle.transform.position = center + rot * (Vector3.forward * farClipPlane + Vector3.right * orthographicSize * _aspect);
            _sizeHandle.transform.rotation = Quaternion.LookRotation(rot * Vector3.right, rot * Vector3.up);
            _sizeHandle.transform.localScale = Vector3.one * scale;
        }

        // ********************************
        // Factory クラス
        // ********************************

        public class Factory : PlaceholderFactory<Camera, DrawOrthographicCamera>
        {
        }
    }
}
