using System;
using UnityEngine;

namespace ModestTree.Util
{
    /// <summary>
    /// Moves the camera on its own right/up plane while the mouse drags; a step grows with the
    /// distance to the focal point so the scene follows the pointer at any zoom.
    /// </summary>
    public class CameraPanningState : State
    {
        readonly IMouseDeltaProvider _inputProvider;
        readonly IMtCamera _camera;
        readonly Settings _settings;

        public CameraPanningState(IMtCamera camera, IMouseDeltaProvider inputProvider, Settings settings)
        {
            _camera = camera;
            _inputProvider = inputProvider;
            _settings = settings;
        }

        public float Speed { get; set; } = 1f;

        public override void Update()
        {
            var delta = _inputProvider.GetMouseDelta();
            var panSpeed = Mathf.Clamp(_camera.FocusDistance * _settings.PanSpeedPerDistance, _settings.MinPanSpeed, _settings.MaxPanSpeed) * Speed;

            _camera.Position -= (_camera.RightDirection * delta.x + _camera.UpDirection * delta.y) * panSpeed;
        }

        [Serializable]
        public class Settings
        {
            public float MinPanSpeed = 0.0005f;
            public float MaxPanSpeed = 0.1f;
            public float PanSpeedPerDistance = 0.002f;
        }
    }
}
