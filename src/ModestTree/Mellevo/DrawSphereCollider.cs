/*
 * Draws a sphere collider's wireframe with four drag handles and turns drags into changes of the
 * Center and Radius of the GizmoModel held in the manager's CurrentContext. Three handles sit on
 * the sphere's surface along the local x, y and z axes and move the center along their axis. A
 * fourth sits along the (1,1,1) diagonal and changes the radius. On each tick the previous and
 * current pointer positions are unprojected at the handle's depth and mapped into the gizmo's
 * local space with WorldToLocalMatrix. The signed delta along the handle's axis is then written
 * back to the model. Draw reads the model again every frame, so the wireframe and handles follow
 * the edited values.
 */
using System.Collections.Generic;
using UnityEngine;
using Zenject;

namespace ModestTree.Mellevo
{
    public class DrawSphereCollider : DrawCollider<SphereCollider>
    {

        private GizmoHandle _xAxisGizmoHandle;
        private GizmoHandle _yAxisGizmoHandle;
        private GizmoHandle _zAxisGizmoHandle;
        private GizmoHandle _radiousGizmoHandle;

        /// <summary>
        /// Number of meridian circles drawn. _sampleLatitude gives latitude bands; only the
        /// _sampleLatitude - 1 inner parallels are drawn, because the poles are skipped.
        /// </summary>
        private int _sampleLongitude = 4;
        private int _sampleLatitude = 4;

        /// <summary>
        /// Zenject placeholder factory; its Create takes a Camera.
        /// </summary>
        public class Factory : PlaceholderFactory<Camera, DrawSphereCollider>
        {
        }

        public DrawSphereCollider(
            GizmoManager gizmoManager,
            GizmoHandleManager gizmoHandleManager)
            : base(gizmoManager, gizmoHandleManager)
        {
        }

        public override void ShowGizmo()
        {
            _xAxisGizmoHandle = CreateGizmoHandle
                ("X Axis Gizmo - Sphere Collider", GizmoStyle.PositionStyle, GizmoSettings.XAxisColor);

            _yAxisGizmoHandle = CreateGizmoHandle
                ("Y Axis Gizmo - Sphere Collider", GizmoStyle.PositionStyle, GizmoSettings.YAxisColor);

            _zAxisGizmoHandle = CreateGizmoHandle
                ("Z Axis Gizmo - Sphere Collider", GizmoStyle.PositionStyle, GizmoSettings.ZAxisColor);

            _radiousGizmoHandle = CreateGizmoHandle
                ("Radious Gizmo - Sphere Collider", GizmoStyle.PositionStyle, GizmoSettings.OtherColor);
        }

