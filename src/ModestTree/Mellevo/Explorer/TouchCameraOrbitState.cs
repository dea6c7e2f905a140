/*
 * Orbits, pans and zooms a camera around a focus point from touch input while this state is
 * active. Each Update maps the touch count to a gesture: one finger rotates, two pinch-zoom and
 * three pan, and each gesture changes only the desired values. The current values then move part
 * way toward the desired ones and are written back to the camera. OnEnter reads the camera's pose
 * so both sets start equal and entering the state causes no jump.
 */
using ModestTree.Util;
using UnityEngine;
using System;
using Zenject;

namespace ModestTree.Mellevo.Explorer
{
    public class TouchCameraOrbitState : State
    {
        private readonly IMtCamera _camera;
        private readonly Settings _settings;

        /// <summary>
        /// Shared by all three gestures. A changed id at any tracked index makes the gesture only
        /// record the ids that frame, which skips a stale delta.
        /// </summary>
        private int _touchIdOne, _touchIdTwo, _touchIdThree;
        private Vector3 _currentPosition;
        private float
            _currentYaw,
            _currentPitch,
            _currentDistance;

        private Vector3 _desiredPosition;
        private float
            _desiredYaw,
            _desiredPitch,
            _desiredDistance;

        private float
            _pitchSpeed,
            _yawSpeed;

        /// <summary>
        /// Runtime multipliers set through the write-only speed properties; 1 leaves the settings
        /// unchanged.
        /// </summary>
        private float _panSpeedModifier = 1, _rotateSpeedModifier = 1, _zoomSpeedModifier = 1;

        public TouchCameraOrbitState(
            [InjectOptional] bool? allowUpsideDown,
            [InjectOptional] Settings settings,
            IMtCamera camera)
        {
            _camera = camera;
            // Missing settings fall back to the defaults below.
            _settings = settings ?? new Settings();

            // Rotation speed is scaled against a reference width, so a swipe across the same
            // fraction of the screen turns the same amount. With the 1920 default and speed 1, a
            // 960-pixel screen gives 2 degrees per pixel.
            _pitchSpeed = (float)_settings.ScreenWidthReferanceX / (float)Screen.width * _settings.PitchSpeed;
            _yawSpeed = (float)_settings.ScreenWidthReferanceX / (float)Screen.width * _settings.YawSpeed;
        }

        /// <summary>
        /// Converts pixel deltas to inches so pan and zoom feel the same across screen densities;
        /// Screen.dpi is zero on devices that do not report it, and 160 is taken for them.
        /// </summary>
        public float DeltaMultiply
        {
            get
            {
                return 1.0f / (Screen.dpi > 0 ? Screen.dpi : 160.0f);
            }
        }

        public float PanSpeed { set { _panSpeedModifier = value; } }
        public float RotateSpeed { set { _rotateSpeedModifier = value; } }
        public float ZoomSpeed { set { _zoomSpeedModifier = value; } }

        public override void OnEnter()
        {
            RefreshCurrentValues();
            _desiredPosition = _currentPosition;
            _desiredYaw = _currentYaw;
            _desiredPitch = _currentPitch;
            _desiredDistance = _currentDistance;
        }

        private void RefreshCurrentValues()
        {
            _currentPosition = _camera.FocusPoint;
            _currentDistance = _camera.FocusDistance;
            var euler = _camera.Rotation.eulerAngles;
            _currentYaw = euler.y;
            _currentPitch = euler.x;
        }

        private void ApplyCurrentValues()
        {
            _camera.Rotation = Quaternion.Euler(_currentPitch, _currentYaw, 0);
            // The camera sits _currentDistance behind the focus point along its own forward axis.
            _camera.Position = _currentPosition + _camera.Rotation * new Vector3(0, 0, -_currentDistance);
            _camera.FocusDistance = _currentDistance;
        }

        private void Pan()
        {
            var touchOne = Input.touches[0];
            var touchTwo = Input.touches[1];
            var touchThree = Input.touches[2];
            
            // Mismatched ids mean the fingers changed, so the ids are recorded and no pan is
            // applied this frame.
            if (_touchIdOne != touchOne.fingerId ||
                _touchIdTwo != touchTwo.fingerId ||
                _touchIdThree != touchThree.fingerId)
            {
                _touchIdOne = touchOne.fingerId;
                _touchIdTwo = touchTwo.fingerId;
                _touchIdThree = touchThree.fingerId;
                return;
            }

            if (touchOne.phase != TouchPhase.Moved &&
                touchTwo.phase != TouchPhase.Moved &&
                touchThree.phase != TouchPhase.Moved)
            {
                return;
            }

            // Averaging the three deltas makes the pan follow the group's overall movement.
            var touchDeltaPosition = (touchOne.deltaPosition + touchTwo.deltaPosition + touchThree.deltaPosition) / 3.0f;

            // The distance is clamped to the pan range and normalized to 0..1. With the defaults,
            // a distance of 55 gives 0.5 and a pan speed of Lerp(1, 10, 0.5) = 5.5.
            var zoomValue = (Mathf.Clamp(_currentDistance, _settings.PanMinimumZoomValue, _settings.PanMaximumZoomValue) - _settings.PanMinimumZoomValue) / (_settings.PanMaximumZoomValue - _settings.PanMinimumZoomValue);

            // The average delta is turned into camera space and negated so the scene moves with
            // the fingers. It is then scaled by the speed, the modifier and inches per pixel.
            _desiredPosition += _camera.Rotation * -new Vector3(touchDeltaPosition.x, touchDeltaPosition.y) * Mathf.Lerp(_settings.PanMinimumSpeed, _settings.PanMaximumSpeed, zoomValue) * _panSpeedModifier * DeltaMultiply;
        }

