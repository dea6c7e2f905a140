using UnityEngine;

namespace ModestTree.Util
{
    /// <summary>
    /// Turns a fixed camera's view while the drag lasts, from where it stands, and snaps the view
    /// back to where it looked when the drag ends.
    /// </summary>
    public class CameraFreelookSnapBackState : State
    {
        readonly IMouseDeltaProvider _inputProvider;
        readonly IMtCamera _camera;

        Quaternion _startRotation;
        float _yaw;
        float _pitch;

        public CameraFreelookSnapBackState(IMtCamera camera, IMouseDeltaProvider inputProvider)
        {
            _camera = camera;
            _inputProvider = inputProvider;
        }

        /// <summary>
        /// Per axis: x scales the mouse's horizontal delta (yaw), y its vertical (pitch).
        /// </summary>
        public Vector2 Sensitivity { get; set; } = Vector2.one;

        public Vector2 TouchSensitivity { get; set; } = Vector2.one;

        public override void OnEnter()
        {
            _startRotation = _camera.Rotation;
            var euler = _startRotation.eulerAngles;
            _pitch = euler.x > 180 ? euler.x - 360 : euler.x;
            _yaw = euler.y;
        }

        public override void Update()
        {
            var delta = Vector2.Scale(_inputProvider.GetMouseDelta(), Input.touchCount > 0 ? TouchSensitivity : Sensitivity);
            _yaw += delta.x;
            _pitch = Mathf.Clamp(_pitch - delta.y, -85f, 85f);
            _camera.Rotation = Quaternion.Euler(_pitch, _yaw, 0);
        }

        public override void OnExit()
        {
            _camera.Rotation = _startRotation;
        }
    }
}
