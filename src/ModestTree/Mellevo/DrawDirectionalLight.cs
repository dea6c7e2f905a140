/*
 * Draws a gizmo for a directional light and lets the user rotate the light by dragging two
 * handles. ShowGizmo creates the handles. OnGizmoChangeBegin and OnGizmoChangeTick turn each drag
 * step into a rotation of DirectionalLightDirection and store it back on the shared context. Draw
 * runs on every redraw. It rebuilds a light symbol and two orientation rings from the current
 * direction, then moves the handles to match. ShowGizmo has to run before Draw, because Draw
 * writes to the transforms of both handles.
 */
using System.Collections.Generic;

using ModestTree.Util;
using UnityEngine;
using Zenject;

/*
 * 描画方向[平行光源]
 */

namespace ModestTree.Mellevo
{
    public class DrawDirectionalLight : DrawLight
    {
        /// <summary>
        /// Both handles are assigned in ShowGizmo. Dragging _horHandle yaws the light about world
        /// up. Dragging _verHandle tilts it about the axis cached in _direction.
        /// </summary>
        private GizmoHandle _horHandle;
        private GizmoHandle _verHandle;

        /// <summary>
        /// This is the rotation axis for a vertical-handle drag. It is captured once when the drag
        /// begins, so it stays fixed for the whole drag while the light keeps rotating under it.
        /// </summary>
        private Vector3 _direction;

        public DrawDirectionalLight(GizmoManager gizmoManager, GizmoHandleManager gizmoHandleManager)
            : base(gizmoManager, gizmoHandleManager)
        {
        }

        /// <summary>
        /// Each handle gets its own style and colour, so the rotation ring and the sun marker can
        /// be told apart on screen.
        /// </summary>
        public override void ShowGizmo()
        {
            _horHandle = CreateGizmoHandle("Horizontal Axis - Directianal Light", GizmoStyle.RotationStyle, GizmoSettings.OtherColor);
            _verHandle = CreateGizmoHandle("Vertical Axis - Directianal Light", GizmoStyle.SunStyle, GizmoSettings.SunColor);
        }

        protected override void OnGizmoChangeBegin(GizmoHandle sender, Vector2 viewportPosition)
        {
            base.OnGizmoChangeBegin(sender, viewportPosition);

            // Only the vertical handle needs an axis prepared in advance. The horizontal handle
            // always turns about world up.
            if (sender.IsActive && sender == _verHandle)
            {
                var rot = _gizmoManager.CurrentContext.Value.DirectionalLightDirection;
                // The light's yaw and pitch are rebuilt here and its roll is ignored. The pitch
                // rotation about right leaves Vector3.right unchanged, so _direction works out to
                // the world right axis turned by the light's yaw. That is the horizontal axis
                // across the light's vertical plane.
                var localRot = Quaternion.AngleAxis(rot.eulerAngles.y, Vector3.up) * Quaternion.AngleAxis(rot.eulerAngles.x, Vector3.right);
                _direction = localRot * Vector3.right;
            }
        }

