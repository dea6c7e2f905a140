/*
 * Draws the view frustum of a perspective camera and provides three drag handles that edit the
 * near clip, far clip and field of view. ShowGizmo creates the handles. OnGizmoChangeTick changes
 * one value per cursor step, keeps near and far ordered and writes the model back to
 * CurrentContext. Draw first computes _aspect from the visible part of the camera rect. The
 * frustum and the handle positions both rely on that value.
 */
using System.Collections.Generic;

using UnityEngine;
using Zenject;

/*
 * 描画方向[カメラ-透視投影]
 */

namespace ModestTree.Mellevo
{
    public class DrawPerspectiveCamera : DrawCamera
    {
        /// <summary>
        /// These are set in ShowGizmo and moved by DrawGizmoHandle on every Draw, which then keeps
        /// them on the frustum outline.
        /// </summary>
        private GizmoHandle _nearClippingPlaneHandle;
        private GizmoHandle _farClippingPlaneHandle;
        private GizmoHandle _fieldOfViewHandle;

        public DrawPerspectiveCamera(GizmoManager gizmoManager, GizmoHandleManager gizmoHandleManager)
            : base(gizmoManager, gizmoHandleManager)
        {
        }

        public override void ShowGizmo()
        {
            _nearClippingPlaneHandle = CreateGizmoHandle("Near Plane - PerspectiveCamera", GizmoStyle.PositionStyle, GizmoSettings.OtherColor);
            _farClippingPlaneHandle = CreateGizmoHandle("Far Plane - PerspectiveCamera", GizmoStyle.PositionStyle, GizmoSettings.OtherColor);
            _fieldOfViewHandle = CreateGizmoHandle("Field of View - PerspectiveCamera", GizmoStyle.PositionStyle, GizmoSettings.OtherColor);
        }

        /// <summary>
        /// The edited values are copies of the context model. They only take effect when the model
        /// is assigned back at the end of the active branch.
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
                var fieldOfView = camera.FieldOfView;

                // Unprojecting both cursor positions at the handle's depth turns screen movement
                // into world distance in front of the handle.
                var depth = Vector3.Distance(_currentCamera.transform.position, sender.transform.position);

                var lastPosition = _currentCamera.ViewportToWorldPoint(new Vector3(_lastViewportPosition.x, _lastViewportPosition.y, depth));
                var thisPosition = _currentCamera.ViewportToWorldPoint(new Vector3(viewportPosition.x, viewportPosition.y, depth));

                if (sender == _nearClippingPlaneHandle)
                {
                    // ニアクリップ
                    var nearPlaneNormal = -(rot * Vector3.forward);

                    // The near handle's normal points back toward the camera origin, so the
                    // projection keeps only movement along the view axis.
                    var nearPlaneMagnitude = Vector3.Project(thisPosition - lastPosition, nearPlaneNormal).magnitude;

                    // Moving toward the camera origin, at an angle under 90°, reduces the near
                    // distance. Moving away increases it.
                    if (Vector3.Angle(thisPosition - lastPosition, nearPlaneNormal) < 90)
                        nearPlaneMagnitude = -nearPlaneMagnitude;

                    var c = nearClipPlane + nearPlaneMagnitude;

                    // When the new near value comes within 0.01 of the far plane, the far plane is
                    // moved to 0.01 past it. The gap between the two never closes.
                    if (c >= farClipPlane - 0.01f)
                        farClipPlane = c + 0.01f;

                    // The near value has a floor of 0.01, and the ceiling is the far plane that
                    // may have just been moved.
                    nearClipPlane = Mathf.Clamp(c, 0.01f, farClipPlane);
                }
                else if (sender == _farClippingPlaneHandle)
                {
                    // ファークリップ
                    var farPlaneNormal = rot * Vector3.forward;

                    var farPlaneMagnitude = Vector3.Project(thisPosition - lastPosition, farPlaneNormal).magnitude;

                    // A drag along forward lengthens the far distance, and a drag against it
                    // shortens it.
                    if (Vector3.Angle(thisPosition - lastPosition, farPlaneNormal) > 90)
                        farPlaneMagnitude = -farPlaneMagnitude;

                    var c = farClipPlane + farPlaneMagnitude;

                    // A far value that would come within 0.01 of the near plane is dropped for
                    // this tick, and the previous far value is kept.
                    if (c >= nearClipPlane + 0.01f)
                        farClipPlane = c;
                }
                else
                {
                    // 視野角
                    var normal = rot * Vector3.right;

                    // The field of view is changed by the drag along the camera's right axis.
                    var magnitude = Vector3.Project(thisPosition - lastPosition, normal).magnitude;

                    if (Vector3.Angle(thisPosition - lastPosition, normal) > 90)
                        magnitude = -magnitude;

                    // The drag distance in world units is added directly as degrees, then clamped
                    // to 1–179. A move of 2 units to the right turns 60° into 62°.
                    fieldOfView = Mathf.Clamp(fieldOfView + magnitude, 1, 179);
                }

