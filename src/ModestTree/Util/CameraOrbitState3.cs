/*
 * Orbits the camera around a point fixed on entry. Mouse movement adds yaw and pitch offsets each
 * frame, and the camera is placed at the focus distance behind that point along the new rotation.
 */
using System;
using UnityEngine;
using Zenject;

namespace ModestTree.Util
{
    public class CameraOrbitState3 : State
    {
        readonly IMtCamera _camera;
        readonly Settings _settings;
        readonly IMouseDeltaProvider _inputProvider;

        Quaternion _startRotation;
        Vector3 _eulerAngles;
        Vector3 _focalPoint;

        [Inject]
        public CameraOrbitState3(Settings settings, IMouseDeltaProvider inputProvider, IMtCamera camera)
        {
            _camera = camera;
            _inputProvider = inputProvider;
            _settings = settings;
        }

        public override void OnEnter()
        {
            // The pivot is the point FocusDistance ahead of the camera when the state starts. It
            // stays fixed for the whole orbit.
            _focalPoint = _camera.Position + _camera.ForwardDirection * _camera.FocusDistance;

            _startRotation = _camera.Rotation;
            // Angles accumulate relative to the entry rotation, so the first frame with no mouse
            // movement leaves the camera where it was.
            _eulerAngles = Vector3.zero;
        }

        public override void Update()
        {
            RotateByMouseDrag();

            UpdateTransform();
        }

        void UpdateTransform()
        {
            var newRotation = _startRotation * Quaternion.Euler(_eulerAngles);
            // This is the rotated +Z axis, so subtracting it from the pivot keeps the camera
            // facing the pivot at FocusDistance.
            var backVector = newRotation * new Vector3(0, 0, 1);
            _camera.Position = _focalPoint - backVector * _camera.FocusDistance;
            _camera.Rotation = newRotation;
        }

        Vector2 GetRotateSpeed()
        {
            return _settings.RotateSpeed;
        }

        Vector2 GetMoveDelta()
        {
            var rotateSpeedSetting = GetRotateSpeed();
            var mouseMoveDelta = _inputProvider.GetMouseDelta();

            // Scaling by Time.deltaTime makes the turn rate per second. For example, a delta x of
            // 2 with speed 300 at 0.01 s adds 6 degrees of yaw.
            return new Vector2(
                mouseMoveDelta.x * rotateSpeedSetting.x * Time.deltaTime,
                mouseMoveDelta.y * rotateSpeedSetting.y * Time.deltaTime);
        }

        void RotateByMouseDrag()
        {
            var rotateDelta = GetMoveDelta();

            _eulerAngles.y += rotateDelta.x;
            // Horizontal mouse movement yaws the camera. Upward mouse movement lowers the x angle,
            // which tilts the view up.
            _eulerAngles.x -= rotateDelta.y;
        }

        [Serializable]
        public class Settings
        {
            public Vector2 RotateSpeed = new Vector2(300, 300);
            public Vector2 RotateSpeedAndroid = new Vector2(25, 25);
            public float YMinLimit = -85f;
            public float YMaxLimit = 85f;
        }
    }
}
