/*
 * Draws a spot light's cone and two handles, and turns drags into changes of the Range and
 * SpotAngle of the GizmoModel in CurrentContext. The range handle sits at the center of the cone's
 * base; the angle handle sits on the rim along the light's up direction. Each tick unprojects the
 * previous and current pointer positions at the handle's depth. The world-space delta is then
 * projected onto the light's forward axis (range) or up axis (angle); unlike the sphere collider,
 * no local-space conversion is done. Draw recomputes the cone and handle positions from the model
 * every frame.
 */
using System.Collections.Generic;
using System.Linq;
using ModestTree.Dalrelor;
using UniRx;
using UnityEngine;
using Zenject;

namespace ModestTree.Mellevo
{
    public class DrawSpotLight : DrawLight
    {
        private GizmoHandle _rangeHandle;
        private GizmoHandle _angleHandle;

        public class Factory : PlaceholderFactory<Camera, DrawSpotLight>
        {
        }

        public DrawSpotLight(
            GizmoManager gizmoManager,
            GizmoHandleManager gizmoHandleManager)
            : base(gizmoManager, gizmoHandleManager)
        {
        }

        public override void ShowGizmo()
        {
            _rangeHandle = CreateGizmoHandle
                ("X Axis Gizmo - Point Light", GizmoStyle.PositionStyle, GizmoSettings.OtherColor);

            _angleHandle = CreateGizmoHandle
                ("Y Axis Gizmo - Point Light", GizmoStyle.PositionStyle, GizmoSettings.OtherColor);
        }

        /// <summary>
        /// Changes either Range or SpotAngle, depending on which handle sent the tick, and then
        /// moves the anchor forward.
        /// </summary>
        protected override void OnGizmoChangeTick(GizmoHandle sender, Vector2 viewportPosition)
        {
            if (sender.IsActive == false)
            {
                return;
            }

            var center = _gizmoManager.CenterPosition;
            var rotation = _gizmoManager.CenterRotation;

            var gizmoModel = _gizmoManager.CurrentContext.Value;
            float range = gizmoModel.Range;
            float spotAngle = gizmoModel.SpotAngle;

            // The distance from the camera to the handle serves as viewport depth, so the pointer
            // delta is in world units near the handle.
            float GizmoScreenPointZ = Vector3.Distance(
                _currentCamera.transform.position, sender.transform.position);

            var lastPosition = _currentCamera.ViewportToWorldPoint(
                new Vector3(_lastViewportPosition.x, _lastViewportPosition.y, GizmoScreenPointZ));
            var currentPosition = _currentCamera.ViewportToWorldPoint(
                new Vector3(viewportPosition.x, viewportPosition.y, GizmoScreenPointZ));

            // Example: a drag of 0.5 units along the light's forward axis adds 0.5 to range. A
            // drag backwards past zero leaves range at 0.
            if (sender == _rangeHandle)
            {
                var axis = rotation * Vector3.forward;
                float offsetY = Vector3.Project(currentPosition - lastPosition, axis).magnitude;

                if (Vector3.Angle(currentPosition - lastPosition, axis) > 90f)
                {
                    offsetY = -offsetY;
                }

                range = Mathf.Max(range + offsetY, 0);
            }
            else
            {
                var axis = _gizmoManager.CenterRotation * Vector3.up;
                float offsetY = Vector3.Project(currentPosition - lastPosition, axis).magnitude;

                if (Vector3.Angle(currentPosition - lastPosition, axis) > 90f)
                {
                    offsetY = -offsetY;
                }

                // The world-space offset is added to the angle in degrees unchanged, so 30 plus an
                // upward drag of 2 units gives 32. The 1 to 179 clamp keeps the tangent in Draw
                // finite.
                spotAngle = Mathf.Clamp(spotAngle + offsetY, 1, 179);
            }

            gizmoModel.Range = range;
            gizmoModel.SpotAngle = spotAngle;

            _gizmoManager.CurrentContext.Value = gizmoModel;
            _lastViewportPosition = viewportPosition;
        }

        protected override void Draw()
        {
            DrawGizmo();
            DrawGizmoHandle();
        }

        private void DrawGizmo()
        {
            Vector3 pos = _gizmoManager.CenterPosition;
            Quaternion rotation = _gizmoManager.CenterRotation;
            float range = _gizmoManager.CurrentContext.Value.Range;
            float spotAngle = _gizmoManager.CurrentContext.Value.SpotAngle;

            // Radius of the cone's base circle. For example, range 10 with a 90 degree angle gives
            // tan(45) = 1, so radius 10.
            var radius = range * Mathf.Tan(spotAngle / 2 * Mathf.Deg2Rad);

            var lines = new List<Vector3>();

            // Draws the base circle in the light's plane at local z = range. At i = 0, 9, 18 and
            // 27 an extra segment runs from the apex to the rim, giving four side edges 90 degrees
            // apart.
            for (int i = 0; i < SampleLinesCount; i++)
            {
                lines.Add(pos + rotation * new Vector3(Mathf.Cos(i * 2 * Mathf.PI / SampleLinesCount) * radius, Mathf.Sin(i * 2 * Mathf.PI / SampleLinesCount) * radius, range));
                lines.Add(pos + rotation * new Vector3(Mathf.Cos((i + 1) * 2 * Mathf.PI / SampleLinesCount) * radius, Mathf.Sin((i + 1) * 2 * Mathf.PI / SampleLinesCount) * radius, range));

                if (i % 9 == 0)
                {
                    // Rotating the zero vector leaves it unchanged, so this point is the light's
                    // position, the cone's apex.
                    lines.Add(pos + rotation * new Vector3(0, 0, 0));
                    lines.Add(pos + rotation * new Vector3(Mathf.Cos(i * 2 * Mathf.PI / SampleLinesCount) * radius, Mathf.Sin(i * 2 * Mathf.PI / SampleLinesCount) * radius, range));
                }
            }
            GizmoUtil.DrawLines(lines, GizmoSettings.LightColor);
        }

        private void DrawGizmoHandle()
        {
            var center = _gizmoManager.CenterPosition;
            var rotation = _gizmoManager.CenterRotation;

            var scale = _gizmoManager.GetDesiredScale(_currentCamera);
            var range = _gizmoManager.CurrentContext.Value.Range;
            var spotAngle = _gizmoManager.CurrentContext.Value.SpotAngle;
            // Same base radius as DrawGizmo, so the angle handle sits exactly on the drawn rim.
            var radius = range * Mathf.Tan(spotAngle / 2 * Mathf.Deg2Rad);

            // The range handle sits at the center of the base, and the angle handle at the top of
            // the rim along the light's up axis.
            _rangeHandle.gameObject.transform.position = center + rotation * (range * Vector3.forward);
            _rangeHandle.gameObject.transform.rotation = Quaternion.LookRotation(rotation * Vector3.forward, rotation * Vector3.up);
            _rangeHandle.gameObject.transform.localScale = Vector3.one * scale;

            _angleHandle.gameObject.transform.position = center + rotation * (range * Vector3.forward + radius * Vector3.up);
            _angleHandle.gameObject.transform.rotation = Quaternion.LookRotation(rotation * Vector3.up, rotation * Vector3.forward);
            _angleHandle.gameObject.transform.localScale = Vector3.one * scale;
        }
    }
}
