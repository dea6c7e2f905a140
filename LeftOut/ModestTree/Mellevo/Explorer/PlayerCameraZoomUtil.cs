/*
 * Zooms the camera by moving it along its look direction, with a step that grows with the current
 * distance. One ApplyDelta overload changes the focus distance around the focus point and pushes
 * the focus point forward once the minimum distance is reached. The other slides the camera
 * between two given positions. Speed or PinchSpeed scales the step, chosen by the
 * usePinchScaleSpeed flag.
 */
using System;
using UnityEngine;

namespace ModestTree.Mellevo.Explorer
{
    public class PlayerCameraZoomUtil
    {
        [Serializable]
        public class Settings
        {
            public float MinZoomDistance = 0.05f;
            public float MaxZoomDistancePercent = 100;

            public float MinZoomJump = 0.01f;
            public float MaxZoomJump = 15;

            public float ZoomInterpolationFactor = 0.4f;
        }

        private readonly SceneManager _sceneManager;
        private readonly Settings _settings;

        private CameraObject _cameraObject;

        private float _speedModifier = 1.0f;
        private float _pinchSpeed = 1.0f;

        public PlayerCameraZoomUtil(
            SceneManager sceneManager,
            Settings settings)
        {
            _sceneManager = sceneManager;
            _settings = settings;
            _cameraObject = _sceneManager.CameraObject;
        }

        public float Speed
        {
            get
            {
                return _speedModifier;
            }

            set
            {
                _speedModifier = value;
            }
        }

        public float PinchSpeed
        {
            get
            {
                return _pinchSpeed;
            }

            set
            {
                _pinchSpeed = value;
            }
        }

        private float GetDistancePercent(float focusDistance)
        {
            var percent =
                (focusDistance - _settings.MinZoomDistance) /
                (_settings.MaxZoomDistancePercent - _settings.MinZoomDistance);

            return Mathf.Max(0, percent);
        }

        /// <summary>
        /// Mathf.Lerp clamps the percent to the 0 to 1 range, so the jump runs from MinZoomJump to
        /// MaxZoomJump, negated so a positive input delta shortens the distance. Example: distance
        /// 10 gives percent ≈ 0.0996 and a jump of about -1.50.
        /// </summary>
        private float GetJumpDelta(float focusDistance)
        {
            return -1 * Mathf.Lerp(
                _settings.MinZoomJump, _settings.MaxZoomJump, GetDistancePercent(focusDistance));
        }

        public void ApplyDelta(float delta, bool limitFocalDistance = false, bool usePinchScaleSpeed = false)
        {
            var lookAtPos = _cameraObject.FocusPoint;

            var newLookPos = lookAtPos;
            var focusDistance = _cameraObject.FocusDistance;
            var scaleSpeed = usePinchScaleSpeed ? _pinchSpeed : _speedModifier;

            var delta2 = delta * scaleSpeed * GetJumpDelta(_cameraObject.FocusDistance);
            // Example: focus 0.06, delta 10 and speed 1 give a jump of about -0.0115 and delta2 ≈
            // -0.115, so the new distance -0.055 is below 0.05. The 0.105 excess moves the focus
            // point forward and the distance stays at 0.05, so the camera keeps advancing.
            if (focusDistance + delta2 < _settings.MinZoomDistance)
            {
                var deltaExcess = _settings.MinZoomDistance - (focusDistance + delta2);
                newLookPos = lookAtPos + _cameraObject.LookDirection * deltaExcess;
                focusDistance = _settings.MinZoomDistance;
            }
            else
            {
                focusDistance += delta2;
            }

            if (limitFocalDistance)
            {
                // Caps zooming out at the camera's initial focus distance; zooming in is not
                // affected.
                focusDistance = Math.Min(focusDistance, _cameraObject.InitialFocusDistance);
            }

            _cameraObject.FocusDistance = focusDistance;
            // Places the camera FocusDistance behind the focus point, which may have just moved,
            // along the look direction.
            _cameraObject.Position = (newLookPos - _cameraObject.LookDirection * _cameraObject.FocusDistance);
        }

        public void ApplyDelta(float delta, Vector3 minPosition, Vector3 maxPosition, bool usePinchScaleSpeed = false)
        {
            // Equal endpoints snap the camera there and avoid dividing by a zero step size below.
            if (minPosition == maxPosition)
            {
                _cameraObject.Position = minPosition;
                return;
            }

            var scaleSpeed = usePinchScaleSpeed ? _pinchSpeed : _speedModifier;
            var absoluteStepSize = Vector3.Distance(minPosition, maxPosition);
            // Measured from minPosition, so a positive delta moves toward minPosition; the segment
            // length, not the focus distance, sizes the jump here.
            var currentPositionOffset = Vector3.Distance(minPosition, _cameraObject.Position) + delta * scaleSpeed 
                                        * GetJumpDelta(absoluteStepSize);
            // Clamped to the segment, then turned into a 0 to 1 fraction for Vector3.Lerp, so the
            // camera ends on the line between the two positions even if it started off it.
            currentPositionOffset = Mathf.Clamp(currentPositionOffset, 0f, absoluteStepSize);
            _cameraObject.Position = Vector3.Lerp(minPosition, maxPosition, currentPositionOffset 
                                                                            / absoluteStepSize);
        }
    }
}
