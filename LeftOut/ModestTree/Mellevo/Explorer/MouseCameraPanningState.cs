/*
 * Pans the camera across its own up and right plane by the mouse delta. The step grows with the
 * camera's focus distance, so distant views move faster. Enter and exit keep no state.
 */
using System;
using ModestTree.Util;
using UnityEngine;

namespace ModestTree.Mellevo.Explorer
{
    // Pan the camera based on mouse movements
    public class MouseCameraPanningState : State
    {
        [Serializable]
        public class Settings
        {
            public float MinPanSpeed = 0.0005f;
            public float MaxPanSpeed = 0.1f;

            public float MinPanSpeedAndroid = 0.0001f;
            public float MaxPanSpeedAndroid = 1f;

            public float MinZoomDistance = 0.05f;
            public float MaxZoomDistancePercent = 100f;
        }

        private readonly IMouseDeltaProvider _mouseInputProvider;
        private readonly SceneManager _sceneManager;
        private readonly Settings _settings;

        private CameraObject _cameraObject;

        private float _speedModifier = 1.0f;

        public MouseCameraPanningState(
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
        }

        public override void OnExit()
        {
        }

        public override void Update()
        {
            var panSpeed = GetPanSpeed();
            var delta = _mouseInputProvider.GetMouseDelta();

            // Move the camera on it's XY plane
            var translation =
                _cameraObject.UpDirection * panSpeed * delta.y +
                _cameraObject.RightDirection * panSpeed * delta.x;

            // Subtracted, so a positive delta moves the camera down and to the left.
            _cameraObject.Position -= translation;
        }

        private float GetPanSpeed()
        {
            // Example with default settings and FocusDistance 10: percent is (10 - 0.05) / 99.95 ≈
            // 0.0996, so speed ≈ 0.0005 + 0.0996 × 0.0995 ≈ 0.0104 per unit of delta, times Speed.
            return (_settings.MinPanSpeed + GetDistancePercent()
                    * (_settings.MaxPanSpeed - _settings.MinPanSpeed))
                   * _speedModifier;
        }

        private float GetDistancePercent()
        {
            var percent =
                (_cameraObject.FocusDistance - _settings.MinZoomDistance) /
                (_settings.MaxZoomDistancePercent - _settings.MinZoomDistance);

            // A focus closer than MinZoomDistance gives 0; there is no cap at 1, so a focus beyond
            // MaxZoomDistancePercent pans faster than MaxPanSpeed.
            return Mathf.Max(0, percent);
        }
    }
}
