/*
 * Turns a two-finger pinch into changes of the model manager's Scale while the scene controller is
 * in Model mode. Each Tick picks the model manager's ScalarMode from the anchored flag, then
 * UpdateScale measures how far the two touches moved apart or together since the last frame. It
 * converts that from pixels to inches using the screen DPI, multiplies by Intensity, clamps the
 * magnitude and applies one of three scale formulas. Focal scaling raycasts from the viewport
 * centre of the camera delivered by the SceneCamera subscription made in Initialize. When that ray
 * misses, it keeps using the last hit for a grace period.
 */
using System;
using System.Linq;
using ModestTree.Common;
using ModestTree.Dalrelor.Input;
using ModestTree.Util;
using UniRx;
using UnityEngine;
using Zenject;

namespace ModestTree.Mellevo.Explorer
{
    public class ModelScalarHandler : DisposableCollectorBase, IInitializable, ITickable
    {
        /// <summary>
        /// Selects how the clamped pinch delta becomes a new Scale; see the switch in UpdateScale.
        /// </summary>
        public enum ScaleType
        {
            ScalarPercentile,
            ScalarPercentileRelative,
            FocalScaling
        }

        [Serializable]
        public class Settings
        {
            public ScaleType scaleType;
            /// <summary>
            /// Intensity multiplies the inch-based pinch delta, while MinScale and MaxScale bound
            /// that delta's magnitude per frame, not the resulting Scale.
            /// </summary>
            public float Instensity = 1f;
            public float MinScale = 0.01f;
            public float MaxScale = 10f;
            /// <summary>
            /// OutOfFocusDistance is in viewport units, where 0 to 1 spans the screen;
            /// OutOfFocusDuration is how many seconds a remembered hit survives while projected
            /// outside that radius.
            /// </summary>
            public float OutOfFocusDistance = 0.2f;
            public float OutOfFocusDuration = 0.5f;
        }

        private readonly ExplorerSceneController _sceneController;
        private readonly SceneManager _sceneManager;
        private readonly ModelManager _modelManager;
        private readonly Settings _settings;

        /// <summary>
        /// Touch ids of the pinch pair seen on the previous frame; a new pair is recorded and
        /// skipped for one frame so its first delta is never applied.
        /// </summary>
        int _touchIdOne;
        int _touchIdTwo;
        /// <summary>
        /// Countdown and remembered point used by LastFocalPoint when the centre ray stops hitting
        /// anything.
        /// </summary>
        float _timeTillRemoveLastHit;
        Vector3? lastHit;

        // Screen.dpi is zero on devices that do not report it; 160 is taken for them.
        public float DeltaMultiply => 1 / (Screen.dpi > 0 ? Screen.dpi : 160f);
        readonly Vector3 centerOfScreen = new Vector3(0.5f, 0.5f, 0f);
        /// <summary>
        /// The Vector2 widens to a Vector3 with z 0; the distance check in LastFocalPoint compares
        /// only x and y, because the z of a viewport point is depth.
        /// </summary>
        readonly Vector3 centerOfScreen2D = new Vector2(0.5f, 0.5f);

        IMtCamera _activeCamera;

        public ModelScalarHandler(
            ExplorerSceneController sceneController,
            SceneManager sceneManager,
            ModelManager modelManager,
            Settings settings)
        {
            _sceneController = sceneController;
            _sceneManager = sceneManager;
            _modelManager = modelManager;
            _settings = settings;
        }

        public void Initialize()
        {
            _sceneController.ActiveSceneMode.Subscribe(ResetScale).AddTo(this);
            _sceneManager.SceneCamera.Subscribe(OnSceneCameraChanged).AddTo(this);
        }

        public void Tick()
        {
            // Scale only changes in Model mode; a null IsAnchored counts as not anchored and
            // selects Position.
            if (_sceneController.ActiveSceneMode.Value == SceneManager.SceneMode.Model)
            {
                if (_sceneController.IsAnchored.HasValue && _sceneController.IsAnchored.Value)
                {
                    _modelManager.ScalarMode = ModelManager.ScalarModes.Delta;
                }
                else
                {
                    _modelManager.ScalarMode = ModelManager.ScalarModes.Position;
                }
                UpdateScale();
            }
        }

        public void ResetScale()
        {
            _modelManager.Scale = 1f; //1 is the default
        }

