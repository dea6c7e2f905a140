/*
 * Drives a two-dimensional on-screen joystick. Each Tick turns the offset between
 * StartTouchPosition and TouchPosition into a Speed from 0 to 1 and a unit Direction, and places
 * the stick image to match. Initialize builds the view, caches the centering offsets and shows the
 * collapsed state. It must run before Tick. Images are switched only when the moving state differs
 * from the last one applied, and with no touch the stick eases back to center. Dispose hands the
 * view back to the factory.
 */
using System;
using ModestTree.Dalrelor;
using ModestTree.Util;
using UnityEngine;
using Zenject;

namespace ModestTree.Mellevo
{
    public class Mobile2dJoyStick : DisposableCollectorBase, ITickable, IMobileJoyStick
    {
        private readonly Settings _settings;
        private readonly IUiFactory _uiFactory;
        private View _view = new();

        private bool _isMoving;
        /// <summary>
        /// Records the moving state last applied to the images, not whether Root is active; that is
        /// what IsVisible reports.
        /// </summary>
        private bool _isVisible;

        public Mobile2dJoyStick(IUiFactory uiFactory, Settings settings)
        {
            _settings = settings;
            _uiFactory = uiFactory;
        }

        public bool IsVisible
        {
            get => _view.Root.gameObject.activeSelf;
            set => _view.Root.gameObject.SetActive(value);
        }

        public IMgControl RootPanel => _view.Root;
        public Canvas Bounds => _view.ExpandedBackground.Canvas;

        public float Speed { get; private set; }
        public Vector2 Direction { get; private set; }
        public Vector2? StartTouchPosition { get; set; }
        public Vector2? TouchPosition { get; set; }

        private RectTransform _stickRectTransform;
        private Vector2 stickCenterOffset = new(0.0f, 0.0f);
        private Vector2 boundsCenterOffset = new(0.0f, 0.0f);
        public Vector2 BoundsCenterOffset => boundsCenterOffset;

        [Inject]
        public void Initialize(RectTransform parent)
        {
            var root = _uiFactory.Create(parent);
            root.PopulateView(_view);

            _stickRectTransform = _view.Stick.RectTransform;
            stickCenterOffset = -_stickRectTransform.sizeDelta / 2.0f;
            boundsCenterOffset = -_view.ExpandedBackground.RectTransform.sizeDelta / 2.0f;

            // Applied with _isMoving false, which matches the initial false _isVisible, so only
            // the collapsed background shows.
            UpdateStickVisibility();
        }

        public void Tick()
        {
            // A change in _isMoving made later in this Tick is applied on the next frame.
            if (_isVisible != _isMoving)
            {
                UpdateStickVisibility();
                _isVisible = _isMoving;
            }

            if (_isMoving)
            {
                if (TouchPosition == null)
                {
                    Speed = 0.0f;
                    _isMoving = false;
                    return;
                }

                var screenSpaceOffset = TouchPosition.Value - StartTouchPosition.Value;
                // A zero offset sets Direction to right instead of normalizing, so Direction never
                // becomes a zero vector.
                if (screenSpaceOffset.magnitude < float.Epsilon)
                {
                    // Center the joystick but do not allow it to get really close to zero angle
                    _stickRectTransform.anchoredPosition = stickCenterOffset + Vector2.zero;
                    Speed = 0.0f;
                    Direction = Vector2.right;
                    return;
                }

                // Half the root width is the radius on both axes. With a width of 200, an offset
                // of (60, 80) has magnitude 100, giving Speed 1 and Direction (0.6, 0.8). An
                // offset of (120, 160) also gives Speed 1, so the stick stays at radius 100.
                var screenClampY = 0.5f * _view.Root.RectTransform.sizeDelta.x;
                Speed = Mathf.Min(1.0f, screenSpaceOffset.magnitude / screenClampY);
                Direction = screenSpaceOffset.normalized;
                _stickRectTransform.anchoredPosition = stickCenterOffset + Direction * Speed * screenClampY;
            }
            else
            {
                // Same easing as the vertical stick: the distance from center is divided by 1 +
                // ReturnSpeed * deltaTime each frame.
                var pos = _stickRectTransform.anchoredPosition - stickCenterOffset;
                pos /= 1.0f + _settings.ReturnSpeed * Time.deltaTime;
                pos += stickCenterOffset;
                _stickRectTransform.anchoredPosition = pos;
                if (TouchPosition != null)
                    _isMoving = true;
            }
        }

        public override void Dispose()
        {
            _uiFactory.DespawnView(_view);
            _view = null;
            base.Dispose();
        }

        private void UpdateStickVisibility()
        {
            // Root is left alone here; only the three images swap.
            _view.Stick.gameObject.SetActive(_isMoving);
            _view.ExpandedBackground.gameObject.SetActive(_isMoving);
            _view.CollapsedBackground.gameObject.SetActive(!_isMoving);
        }

        [Serializable]
        public class Settings
        {
            public float ReturnSpeed;
        }

        private class View
        {
            [UiTagRoot]
            public IMgControl Root { get; private set; }
            [UiTagRegistry]
            public IUiRegistry Registry { get; private set; }
            [UiTag("Stick")]
            public IMgImage Stick { get; private set; }
            [UiTag("CollapsedBackground")]
            public IMgImage CollapsedBackground { get; private set; }
            [UiTag("ExpandedBackground")]
            public IMgImage ExpandedBackground { get; private set; }
        }

        /// <summary>
        /// Zenject factory whose RectTransform argument is the parent that the injected Initialize
        /// builds under.
        /// </summary>
        public class Factory : PlaceholderFactory<RectTransform, Mobile2dJoyStick>
        {
        }
    }
}
