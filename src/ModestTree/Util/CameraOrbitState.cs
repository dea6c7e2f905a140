/*
 * Runs as a State. OnEnter fixes the focal point FocusDistance ahead of the camera. Each Update
 * turns the camera by the scaled mouse delta, then places it FocusDistance behind that point along
 * its forward direction, so the point stays centred.
 */
using System;
using UnityEngine;

namespace ModestTree.Util
{
    /// <summary>
    /// Orbits the camera around the focal point in front of it while the mouse drags; Speed scales
    /// the rotation of one drag step.
    /// </summary>
    public class CameraOrbitState : State
    {
        readonly IMouseDeltaProvider _inputProvider;
        readonly IMtCamera _camera;
        readonly Settings _settings;

        Vector3 _focalPoint;

        public CameraOrbitState(IMtCamera camera, IMouseDeltaProvider inputProvider, Settings settings)
        {
            _camera = camera;
            _inputProvider = inputProvider;
            _settings = settings;
        }

        public float Speed { get; set; } = 1f;

        public override void OnEnter()
        {
            _focalPoint = _camera.Position + _camera.ForwardDirection * _camera.FocusDistance;
        }

        public override void Update()
        {
            var delta = _inputProvider.GetMouseDelta() * Speed;
            var euler = _camera.Rotation.eulerAngles;
            // Euler angles come back in 0..360; mapping values above 180 to negative ones lets the
            // clamp work on -180..180, so 350 becomes -10.
            var pitch = euler.x > 180 ? euler.x - 360 : euler.x;
            // A positive mouse y lowers the pitch. The clamp keeps it within YMinLimit..YMaxLimit
            // (±85 by default), short of looking straight up or down. Roll is always reset to 0.
            pitch = Mathf.Clamp(pitch - delta.y * _settings.RotateSpeed.y, _settings.YMinLimit, _settings.YMaxLimit);
            var yaw = euler.y + delta.x * _settings.RotateSpeed.x;

            _camera.Rotation = Quaternion.Euler(pitch, yaw, 0);
            _camera.Position = _focalPoint - _camera.ForwardDirection * _camera.FocusDistance;
        }

        [Serializable]
        public class Settings
        {
            public Vector2 RotateSpeed = new Vector2(0.2f, 0.2f);

            public float YMinLimit = -85f;
            public float YMaxLimit = 85f;
        }
    }
}