        protected override void OnGizmoChangeTick(GizmoHandle sender, Vector2 viewportPosition)
        {
            if (sender.IsActive)
            {
                var center = _gizmoManager.CenterPosition;

                var camera = _gizmoManager.CurrentContext.Value;
                var rot = camera.DirectionalLightDirection;

                // Both cursor positions are unprojected at the handle's own distance from the view
                // camera. A drag in screen space then becomes world-space movement around the
                // gizmo.
                var depth = Vector3.Distance(_currentCamera.transform.position, sender.transform.position);

                var lastPosition = _currentCamera.ViewportToWorldPoint(new Vector3(_lastViewportPosition.x, _lastViewportPosition.y, depth));
                var thisPosition = _currentCamera.ViewportToWorldPoint(new Vector3(viewportPosition.x, viewportPosition.y, depth));

                // Each branch below replaces this placeholder axis before it is used.
                var normal = Vector3.zero;

                if (sender == _horHandle)
                {
                    normal = Vector3.up;

                    // The vectors from the centre to the previous and current cursor points are
                    // flattened onto the plane of the rotation axis. The angle between them,
                    // measured about that axis, is how far the drag has turned since the last
                    // tick.
                    var original = Vector3.ProjectOnPlane(lastPosition - center, normal);
                    var angle = Vector3Util.Angle(Vector3.ProjectOnPlane(thisPosition - center, normal), original, normal);

                    // The incremental rotation is multiplied on the left, so it applies in world
                    // space on top of the current orientation. For example, a 10° turn about up on
                    // a light pitched down 45° keeps the pitch and adds 10° of yaw.
                    camera.DirectionalLightDirection = Quaternion.AngleAxis(angle, normal) * rot;
                }
                else
                {
                    normal = _direction;

                    var original = Vector3.ProjectOnPlane(lastPosition - center, normal);
                    var angle = Vector3Util.Angle(Vector3.ProjectOnPlane(thisPosition - center, normal), original, normal);

                    camera.DirectionalLightDirection = Quaternion.AngleAxis(angle, normal) * rot;
                }

                // The edited copy is written back to CurrentContext. The stored value only changes
                // through this assignment.
                _gizmoManager.CurrentContext.Value = camera;
                // The cursor position is saved so the next tick measures only the movement since
                // this one.
                _lastViewportPosition = viewportPosition;
            }
        }

        protected override void Draw()
        {
            DrawGizmo();
            DrawGizmoHandle();
        }

        private void DrawGizmo()
        {
            var center = _gizmoManager.CenterPosition;
            var rot = _gizmoManager.CurrentContext.Value.DirectionalLightDirection;

            // The symbol is sized from GetDesiredLength for the view camera, and the extra factor
            // makes it 25% larger.
            var scale = _gizmoManager.GetDesiredLength(_currentCamera) * 1.25f;

            var points = new List<Vector3>();

            // 光源
            for (var i = 0; i < SampleLinesCount; i++)
            {
                // This is a circle of radius scale/4. It lies in the light's local XY plane and
                // sits one scale length behind the centre, against the light direction. Each pass
                // adds one segment as a pair of consecutive sample points.
                points.Add(rot * Vector3.back * scale + center + rot * new Vector3(Mathf.Cos(i * 2 * Mathf.PI / SampleLinesCount) * scale / 4, Mathf.Sin(i * 2 * Mathf.PI / SampleLinesCount) * scale / 4, 0));
                points.Add(rot * Vector3.back * scale + center + rot * new Vector3(Mathf.Cos((i + 1) * 2 * Mathf.PI / SampleLinesCount) * scale / 4, Mathf.Sin((i + 1) * 2 * Mathf.PI / SampleLinesCount) * scale / 4, 0));

                // Every sixth sample gets a ray running scale along the light's forward axis.
                // Forward and the back offset cancel, so each ray ends in the plane through the
                // centre. With 36 samples this draws 6 rays.
                if (i % 6 == 0)
                {
                    points.Add(rot * Vector3.back * scale + center + rot * new Vector3(Mathf.Cos(i * 2 * Mathf.PI / SampleLinesCount) * scale / 4, Mathf.Sin(i * 2 * Mathf.PI / SampleLinesCount) * scale / 4, 0));
                    points.Add(rot * Vector3.back * scale + center + rot * new Vector3(Mathf.Cos(i * 2 * Mathf.PI / SampleLinesCount) * scale / 4, Mathf.Sin(i * 2 * Mathf.PI / SampleLinesCount) * scale / 4, scale));
                }
            }

            // DrawLines takes the list as consecutive start/end pairs. The list is cleared after
            // each batch so it can be reused.
            GizmoUtil.DrawLines(points, GizmoSettings.LightColor);
            points.Clear();

            // 擬似的な球体
            for (var i = 0; i < SampleLinesCount; i++)
            {
                // A horizontal ring of radius scale around the centre. Every third sample adds a
                // short tick inward to 90% of the radius.
                points.Add(center + new Vector3(Mathf.Cos(i * 2 * Mathf.PI / SampleLinesCount) * scale, 0, Mathf.Sin(i * 2 * Mathf.PI / SampleLinesCount) * scale));
                points.Add(center + new Vector3(Mathf.Cos((i + 1) * 2 * Mathf.PI / SampleLinesCount) * scale, 0, Mathf.Sin((i + 1) * 2 * Mathf.PI / SampleLinesCount) * scale));

                if (i % 3 == 0)
                {
                    points.Add(center + new Vector3(Mathf.Cos(i * 2 * Mathf.PI / SampleLinesCount) * scale, 0, Mathf.Sin(i * 2 * Mathf.PI / SampleLinesCount) * scale));
                    points.Add(center + 0.9f * new Vector3(Mathf.Cos(i * 2 * Mathf.PI / SampleLinesCount) * scale, 0, Mathf.Sin(i * 2 * Mathf.PI / SampleLinesCount) * scale));
                }
            }

            GizmoUtil.DrawLines(points, GizmoSettings.LightColor);
            points.Clear();

            // 擬似的な球体
            var localRot = Quaternion.AngleAxis(rot.eulerAngles.y, Vector3.up);

            // A vertical ring in the local YZ plane, turned only by the light's yaw, so it follows
            // the light's heading but not its pitch. With the horizontal ring it outlines a
            // sphere.
            for (var i = 0; i < SampleLinesCount; i++)
            {
                points.Add(center + localRot * (scale * new Vector3(0, Mathf.Cos(i * 2 * Mathf.PI / SampleLinesCount), Mathf.Sin(i * 2 * Mathf.PI / SampleLinesCount))));
                points.Add(center + localRot * (scale * new Vector3(0, Mathf.Cos((i + 1) * 2 * Mathf.PI / SampleLinesCount), Mathf.Sin((i + 1) * 2 * Mathf.PI / SampleLinesCount))));

                if (i % 3 == 0)
                {
                    points.Add(center + localRot * (scale * new Vector3(0, Mathf.Cos(i * 2 * Mathf.PI / SampleLinesCount), Mathf.Sin(i * 2 * Mathf.PI / SampleLinesCount))));
                    points.Add(center + localRot * (0.9f * scale * new Vector3(0, Mathf.Cos(i * 2 * Mathf.PI / SampleLinesCount), Mathf.Sin(i * 2 * Mathf.PI / SampleLinesCount))));
                }
            }

            GizmoUtil.DrawLines(points, GizmoSettings.LightColor);
            points.Clear();
        }

