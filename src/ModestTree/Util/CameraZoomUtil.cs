using UnityEngine;

namespace ModestTree.Util
{
    /// <summary>
    /// Zooms a camera along its look direction by wheel or pinch steps; a step grows with the
    /// distance to the focal point, so far cameras close in quickly and near ones slowly.
    /// </summary>
    public class CameraZoomUtil
    {
        readonly CameraMouseWheelZoomState.Settings _settings;

        public CameraZoomUtil(CameraMouseWheelZoomState.Settings settings)
        {
            _settings = settings;
        }

        public float Speed { get; set; } = 1f;

        public float PinchSpeed { get; set; } = 1f;

        float GetStep(float delta, float focusDistance, bool usePinchScaleSpeed)
        {
            var percent = Mathf.Max(0f, (focusDistance - _settings.MinZoomDistance) / (_settings.MaxZoomDistancePercent - _settings.MinZoomDistance));
            var jump = Mathf.Lerp(_settings.MinZoomJump, _settings.MaxZoomJump, percent);
            return delta * jump * (usePinchScaleSpeed ? PinchSpeed : Speed);
        }

        /// <summary>
        /// Moves the camera toward its focal point. Without limitFocalDistance a step past the
        /// nearest distance pushes the focal point on ahead; with it the camera stops there.
        /// </summary>
        public void ApplyDelta(float delta, IMtCamera camera, bool limitFocalDistance, bool usePinchScaleSpeed)
        {
            var focalPoint = camera.Position + camera.ForwardDirection * camera.FocusDistance;
            var distance = camera.FocusDistance - GetStep(delta, camera.FocusDistance, usePinchScaleSpeed);

            if (distance < _settings.MinZoomDistance)
            {
                if (!limitFocalDistance)
                {
                    focalPoint += camera.ForwardDirection * (_settings.MinZoomDistance - distance);
                }
                distance = _settings.MinZoomDistance;
            }

            camera.FocusDistance = distance;
            camera.Position = focalPoint - camera.ForwardDirection * distance;
        }

        /// <summary>
        /// Moves the camera between the pivot and the focal point in front of it, never past the
        /// nearest distance to the focal point nor back behind the pivot.
        /// </summary>
        public void ApplyDelta(float delta, IMtCamera camera, Vector3 focalPoint, Vector3 pivot, bool usePinchScaleSpeed)
        {
            var toFocal = focalPoint - camera.Position;
            var step = GetStep(delta, toFocal.magnitude, usePinchScaleSpeed);
            var span = (focalPoint - pivot).magnitude;
            var travelled = Mathf.Clamp((camera.Position - pivot).magnitude * Mathf.Sign(Vector3.Dot(camera.Position - pivot, focalPoint - pivot)) + step,
                0f, Mathf.Max(0f, span - _settings.MinZoomDistance));

            camera.Position = pivot + (focalPoint - pivot).normalized * travelled;
        }
    }
}