        void UpdateScale()
        {
            #region PinchZoom
            //pinch scaling
            if (MtInput.TouchCount != 2)
                return;

            var touch0 = MtInput.Touches[0];
            var touch1 = MtInput.Touches[1];

            if (_touchIdOne != touch0.touchId || _touchIdTwo != touch1.touchId)
            {
                _touchIdOne = touch0.touchId;
                _touchIdTwo = touch1.touchId;
                return;
            }
            // Frames where both touches are stationary, beginning or ending change nothing.
            if (touch0.phase != MtTouchPhase.Moved && touch1.phase != MtTouchPhase.Moved)
                return; //at least one of the touches has to be moving

            //Find the position in the previous frame of each touch
            Vector2 touchZeroPrevPos = touch0.position - touch0.deltaPosition;
            Vector2 touchOnePrevPos = touch1.position - touch1.deltaPosition;
            //Find the magnitude of the vector (the distance) between the touches in each frame.
            var fingerDistance = (touch1.position - touch0.position).magnitude;
            var prevFingerDistance = (touchOnePrevPos - touchZeroPrevPos).magnitude;
            // Find the difference in the distances between each frame.
            var deltaMagnitudeDiff = (prevFingerDistance - fingerDistance) * _settings.Instensity * DeltaMultiply;

            if (deltaMagnitudeDiff == 0f)
                return;

            // constraining the deltas
            deltaMagnitudeDiff = Mathf.Sign(deltaMagnitudeDiff) * Mathf.Clamp(Mathf.Abs(deltaMagnitudeDiff), _settings.MinScale, _settings.MaxScale);

            switch (_settings.scaleType)
            {
                case ScaleType.ScalarPercentile:
                    // With Scale 1 and delta -0.125 the result is 1.125; the Mathf.Epsilon floor
                    // keeps Scale above zero.
                    _modelManager.Scale = Mathf.Max(_modelManager.Scale - deltaMagnitudeDiff, Mathf.Epsilon);
                    break;
                case ScaleType.ScalarPercentileRelative:
                    // Proportional to the current size: Scale 2 and delta -0.125 give 2 + 0.25 =
                    // 2.25, and a delta of 1 or more hits the Epsilon floor.
                    _modelManager.Scale = Mathf.Max(_modelManager.Scale - (_modelManager.Scale * deltaMagnitudeDiff), Mathf.Epsilon);
                    break;
                case ScaleType.FocalScaling:
                    ScaleByFocalPoint(deltaMagnitudeDiff);
                    break;
            }
            #endregion
        }

        /// <summary>
        /// Weights the delta by log10(distance to the focal point + 1), so a point 9 units away
        /// gives weight 1 and one 99 units away gives 2. With no focal point the raw delta is used.
        /// The floor here is 0, not Epsilon.
        /// </summary>
        public void ScaleByFocalPoint(float scaleMultiplier)
        {
            // as in the center focal point
            var camera = _activeCamera.UnityCamera;
            var focalFound = false;
            Vector3 focal;
            // A fresh hit is preferred; the remembered hit is only consulted when the centre ray
            // misses.
            if (FocalPoint(out focal))
            {
                focalFound = true;
            }
            else if (LastFocalPoint(out focal))
            {
                focalFound = true;
            }

            if (focalFound)
            {
                _modelManager.Scale = Mathf.Max(_modelManager.Scale - Mathf.Log10(Vector3.Distance(focal, camera.transform.position) + 1) * scaleMultiplier, 0);
            }
            else
            {
                _modelManager.Scale = Mathf.Max(_modelManager.Scale - scaleMultiplier, 0);
            }
        }

        void OnSceneCameraChanged(IMtCamera activeCamera)
        {
            _activeCamera = activeCamera;
        }

        /// <summary>
        /// Casts against colliders through the viewport centre; a hit refreshes the grace countdown
        /// and becomes the remembered point.
        /// </summary>
        bool FocalPoint(out Vector3 point)
        {
            RaycastHit hit;
            if (Physics.Raycast(_activeCamera.ViewportPointToRay(centerOfScreen), out hit))
            {
                _timeTillRemoveLastHit = _settings.OutOfFocusDuration;
                point = hit.point;
                lastHit = point;
                return true;
            }
            point = Vector3.zero;
            return false;
        }

        /// <summary>
        /// The remembered hit stays usable while it projects within OutOfFocusDistance of the
        /// centre. Outside that radius, the countdown drops by the frame time on each call, and
        /// calls happen only on pinch frames with no fresh hit. When the countdown goes below zero,
        /// the hit is forgotten: at 60 fps and 0.5 s that takes about 30 such frames.
        /// </summary>
        bool LastFocalPoint(out Vector3 point)
        {
            if (!lastHit.HasValue)
            {
                point = Vector3.zero;
                return false;
            }
            var distance = Vector2.Distance(_activeCamera.WorldToViewportPoint(lastHit.Value), centerOfScreen2D);
            if (distance > _settings.OutOfFocusDistance)
            {
                _timeTillRemoveLastHit -= Time.deltaTime;
                if (_timeTillRemoveLastHit < 0)
                {
                    lastHit = null;
                    point = Vector3.zero;
                    return false;
                }
            }
            else
            {
                _timeTillRemoveLastHit = _settings.OutOfFocusDuration;
            }

            point = lastHit.Value;
            return true;
        }
    }
}