        private void DrawGizmoHandle()
        {
            var center = _gizmoManager.CenterPosition;
            var rot = _gizmoManager.CurrentContext.Value.DirectionalLightDirection;

            var size = _gizmoManager.GetDesiredLength(_currentCamera) * 1.25f;
            // The handle position is based on the desired length, while the handle size comes from
            // GetDesiredScale.
            var scale = _gizmoManager.GetDesiredScale(_currentCamera);

            var localRot = Quaternion.AngleAxis(rot.eulerAngles.y, Vector3.up);

            // The horizontal handle sits on the horizontal ring, straight ahead of the centre
            // after the light's yaw is applied.
            _horHandle.transform.position = center + localRot * Vector3.forward * size;
            // The handle faces the yawed right axis. Its up vector is taken from the
            // camera-to-handle direction, so its orientation depends on where the camera is
            // viewing from.
            _horHandle.transform.rotation = Quaternion.LookRotation(localRot * Vector3.right, _horHandle.transform.position - _currentCamera.transform.position);
            _horHandle.transform.localScale = Vector3.one * scale;

            // The vertical handle sits at the origin of the light symbol, one size length behind
            // the centre along the light direction.
            _verHandle.transform.position = center + rot * Vector3.back * size;
            // It is turned toward the view camera every redraw, so it always faces the viewer.
            _verHandle.transform.LookAt(_currentCamera.transform, Vector3.up);
            _verHandle.transform.localScale = Vector3.one * scale;
        }

        // ********************************
        // Factory クラス
        // ********************************

        public class Factory : PlaceholderFactory<Camera, DrawDirectionalLight>
        {
        }
    }
}