                camera.NearClipPlane = nearClipPlane;
                camera.FarClipPlane = farClipPlane;
                camera.FieldOfView = fieldOfView;

                _gizmoManager.CurrentContext.Value = camera;
                _lastViewportPosition = viewportPosition;
            }
        }

        protected override void Draw()
        {
            var camera = _gizmoManager.CurrentContext.Value;

            // When the camera rect and _standard do not overlap, drawing stops here. The handles
            // then keep their last positions.
            if (!_standard.Overlaps(camera.Rect))
                return;

            // These bounds form the overlap of the camera rect and _standard in viewport units.
            var right = Mathf.Min(camera.Rect.xMax, _standard.xMax);
            var left = Mathf.Max(camera.Rect.xMin, _standard.xMin);
            var top = Mathf.Min(camera.Rect.yMax, _standard.yMax);
            var bottom = Mathf.Max(camera.Rect.yMin, _standard.yMin);

            var width = Screen.width * Mathf.Max(0, right - left);
            var height = Screen.height * Mathf.Max(0, top - bottom);
            // The aspect ratio is the overlap's width over its height in screen pixels. For
            // example, a full rect at 1280×720 gives 1.78.
            _aspect = width / height;

            DrawGizmo(camera);
            DrawGizmoHandle(camera);
        }

        private void DrawGizmo(GizmoModel camera)
        {
            var farClipPlane = camera.FarClipPlane;
            var nearClipPlane = camera.NearClipPlane;

            var fieldOfView = camera.FieldOfView;

            var center = _gizmoManager.CenterPosition;
            var rot = _gizmoManager.CenterRotation;

            var lines = new List<Vector3>();

            // ビューフラスタム
            var farExtent = farClipPlane * Mathf.Tan(fieldOfView / 2 * Mathf.Deg2Rad);
            var nearExtent = nearClipPlane * Mathf.Tan(fieldOfView / 2 * Mathf.Deg2Rad);

            var forwardFarExtent = farExtent * _aspect;
            var forwardNearExtent = nearExtent * _aspect;

            // The points are added in pairs: the far rectangle, then the near rectangle, then four
            // edges joining matching corners. That is 24 points for 12 edges, all placed in the
            // camera frame given by the centre rotation.
            lines.Add(center + rot * new Vector3(forwardFarExtent, farExtent, farClipPlane));
            lines.Add(center + rot * new Vector3(forwardFarExtent, -farExtent, farClipPlane));

            lines.Add(center + rot * new Vector3(forwardFarExtent, -farExtent, farClipPlane));
            lines.Add(center + rot * new Vector3(-forwardFarExtent, -farExtent, farClipPlane));

            lines.Add(center + rot * new Vector3(-forwardFarExtent, -farExtent, farClipPlane));
            lines.Add(center + rot * new Vector3(-forwardFarExtent, farExtent, farClipPlane));

            lines.Add(center + rot * new Vector3(-forwardFarExtent, farExtent, farClipPlane));
            lines.Add(center + rot * new Vector3(forwardFarExtent, farExtent, farClipPlane));

            lines.Add(center + rot * new Vector3(forwardNearExtent, nearExtent, nearClipPlane));
            lines.Add(center + rot * new Vector3(forwardNearExtent, -nearExtent, nearClipPlane));

            lines.Add(center + rot * new Vector3(forwardNearExtent, -nearExtent, nearClipPlane));
            lines.Add(center + rot * new Vector3(-forwardNearExtent, -nearExtent, nearClipPlane));

            lines.Add(center + rot * new Vector3(-forwardNearExtent, -nearExtent, nearClipPlane));
            lines.Add(center + rot * new Vector3(-forwardNearExtent, nearExtent, nearClipPlane));

            lines.Add(center + rot * new Vector3(-forwardNearExtent, nearExtent, nearClipPlane));
            lines.Add(center + rot * new Vector3(forwardNearExtent, nearExtent, nearClipPlane));

            lines.Add(center + rot * new Vector3(forwardFarExtent, farExtent, farClipPlane));
            lines.Add(center + rot * new Vector3(forwardNearExtent, nearExtent, nearClipPlane));

            lines.Add(center + rot * new Vector3(forwardFarExtent, -farExtent, farClipPlane));
            lines.Add(center + rot * new Vector3(forwardNearExtent, -nearExtent, nearClipPlane));

            lines.Add(center + rot * new Vector3(-forwardFarExtent, farExtent, farClipPlane));
            lines.Add(center + rot * new Vector3(-forwardNearExtent, nearExtent, nearClipPlane));

            lines.Add(center + rot * new Vector3(-forwardFarExtent, -farExtent, farClipPlane));
            lines.Add(center + rot * new Vector3(-forwardNearExtent, -nearExtent, nearClipPlane));

            GizmoUtil.DrawLines(lines, GizmoSettings.CameraColor);
        }

        private void DrawGizmoHandle(GizmoModel camera)
        {
            var farClipPlane = camera.FarClipPlane;
            var nearClipPlane = camera.NearClipPlane;

            var fieldOfView = camera.FieldOfView;

            var center = _gizmoManager.CenterPosition;
            var rot = _gizmoManager.CenterRotation;

            var scale = _gizmoManager.GetDesiredScale(_currentCamera);

            // The near handle sits at the near distance and faces back toward the camera origin.
            // That way, dragging along its facing direction reduces the value.
            _nearClippingPlaneHandle.transform.position = center + rot * Vector3.forward * nearClipPlane;
            _nearClippingPlaneHandle.transform.rotation = Quaternion.LookRotation(-(rot * Vector3.forward), rot * Vector3.up);
            _nearClippingPlaneHandle.transform.localScale = Vector3.one * scale;

            // The far handle sits at the far distance and faces forward, the direction that
            // increases the value.
            _farClippingPlaneHandle.transform.position = center + rot * Vector3.forward * farClipPlane;
            _farClippingPlaneHandle.transform.rotation = Quaternion.LookRotation(rot * Vector3.forward, rot * Vector3.up);
            _farClippingPlaneHandle.transform.localScale = Vector3.one * scale;

            // The field-of-view handle sits at the midpoint of the far rectangle's right edge. It
            // uses the same half-width formula as the frustum, so it moves outward as the field of
            // view grows.
            _fieldOfViewHandle.transform.position = center + rot * new Vector3(farClipPlane * Mathf.Tan(fieldOfView / 2 * Mathf.Deg2Rad) * _aspect, 0, farClipPlane);
            _fieldOfViewHandle.transform.rotation = Quaternion.LookRotation(rot * Vector3.right, rot * Vector3.up);
            _fieldOfViewHandle.transform.localScale = Vector3.one * scale;
        }

        // ********************************
        // Factory クラス
        // ********************************

        public class Factory : PlaceholderFactory<Camera, DrawPerspectiveCamera>
        {
        }
    }
}
