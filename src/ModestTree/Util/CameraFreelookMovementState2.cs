/*
 * Flies a camera from mouse and key input as a state: OnEnter seeds accumulated yaw and pitch
 * angles from the camera's current rotation, and each Update turns the camera from the mouse
 * delta, then moves it along its forward and right directions. The rotation is rebuilt from those
 * two angles every frame, so roll stays zero. Input arrives through the nested provider interface,
 * and Settings and the write-only modifiers scale it.
 */
using System;
using UnityEngine;
using Zenject;

namespace ModestTree.Util
{
    public class CameraFreelookMovementState2 : State
    {
        private readonly IMtCamera _camera;
        private readonly Settings _settings;
        private readonly IInputProvider _inputProvider;

        /// <summary>
        /// Per-axis multipliers set from outside: z scales forward motion and x scales sideways
        /// motion.
        /// </summary>
        private Vector3 _speedModifier = Vector3.one;
        private Vector2 _sensitivityModifier = Vector2.one;
        /// <summary>
        /// Pitch in degrees, positive when looking up; it is negated when turned back into an Euler
        /// x angle.
        /// </summary>
        private float _rotationY = 0f;
        private float _rotationX = 0f;

        [Inject]
        public CameraFreelookMovementState2(
            Settings settings,
            IInputProvider inputProvider,
            IMtCamera camera)
        {
            _camera = camera;
            _settings = settings;
            _inputProvider = inputProvider;
        }

        public Vector3 Speed
        {
            set => _speedModifier = value;
        }

        public Vector2 Sensitivity
        {
            set => _sensitivityModifier = value;
        }

        public override void OnEnter()
        {
            // Unity reports eulerAngles.x in the range 0 to 360, with positive values meaning the
            // camera looks down, so negating it gives upward pitch: looking 30 degrees down yields
            // -30.
            _rotationY = -_camera.Rotation.eulerAngles.x;
            _rotationX = _camera.Rotation.eulerAngles.y;

            // This is necessary to make sure the cameras rotation doesn't jump when the limits are exceeded
            if (_camera.ForwardDirection.y > 0.0f)
            {
                // Looking 30 degrees up reads as 330, which gives -330, and adding 360 brings it
                // to 30.
                _rotationY += 360f;
            }
        }

        public override void Update()
        {
            HandleMouseLook();
            // Turning before moving means movement reads the camera's directions after this
            // frame's rotation has been written.
            HandleKeyMovement();
        }

        private void HandleMouseLook()
        {
            var mouseDelta = _inputProvider.GetMouseDelta();

            // The raw mouse delta is applied per frame without Time.deltaTime: with sensitivity 5
            // and modifier 1, a delta of 0.2 turns 1 degree.
            _rotationX += mouseDelta.x * _settings.SensitivityX * _sensitivityModifier.x;
            _rotationY += mouseDelta.y * _settings.SensitivityY * _sensitivityModifier.y;

            _camera.Rotation =
                Quaternion.Euler(
                    new Vector3(
                        -_rotationY,
                        _rotationX,
                        0.0f));
        }

        private void HandleKeyMovement()
        {
            // Displacement scales with Time.deltaTime, so with a provider speed of 10, W held and
            // a 0.02 s frame, the camera moves 0.2 units forward.
            _camera.Position +=
                _camera.ForwardDirection * _inputProvider.ForwardBackSpeed * Time.deltaTime * _speedModifier.z +
                _camera.RightDirection * _inputProvider.RightLeftSpeed * Time.deltaTime * _speedModifier.x;
        }

        public interface IInputProvider
        {
            float ForwardBackSpeed { get; }
            float RightLeftSpeed { get; }
            Vector2 GetMouseDelta();
        }

        public class InputProviderUnity : IInputProvider
        {
            private readonly float _speed;

            public InputProviderUnity(float speed)
            {
                _speed = speed;
            }

            public float ForwardBackSpeed
            {
                get
                {
                    // Forward keys are checked first, so holding W and S together moves forward.
                    if (Input.GetKey(KeyCode.W) || Input.GetKey(KeyCode.UpArrow))
                    {
                        return _speed;
                    }

                    if (Input.GetKey(KeyCode.S) || Input.GetKey(KeyCode.DownArrow))
                    {
                        return -_speed;
                    }

                    return 0;
                }
            }

            public float RightLeftSpeed
            {
                get
                {
                    // Left keys are checked first, so holding A and D together moves left.
                    if (Input.GetKey(KeyCode.A) || Input.GetKey(KeyCode.LeftArrow))
                    {
                        return -_speed;
                    }

                    if (Input.GetKey(KeyCode.D) || Input.GetKey(KeyCode.RightArrow))
                    {
                        return _speed;
                    }

                    return 0;
                }
            }

            public Vector2 GetMouseDelta()
            {
                return new Vector2(
                    Input.GetAxis("Mouse X"),
                    Input.GetAxis("Mouse Y"));
            }
        }

        [Serializable]
        public class Settings
        {
            public float SensitivityX = 5;
            public float SensitivityY = 5;
        }
    }
}