        /// <summary>
        /// Turns one drag sample into a change along the sending handle's axis, then moves the
        /// anchor forward.
        /// </summary>
        protected override void OnGizmoChangeTick(GizmoHandle sender, Vector2 viewportPosition)
        {
            // Ticks from handles that are not active are ignored.
            if (sender.IsActive == false)
            {
                return;
            }

            var center = _gizmoManager.CenterPosition;
            var rotation = _gizmoManager.CenterRotation;

            // The model is read here, edited locally and assigned back through
            // CurrentContext.Value at the end of the method.
            var gizmoModel = _gizmoManager.CurrentContext.Value;
            var centerTemp = gizmoModel.Center;
            var radious = gizmoModel.Radius;

            // The straight-line distance from the camera to the handle is used as the viewport z.
            // Both pointer samples are therefore placed at about the handle's depth, and their
            // difference is in world units near the handle.
            float GizmoScreenPointZ = Vector3.Distance(
                _currentCamera.transform.position, sender.transform.position);

            var lastPosition = _currentCamera.ViewportToWorldPoint(
                new Vector3(_lastViewportPosition.x, _lastViewportPosition.y, GizmoScreenPointZ));
            var currentPosition = _currentCamera.ViewportToWorldPoint(
                new Vector3(viewportPosition.x, viewportPosition.y, GizmoScreenPointZ));

            // Working in local space makes the axis projections below use the collider's own axes
            // and scale.
            Vector3 lastLocalPos = _gizmoManager.WorldToLocalMatrix.MultiplyPoint(lastPosition);
            Vector3 currentLocalPos = _gizmoManager.WorldToLocalMatrix.MultiplyPoint(currentPosition);

            if (sender == _xAxisGizmoHandle)
            {
                var axis = Vector3.right;
                // Projection gives only a magnitude, so the sign comes from the angle. Example: a
                // local delta of (-0.3, 0.1, 0) projects to 0.3 on the right axis; the angle is
                // over 90 degrees, so scale is -0.3 and center.x drops by 0.3.
                float scale = Vector3.Project(currentLocalPos - lastLocalPos, axis).magnitude;
                if (Vector3.Angle(currentLocalPos - lastLocalPos, axis) > 90f)
                {
                    scale = -scale;
                }

                // The center moves by the full drag, so the axis handle drawn at center + radius
                // follows the mouse.
                centerTemp.x += scale;
            }
            else if (sender == _yAxisGizmoHandle)
            {
                var axis = Vector3.up;
                float scale = Vector3.Project(currentLocalPos - lastLocalPos, axis).magnitude;
                if (Vector3.Angle(currentLocalPos - lastLocalPos, axis) > 90f)
                {
                    scale = -scale;
                }

                centerTemp.y += scale;
            }
            else if (sender == _zAxisGizmoHandle)
            {
                var axis = Vector3.forward;
                float scale = Vector3.Project(currentLocalPos - lastLocalPos, axis).magnitude;

                if (Vector3.Angle(currentLocalPos - lastLocalPos, axis) > 90f)
                {
                    scale = -scale;
                }

                centerTemp.z += scale;
            }
            else
            {
                // The radius handle uses the (1,1,1) diagonal. A local delta of (0.1, 0.1, 0.1)
                // projects to a length of about 0.173 at an angle of 0, so the radius grows by
                // 0.173.
                var axis = Vector3.one;
                float scale = Vector3.Project(currentLocalPos - lastLocalPos, axis).magnitude;
                if (Vector3.Angle(currentLocalPos - lastLocalPos, axis) > 90f)
                {
                    scale = -scale;
                }

                // The radius never goes below zero. For example, radius 0.2 with scale -0.5 makes
                // scale -0.2, and the radius becomes 0.
                if (radious + scale < 0)
                {
                    scale = -radious;
                }

                radious += scale;
            }

            gizmoModel.Center = centerTemp;
            gizmoModel.Radius = radious;

            _gizmoManager.CurrentContext.Value = gizmoModel;
            // Moving the anchor makes the next tick measure only new motion; without this, each
            // tick would add the whole drag since it began again.
            _lastViewportPosition = viewportPosition;
        }

        protected override void Draw()
        {
            var collider = _gizmoManager.CurrentContext.Value;
            // World-space radius, so the wireframe and handles account for the transform's scale.
            float radious = GetRadius(collider);

            DrawGizmo(collider, radious);
            DrawGizmoHandle(collider, radious);
        }

        /// <summary>
        /// Maps the center, and center plus radius along each local axis, through
        /// LocalToWorldMatrix and returns the largest distance. For example, radius 1 under a scale
        /// of (2, 1, 3) gives distances 2, 1 and 3, so 3.
        /// </summary>
        private float GetRadius(GizmoModel collider)
        {
            Vector3 worldPos = _gizmoManager.LocalToWorldMatrix.MultiplyPoint(collider.Center);
            Vector3 xWorldPos = _gizmoManager.LocalToWorldMatrix.MultiplyPoint(collider.Center + Vector3.right * collider.Radius);
            Vector3 yWorldPos = _gizmoManager.LocalToWorldMatrix.MultiplyPoint(collider.Center + Vector3.up * collider.Radius);
            Vector3 zWorldPos = _gizmoManager.LocalToWorldMatrix.MultiplyPoint(collider.Center + Vector3.forward * collider.Radius);

            float xDistance = Vector3.Distance(xWorldPos, worldPos);
            float yDistance = Vector3.Distance(yWorldPos, worldPos);
            float zDistance = Vector3.Distance(zWorldPos, worldPos);
            return Mathf.Max(xDistance, yDistance, zDistance);
        }

