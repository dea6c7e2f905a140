/*
 * Drives a vertical on-screen joystick. The caller writes touch points into StartTouchPosition and
 * TouchPosition, and each Tick turns the vertical gap between them into a Speed from -1 to 1 and
 * moves the stick images to match. Initialize must run before Tick, because it builds the view
 * through the UI factory and caches the offsets that convert center-relative positions into
 * anchored positions. With no touch, the neutral stick eases back to its center, and the first
 * frame with a touch starts movement again. Dispose hands the view back to the factory.
 */
using System;
using ModestTree.Dalrelor;
using ModestTree.Util;
using UnityEngine;
using Zenject;

namespace ModestTree.Mellevo
{
    public class Mobile1dJoyStick : DisposableCollectorBase, ITickable, IMobileJoyStick
    {
        private readonly Settings _settings;
        private readonly IUiFactory _uiFactory;
        /// <summary>
        /// Filled by PopulateView from tagged UI elements, so its members are unset until
        /// Initialize runs.
        /// </summary>
        private View _view = new();

        public Mobile1dJoyStick(IUiFactory uiFactory, Settings settings)
        {
            _settings = settings;
            _uiFactory = uiFactory;
        }

        public IMgControl RootPanel => _view.Root;
        public Canvas Bounds => _view.NeutralBackground.Canvas;
        /// <summary>
        /// While moving, StartTouchPosition must be non-null whenever TouchPosition is, because
        /// Tick reads its Value without checking.
        /// </summary>
        public Vector2? StartTouchPosition { get; set; }
        public Vector2? TouchPosition { get; set; }
        public bool IsVisible
        {
            get => _view.Root.gameObject.activeSelf;
            set => _view.Root.gameObject.SetActive(value);
        }
        public float Speed { get; private set; }

        public Vector2 BoundsCenterOffset => _boundsCenterOffset;
        private bool _isMoving;
        private Vector2 _activeStickCenterOffset = new(0.0f, 0.0f);
        private Vector2 _neutralStickCenterOffset = new(0.0f, 0.0f);
        private Vector2 _boundsCenterOffset = new(0.0f, 0.0f);

        [Inject]
        public void Initialize(RectTransform parent)
        {
            var root = _uiFactory.Create(parent);
            root.PopulateView(_view);

            // Each offset is minus half the element's size, so adding it to a center-relative
            // position gives the anchored position; a 100x100 stick gives (-50, -50).
            _activeStickCenterOffset = -_view.ActiveStick.RectTransform.sizeDelta / 2.0f;
            _neutralStickCenterOffset = -_view.NeutralStick.RectTransform.sizeDelta / 2.0f;
            _boundsCenterOffset = -_view.Root.RectTransform.sizeDelta / 2.0f;
        }

        public void Tick()
        {
            // Visibility follows the state at the start of this Tick, so a state change made below
            // only shows on the next frame.
            _view.ActiveStick.gameObject.SetActive(_isMoving);
            _view.ActiveBackground.gameObject.SetActive(_isMoving);
            _view.NeutralStick.gameObject.SetActive(!_isMoving);
            _view.NeutralBackground.gameObject.SetActive(!_isMoving);

            if (_isMoving)
            {
                // On release, Speed drops to zero and the sticks stay where they are for this
                // frame. The easing back starts on the next Tick in the else branch.
                if (TouchPosition == null)
                {
                    Speed = 0.0f;
                    _isMoving = false;
                    return;
                }

                var screenSpaceOffset = TouchPosition.Value - StartTouchPosition.Value;
                // Half the root height is full deflection. With a root height of 200 and a finger
                // 150 above the start, 150/100 = 1.5 clamps to 1 and the stick is drawn 100 up.
                var screenClampY = 0.5f * _view.Root.RectTransform.sizeDelta.y;
                Speed = Mathf.Clamp(screenSpaceOffset.y / screenClampY, -1.0f, 1.0f);
                _view.ActiveStick.RectTransform.anchoredPosition =
                    _activeStickCenterOffset + Vector2.up * Speed * screenClampY;
                // The neutral stick is moved as well, so its return on release starts from where
                // the active stick was.
                _view.NeutralStick.RectTransform.anchoredPosition =
                    _neutralStickCenterOffset + Vector2.up * Speed * screenClampY;
            }
            else
            {
                var rectTransform = _view.NeutralStick.RectTransform;
                var pos = rectTransform.anchoredPosition - _neutralStickCenterOffset;
                // Dividing the distance from center by 1 + ReturnSpeed * deltaTime shrinks it each
                // frame without ever reaching zero. With ReturnSpeed 10 and deltaTime 0.02, 60
                // becomes 50. A ReturnSpeed of 0 leaves the stick where it is.
                pos /= 1.0f + _settings.ReturnSpeed * Time.deltaTime;
                pos += _neutralStickCenterOffset;
                rectTransform.anchoredPosition = pos;
                // A new touch is only noticed here, so Speed is first computed on the following
                // Tick.
                if (TouchPosition != null)
                    _isMoving = true;
            }
        }

        public override void Dispose()
        {
            // _view is null after this, so Tick, IsVisible and RootPanel must not be used after
            // Dispose.
            _uiFactory.DespawnView(_view);
            _view = null;
            base.Dispose();
        }

        private class View
        {
            [UiTag("ActiveBackground")]
            public IMgImage ActiveBackground { get; private set; }
            [UiTag("NeutralBackground")]
            public IMgImage NeutralBackground { get; private set; }

            [UiTag("NeutralCircle")]
            public IMgImage NeutralStick { get; private set; }
            [UiTag("ActiveCircle")]
            public IMgImage ActiveStick { get; private set; }

            [UiTagRoot]
            public IMgControl Root { get; private set; }
            [UiTagRegistry]
            public IUiRegistry Registry { get; private set; }
        }

        [Serializable]
        public class Settings
        {
            public float ReturnSpeed;
        }

        /// <summary>
        /// Zenject factory whose RectTransform argument is the parent that the injected Initialize
        /// builds the view under.
        /// </summary>
        public class Factory : PlaceholderFactory<RectTransform, Mobile1dJoyStick>
        {
        }
    }
}
