/*
 * Mouse- or touch-driven free look for a camera that does not move, run through state enter,
 * update and exit hooks. OnEnter derives pitch and yaw accumulators from the camera's current
 * rotation. Update latches one input method on the first right-mouse press or single touch, then
 * feeds that method's deltas into the accumulators, limits pitch and rebuilds the camera rotation.
 * OnExit writes back the rotation the camera had when looking began, so the look does not persist
 * past the state.
 */
using System;
using ModestTree.Dalrelor.Input;
using ModestTree.Util;
using UnityEngine;
using Zenject;

namespace ModestTree.Mellevo.Explorer
{
    // While in this state you look around but do not move
    public class FixedCameraState : State
    {
        [Serializable]
        public class Settings
        {
            /// <summary>
            /// Degrees per unit of mouse delta, multiplied further by the value set through
            /// Sensitivity.
            /// </summary>
            public float SensitivityX = 0.25f;
            public float SensitivityY = 0.25f;

            public float TouchSensitivityX = 0.1f;
            public float TouchSensitivityY = 0.1f;

            /// <summary>
            /// Pitch limits in degrees, applied to _rotationY, where positive means looking up.
            /// </summary>
            public float MinimumY = -85f;
            public float MaximumY = 85f;

            public float MoveSpeed = 10f;
            public float ShiftMultiplier = 3f;
            public float AltMultiplier = 0.25f;
        }

        private enum InputMethod
        {
            None,
            Mouse,
            Touch
        }

        private readonly IKeyInputProvider _inputProvider;
        private readonly SceneManager _sceneManager;
        private readonly Settings _settings;

        private CameraObject _cameraObject;

        // Private look states
        private float _rotationY;
        /// <summary>
        /// _rotationY holds pitch with up positive (the camera's Euler x negated) and _rotationX
        /// holds yaw; yaw accumulates without wrapping.
        /// </summary>
        private float _rotationX;

        private bool _rotationEnabled = true;

        private Vector2 _sensitivityModifier = Vector2.one;
        private Vector2 _touchSensitivityModifier = Vector2.one;

        /// <summary>
        /// Guards SetIsRotating so the start rotation is captured once per look and restored once.
        /// </summary>
        private bool _isRotating;
        private Quaternion _cameraRotationWhenStarted;
        /// <summary>
        /// Stays None until a press or touch starts a look, then stays fixed until OnExit, so touch
        /// cannot take over from the mouse or the reverse.
        /// </summary>
        private InputMethod _inputMethod;

        [Inject]
        public FixedCameraState(
            IKeyInputProvider inputProvider,
            SceneManager sceneManager,
            Settings settings)
        {
            _inputProvider = inputProvider;
            _sceneManager = sceneManager;
            _settings = settings;
            _cameraObject = _sceneManager.CameraObject;
        }

        public Vector2 Sensitivity
        {
            set { _sensitivityModifier = value; }
        }

        public Vector3 TouchSensitivity
        {
            set { _touchSensitivityModifier = value; }
        }

        public bool RotationEnabled
        {
            get { return _rotationEnabled; }
            set { _rotationEnabled = value; }
        }

        public override void OnEnter()
        {
            // Example: a camera pitched 30 degrees up has Euler x 330, giving -330 here; its
            // forward has positive y, so adding 360 below makes it 30. Pitched 30 down gives Euler
            // x 30, so -30 with no adjustment.
            _rotationY = -_cameraObject.Rotation.eulerAngles.x;
            _rotationX = _cameraObject.Rotation.eulerAngles.y;

            if (_cameraObject.ForwardDirection.y > 0)
            {
                _rotationY += 360;
            }
        }

        public override void Update()
        {
            if (!_rotationEnabled)
            {
                return;
            }

            if (_inputMethod == InputMethod.None)
            {
                // Touch is considered only when the right mouse is not down, on touch-capable
                // platforms other than WebGL, and with exactly one finger.
                if (_inputProvider.RightMouseDown)
                {
                    SetIsRotating(true);
                    _inputMethod = InputMethod.Mouse;
                }
                else if (UnityPlatformHelper.IsTouchSupported && !UnityPlatformHelper.IsWebGL &&
                         MtInput.TouchCount == 1)
                {
                    SetIsRotating(true);
                    _inputMethod = InputMethod.Touch;
                }
            }

            switch (_inputMethod)
            {
                case InputMethod.Mouse:
                {
                    HandleMouseLook();
                    break;
                }
                case InputMethod.Touch:
                {
                    HandleTouchLook();
                    break;
                }
            }
        }

        public override void OnExit()
        {
            SetIsRotating(false);
            _inputMethod = InputMethod.None;
        }

        private void HandleMouseLook()
        {
            var mouseDelta = _inputProvider.GetMouseDelta();

            // Optimization to reduce Quaternion operations
            if (mouseDelta != Vector2.zero)
            {
                _rotationX += mouseDelta.x * _settings.SensitivityX * _sensitivityModifier.x;
                _rotationY += mouseDelta.y * _settings.SensitivityY * _sensitivityModifier.y;

                _rotationY = MathHelper.ClampAngle(
                    _rotationY, _settings.MinimumY, _settings.MaximumY);

                _cameraObject.Rotation = Quaternion.Euler(
                    new Vector3(-_rotationY, _rotationX, 0));
            }
        }

        private void HandleTouchLook()
        {
            // A second finger or no finger pauses rotation without changing the latched method.
            if (MtInput.TouchCount != 1)
            {
                return;
            }

            var touch = MtInput.Touches[0];

            // Only a moved touch contributes; any other phase leaves the angles unchanged.
            if (touch.phase != MtTouchPhase.Moved)
            {
                return;
            }

            var touchDelta = touch.deltaPosition;

            _rotationX += touchDelta.x * _settings.TouchSensitivityX
                * _touchSensitivityModifier.x; 
            _rotationY += touchDelta.y * _settings.TouchSensitivityY
                * _touchSensitivityModifier.y;

            _rotationY = MathHelper.ClampAngle(
                _rotationY, _settings.MinimumY, _settings.MaximumY);

            _cameraObject.Rotation = Quaternion.Euler(
                new Vector3(-_rotationY, _rotationX, 0));
        }

        /// <summary>
        /// Captures the camera rotation on the false-to-true edge and writes it back on the
        /// true-to-false edge; repeated calls with the same value do nothing.
        /// </summary>
        private void SetIsRotating(bool newValue)
        {
            if (newValue && !_isRotating)
            {
                _isRotating = true;
                _cameraRotationWhenStarted = _cameraObject.Rotation;
                return;
            }

            if (!newValue && _isRotating)
            {
                _cameraObject.Rotation = _cameraRotationWhenStarted;
                _isRotating = false;
            }
        }
    }
}
