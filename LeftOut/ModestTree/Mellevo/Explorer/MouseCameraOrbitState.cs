/*
 * Orbits the camera around a point in front of it using mouse deltas. OnEnter fixes the focal
 * point at FocusDistance along the forward direction and copies the current Euler angles. Each
 * Update adds the scaled mouse delta to yaw and pitch, limits pitch unless upside-down is allowed,
 * then places the camera back at FocusDistance from the focal point, facing it.
 */
using System;
using ModestTree.Util;
using UnityEngine;

namespace ModestTree.Mellevo.Explorer
{
    // Orbit Camera
    // Modified version of: http://wiki.unity3d.com/index.php?title=MouseOrbitImproved
    public class MouseCameraOrbitState : State
    {
        [Serializable]
        public class Settings
        {
            public bool AllowUpsideDown;

            public Vector2 RotateSpeed = new Vector2(0.2f, 0.2f);

            public float YMinLimit = -85f;
            public float YMaxLimit =  85f;
        }

        private readonly IMouseDeltaProvider _mouseInputProvider;
        private readonly SceneManager _sceneManager;
        private readonly Settings _settings;

        private CameraObject _cameraObject;

        private bool _negateY;
        private bool _negateX;
        private Vector3 _eulerAngles;
        private Vector3 _focalPoint;
        /// <summary>
        /// Multiplies Settings.RotateSpeed; set through Speed.
        /// </summary>
        private float _speedModifier = 1.0f;

        public MouseCameraOrbitState(
            IMouseDeltaProvider mouseInputProvider,
            SceneManager sceneManager,
            Settings settings)
        {
            _mouseInputProvider = mouseInputProvider;
            _sceneManager = sceneManager;
            _settings = settings;
            _cameraObject = _sceneManager.CameraObject;
        }

        public float Speed
        {
            set { _speedModifier = value; }
        }

        public override void OnEnter()
        {
            // Calculate the focal point
            _focalPoint = _cameraObject.Position + _cameraObject.ForwardDirection * _cameraObject.FocusDistance;

            _eulerAngles = _cameraObject.Rotation.eulerAngles;

            // Always true, so yaw always grows with positive mouse x.
            _negateX = true;

            // An Euler z within 0.1 of 180 means the angles describe the camera as rolled over;
            // pitch then follows mouse y directly instead of inverted.
            _negateY =
                MathUtil.Approximately(
                    Mathf.Abs(_eulerAngles.z), 180, 0.1f);

            if (!_settings.AllowUpsideDown)
            {
                // Euler angles come back in the 0 to 360 range, so a pitch of 350 is rewritten as
                // -10, which lets the YMinLimit to YMaxLimit range (-85 to 85 by default) apply
                // around zero.
                if (_eulerAngles.x > 180)
                {
                    _eulerAngles.x -= 360;
                }
            }
        }

        public override void Update()
        {
            RotateByMouseDrag();

            UpdateTransform();
        }

        private void UpdateTransform()
        {
            // Offset the eulers so we are rotating around the focal point
            var rotation = Quaternion.Euler(_eulerAngles);
            // Unit forward vector of the new rotation; subtracting it scaled by FocusDistance
            // keeps the camera on a sphere around the focal point while looking at it.
            var negDistance = rotation * new Vector3(0.0f, 0.0f, 1.0f);
            _cameraObject.Position = _focalPoint - negDistance * _cameraObject.FocusDistance;
            _cameraObject.Rotation = rotation;
        }

        private Vector2 GetRotateSpeed()
        {
            return _settings.RotateSpeed * _speedModifier;
        }

        private Vector2 GetMoveDelta()
        {
            Vector2 speed = GetRotateSpeed();
            Vector2 delta = _mouseInputProvider.GetMouseDelta();

            return new Vector2(delta.x * speed.x, delta.y * speed.y);
        }

        private void RotateByMouseDrag()
        {
            var mouseDelta = GetMoveDelta();
            _eulerAngles.y += (_negateX ? 1 : -1) * mouseDelta.x;
            _eulerAngles.x += (_negateY ? 1 : -1) * mouseDelta.y;

            if (!_settings.AllowUpsideDown)
            {
                _eulerAngles.x = MathHelper.ClampAngle(
                    _eulerAngles.x, _settings.YMinLimit, _settings.YMaxLimit);
            }
        }
    }
}