        /// <summary>
        /// Builds segment endpoint pairs for GizmoUtil.DrawLines. First come meridian circles
        /// through both poles, each turned by angel*PI/_sampleLongitude about the y axis. Then come
        /// parallels at polar angles ang*PI/_sampleLatitude. With 4 and 4 this gives meridians at
        /// 0, 45, 90 and 135 degrees and parallels at 45, 90 and 135 degrees: 7 circles of 36
        /// segments, which is 504 points.
        /// </summary>
        private void DrawGizmo(GizmoModel collider, float radious)
        {
            var rotation = _gizmoManager.CenterRotation;
            var worldPos = _gizmoManager.LocalToWorldMatrix.MultiplyPoint(collider.Center);
            var lines = new List<Vector3>();

            // Meridians only need to cover half a turn, because each full circle already runs
            // around both sides of the sphere.
            for (int angel = 0; angel < _sampleLongitude; angel++)
            {
                for (int i = 0; i < SampleLinesCount; i++)
                {
                    // Each iteration adds the start and end of one segment. At i = 35, i + 1
                    // reaches a full turn, which closes the circle.
                    lines.Add(worldPos + rotation * new Vector3
                        (
                            Mathf.Sin(i * 2 * Mathf.PI / SampleLinesCount) * Mathf.Cos(angel * Mathf.PI / _sampleLongitude),
                            Mathf.Cos(i * 2 * Mathf.PI / SampleLinesCount),
                            Mathf.Sin(i * 2 * Mathf.PI / SampleLinesCount) * Mathf.Sin(angel * Mathf.PI / _sampleLongitude)
                        ) * radious);
                    lines.Add(worldPos + rotation * new Vector3
                        (
                            Mathf.Sin((i + 1) * 2 * Mathf.PI / SampleLinesCount) * Mathf.Cos(angel * Mathf.PI / _sampleLongitude),
                            Mathf.Cos((i + 1) * 2 * Mathf.PI / SampleLinesCount),
                            Mathf.Sin((i + 1) * 2 * Mathf.PI / SampleLinesCount) * Mathf.Sin(angel * Mathf.PI / _sampleLongitude)
                        ) * radious);
                }
            }

            // Starting at 1 and stopping before _sampleLatitude skips the two poles, where a
            // parallel would shrink to a point.
            for (int ang = 1; ang < _sampleLatitude; ang++)
            {
                for (int i = 0; i < SampleLinesCount; i++)
                {
                    lines.Add(worldPos + rotation * new Vector3
                        (
                            Mathf.Sin(ang * Mathf.PI / _sampleLatitude) * Mathf.Sin(i * 2 * Mathf.PI / SampleLinesCount),
                            Mathf.Cos(ang * Mathf.PI / _sampleLatitude),
                            Mathf.Sin(ang * Mathf.PI / _sampleLatitude) * Mathf.Cos(i * 2 * Mathf.PI / SampleLinesCount)
                        ) * radious);
                    lines.Add(worldPos + rotation * new Vector3
                        (
                            Mathf.Sin(ang * Mathf.PI / _sampleLatitude) * Mathf.Sin((i + 1) * 2 * Mathf.PI / SampleLinesCount),
                            Mathf.Cos(ang * Mathf.PI / _sampleLatitude),
                            Mathf.Sin(ang * Mathf.PI / _sampleLatitude) * Mathf.Cos((i + 1) * 2 * Mathf.PI / SampleLinesCount)
                        ) * radious);
                }
            }

            GizmoUtil.DrawLines(lines, GizmoSettings.ColliderColor);
        }

        /// <summary>
        /// Places each handle on the world-space sphere surface along its rotated axis and turns it
        /// to face outward along that axis. Each handle is scaled uniformly by the manager's
        /// desired scale for this camera.
        /// </summary>
        private void DrawGizmoHandle(GizmoModel collider, float radious)
        {
            var center = _gizmoManager.CenterPosition;
            var rotation = _gizmoManager.CenterRotation;

            var scale = _gizmoManager.GetDesiredScale(_currentCamera);
            var worldPos = _gizmoManager.LocalToWorldMatrix.MultiplyPoint(collider.Center);

            _xAxisGizmoHandle.gameObject.transform.position = worldPos + rotation * (Vector3.right * radious);
            _xAxisGizmoHandle.gameObject.transform.rotation = Quaternion.LookRotation(rotation * Vector3.right, rotation * Vector3.up);
            _xAxisGizmoHandle.gameObject.transform.localScale = Vector3.one * scale;

            _yAxisGizmoHandle.gameObject.transform.position = worldPos + rotation * (Vector3.up * radious);
            _yAxisGizmoHandle.gameObject.transform.rotation = Quaternion.LookRotation(rotation * Vector3.up, rotation * Vector3.forward);
            _yAxisGizmoHandle.gameObject.transform.localScale = Vector3.one * scale;

            _zAxisGizmoHandle.gameObject.transform.position = worldPos + rotation * (Vector3.forward * radious);
            _zAxisGizmoHandle.gameObject.transform.rotation = Quaternion.LookRotation(rotation * Vector3.forward, rotation * Vector3.right);
            _zAxisGizmoHandle.gameObject.transform.localScale = Vector3.one * scale;

            // Vector3.one times radius times sqrt(1/3) has length radius, so the handle sits on
            // the surface. For radius 2 each component is about 1.155.
            _radiousGizmoHandle.gameObject.transform.position = worldPos + rotation * (Vector3.one * radious * Mathf.Sqrt(1f/3f));
            _radiousGizmoHandle.gameObject.transform.rotation = Quaternion.LookRotation(rotation * (Vector3.one * radious));
            _radiousGizmoHandle.gameObject.transform.localScale = Vector3.one * scale;
        }
    }
}
