/*
 * Zooms a camera toward or away from its focal point by a step that grows with the current focus
 * distance. When a step would take the camera past the minimum distance, the focal point itself is
 * pushed forward so the camera keeps advancing.
 */
using UnityEngine;
using Zenject;

namespace ModestTree.Util
{
    public class CameraMouseWheelZoomUtil
    {
        private readonly CameraMouseWheelZoomState.Settings _settings;

        public float Speed
        {
            get => _speedModifier;
            set => _speedModifier = value;
        }

        private float _speedModifier = 1f;

        [Inject]
        public CameraMouseWheelZoomUtil(
            CameraMouseWheelZoomState.Settings settings)
        {
            _settings = settings;
        }

        float GetDistancePercent(float focusDistance)
        {
            // Maps focus distance to a fraction that is floored at 0 here; Mathf.Lerp then clamps
            // it to at most 1.
            var percent = (focusDistance - _settings.MinZoomDistance) / (_settings.MaxZoomDistancePercent - _settings.MinZoomDistance);
            return Mathf.Max(0.0f, percent);
        }

        float GetJumpDelta(float focusDistance)
        {
            return -1f * Mathf.Lerp(
                _settings.MinZoomJump, _settings.MaxZoomJump, GetDistancePercent(focusDistance));
        }

        public void ApplyDelta(float delta, IMtCamera camera)
        {
            var focalPoint = camera.Position + camera.ForwardDirection * camera.FocusDistance;
            var newFocalPoint = focalPoint;
            var curFocusDistance = camera.FocusDistance;
            var newZoom = delta * _speedModifier * GetJumpDelta(camera.FocusDistance);

            if (curFocusDistance + newZoom < _settings.MinZoomDistance)
            {
                // Example: with focus 3, minimum 2 and a step of -1.5 the distance would become
                // 1.5, so the focal point moves 0.5 along the look direction and the distance
                // stays at 2.
                var overflow = _settings.MinZoomDistance - (curFocusDistance + newZoom);
                newFocalPoint = focalPoint + camera.LookDirection * overflow;
                curFocusDistance = _settings.MinZoomDistance;
            }
            else
            {
                curFocusDistance += newZoom;
            }

            camera.FocusDistance = curFocusDistance;
            // Keeps the camera on the look ray behind the focal point, at the new distance.
            camera.Position = newFocalPoint - camera.LookDirection * camera.FocusDistance;
        }
    }
}