        private void Rotate()
        {
            var touchOne = Input.touches[0];
            if (_touchIdOne != touchOne.fingerId)
            {
                _touchIdOne = touchOne.fingerId;
                return;
            }

            if (touchOne.phase != TouchPhase.Moved)
            {
                return;
            }

            var touchDeltaPosition = touchOne.deltaPosition;

            _desiredYaw += touchDeltaPosition.x * _yawSpeed * _rotateSpeedModifier;
            // Pitch is limited through ClampAngle to YMinLimit..YMaxLimit; yaw is left unbounded.
            _desiredPitch = ClampAngle(_desiredPitch - touchDeltaPosition.y  * (_pitchSpeed * _rotateSpeedModifier), _settings.YMinLimit, _settings.YMaxLimit);
        }

        private void Scale()
        {
            var touchOne = Input.touches[0];
            var touchTwo = Input.touches[1];
            
            if (_touchIdOne != touchOne.fingerId ||
                _touchIdTwo != touchTwo.fingerId)
            {
                _touchIdOne = touchOne.fingerId;
                _touchIdTwo = touchTwo.fingerId;
                return;
            }

            if (touchOne.phase != TouchPhase.Moved && 
                touchTwo.phase != TouchPhase.Moved)
            {
                return;
            }

            var touchZeroPrevPos = touchOne.position - touchOne.deltaPosition;
            var touchOnePrevPos = touchTwo.position - touchTwo.deltaPosition;

            // The first magnitude uses this frame's positions and the second uses last frame's.
            // Spreading the fingers therefore gives a negative delta and shortens the distance,
            // which zooms in.
            var prevDistance = (touchTwo.position - touchOne.position).magnitude;
            var currentDistance = (touchOnePrevPos - touchZeroPrevPos).magnitude;

            var precisionDelta = (currentDistance - prevDistance)  * _zoomSpeedModifier * DeltaMultiply;

            // Based on the camera's FocusDistance, which ApplyCurrentValues sets each frame to the
            // current distance rather than the desired one.
            var desiredDistance = _camera.FocusDistance + precisionDelta;

            if (desiredDistance < _settings.MinZoomDistance)
            {
                _desiredDistance = _settings.MinZoomDistance;
                // When the zoom would pass the minimum, the distance holds at the minimum and the
                // focus point itself moves forward by that amount along the view direction, so
                // continued pinching keeps moving ahead.
                _desiredPosition += _settings.MinZoomDistance * _camera.LookDirection;
                return;
            }

            _desiredDistance = desiredDistance;
        }

        private float ClampAngle(float angle, float min, float max)
        {
            // Euler pitch read from the camera lies in 0..360, so angles above 180 are shifted
            // negative before clamping. 350 becomes -10, stays within -85..85 and returns as 350;
            // 270 becomes -90, clamps to -85 and returns as 275.
            if (angle > 180)
            {
                angle -= 360;
                angle = Mathf.Clamp(angle, min, max);
                angle += 360;
            }
            else
            {
                angle = Mathf.Clamp(angle, min, max);
            }
            return angle;
        }

        public override void Update()
        {
            // The Y and H keys step the desired distance by one unit per press.
            if (Input.GetKeyDown(KeyCode.Y))
            {
                _desiredDistance += 1.0f;
            }

            if (Input.GetKeyDown(KeyCode.H))
            {
                _desiredDistance -= 1.0f;
            }

            // With zero touches, or four or more, no gesture applies, but the smoothing below
            // still runs.
            if (Input.touchCount == 1)
            {
                Rotate();
            }
            else if (Input.touchCount == 2)
            {
                Scale();
            }
            else if (Input.touchCount == 3)
            {
                Pan();
            }

            // With the default factors, each frame closes 40% of the remaining gap, so motion
            // eases out and depends on the frame rate; a 10-unit gap shrinks to 6, then 3.6.
            _currentPosition = Vector3.Lerp(_currentPosition, _desiredPosition, _settings.PositionInterpolationFactor);
            _currentDistance = Mathf.Lerp(_currentDistance, _desiredDistance, _settings.ZoomInterpolationFactor);
            _currentYaw = Mathf.Lerp(_currentYaw, _desiredYaw, _settings.YawInterpolationFactor);
            _currentPitch = Mathf.Lerp(_currentPitch, _desiredPitch, _settings.PitchInterpolationFactor);

            // Written every frame, even with no input, so other changes to the camera pose are
            // overwritten while this state runs.
            ApplyCurrentValues();
        }

        [Serializable]
        public class Settings
        {
            /// <summary>
            /// Pan speed ramps from PanMinimumSpeed at distance PanMinimumZoomValue up to
            /// PanMaximumSpeed at PanMaximumZoomValue.
            /// </summary>
            public float PanMinimumZoomValue = 10.0f;
            public float PanMaximumZoomValue = 100.0f;
            public float PanMinimumSpeed = 1.0f;
            public float PanMaximumSpeed = 10.0f;

            public float YawSpeed = 1.0f;
            public float PitchSpeed = 1.0f;

            public float MinZoomDistance = 0.05f;

            /// <summary>
            /// The fraction of the remaining gap closed per frame, in 0..1.
            /// </summary>
            public float PositionInterpolationFactor = 0.4f;
            public float YawInterpolationFactor = 0.4f;
            public float PitchInterpolationFactor = 0.4f;
            public float ZoomInterpolationFactor = 0.4f;

            /// <summary>
            /// Pitch limits in degrees, applied through ClampAngle.
            /// </summary>
            public float YMinLimit = -85.0f;
            public float YMaxLimit = 85.0f;

            public int ScreenWidthReferanceX = 1920;
        }
    }
}
