/*
 * Orbits a camera around a fixed focal point from mouse input as a state. OnEnter caches the point
 * at the focus distance ahead of the camera, along with the look direction. Each Update turns that
 * direction by the mouse delta, then places the camera at the focus distance behind the point,
 * facing along it.
 */
using System;
using UnityEngine;
using Zenject;

namespace ModestTree.Util
{
    public class CameraOrbitState2 : State
    {
        readonly IMouseDeltaProvider _inputProvider;
        readonly IMtCamera _camera;
        readonly Settings _settings;

        Vector3 _focalPoint;
        Vector3 _lookDir;

        [Inject]
        public CameraOrbitState2(
            [Inject(Optional = true)] Settings settings,
            IMtCamera camera,
            IMouseDeltaProvider inputProvider)
        {
            _inputProvider = inputProvider;
            _camera = camera;

            // Settings is an optional injection, so without a binding the defaults below are used.
            _settings = settings ?? new Settings();
        }

        public override void OnEnter()
        {
            _focalPoint = _camera.Position + _camera.ForwardDirection * _camera.FocusDistance;
            _lookDir = _camera.LookDirection;
        }

        public override void Update()
        {
            RotateByMouseDrag();
            UpdateTransform();
        }

        void UpdateTransform()
        {
            _camera.Position = _focalPoint - _lookDir * _camera.FocusDistance;
            _camera.Rotation = Quaternion.LookRotation(_lookDir, _camera.UpDirection);
        }

        void RotateByMouseDrag()
        {
            var rotateDelta = GetMoveDelta();

            var xRot = Quaternion.AngleAxis(rotateDelta.x, _camera.UpDirection);
            // Yaw turns about the camera's up axis and pitch about its right axis, with mouse y
            // negated; AngleAxis takes degrees.
            var yRot = Quaternion.AngleAxis(-rotateDelta.y, _camera.RightDirection);

            var newRot = xRot * yRot;

            _lookDir = newRot * _lookDir;
        }

        Vector2 GetRotateSpeed()
        {
            return _settings.RotateSpeed;
        }

        Vector2 GetMoveDelta()
        {
            var rotateSpeed = GetRotateSpeed();
            var mouseDelta = _inputProvider.GetMouseDelta();
            return new Vector2(
                mouseDelta.x * rotateSpeed.x * Time.deltaTime,
                mouseDelta.y * rotateSpeed.y * Time.deltaTime);
        }

        [Serializable]
        public class Settings
        {
            public Vector2 RotateSpeed = new Vector2(450, 450);
            public Vector2 RotateSpeedAndroid = new Vector2(25, 25);

            public float YMinLimit = -85f;
            public float YMaxLimit = 85f;
        }
    }
}
