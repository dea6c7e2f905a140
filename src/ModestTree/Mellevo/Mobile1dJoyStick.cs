/*
 * Drives a vertical on-screen stick from touch positions that other code writes into
 * StartTouchPosition and TouchPosition. Initialize builds the view under a parent transform and
 * records negative half-size offsets, and each Tick then shows either the active or the neutral
 * images. While moving, Speed is the vertical touch displacement over half the root's height,
 * clamped to [-1, 1], and both sticks move by that fraction. While idle, the neutral stick eases
 * back toward its centre offset. A non-null TouchPosition starts movement on the next Tick, a null
 * one stops it and zeroes Speed, and Dispose returns the view to the factory.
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
        readonly Settings _settings;
        readonly IUiFactory _uiFactory;
        View _view = new View();
        Vector2 _activeStickCenterOffset = new Vector2(0, 0);
        Vector2 _neutralStickCenterOffset = new Vector2(0, 0);
        Vector2 _boundsCenterOffset = new Vector2(0, 0);

        public Vector2 BoundsCenterOffset { get { return _boundsCenterOffset; } }

        public Mobile1dJoyStick(
            IUiFactory uiFactory,
            Settings settings)
        {
            _settings = settings;
            _uiFactory = uiFactory;
        }

        public IMgControl RootPanel { get { return _view.Root; } }
        public Canvas Bounds { get { return _view.NeutralBackground.Canvas; } }
        public Nullable<Vector2> StartTouchPosition { get; set; }
        public Nullable<Vector2> TouchPosition { get; set; }

        public bool IsVisible
        {
            get { return _view.Root.gameObject.activeSelf; }
            set { _view.Root.gameObject.SetActive(value); }
        }

        public float Speed { get; private set; }

        private bool _isMoving = false;

        [Inject]
        public void Initialize(RectTransform parent)
        {
            _uiFactory.Create(parent).PopulateView(_view);

            // These offsets are taken after PopulateView, so the sizes come from the built view; a
            // 100×60 stick gives (-50, -30).
            _activeStickCenterOffset = -_view.ActiveStick.RectTransform.sizeDelta / 2f;
            _neutralStickCenterOffset = -_view.NeutralStick.RectTransform.sizeDelta / 2f;
            _boundsCenterOffset = -_view.Root.RectTransform.sizeDelta / 2f;
        }

        public void Tick()
        {
            // Visibility is applied before the state is checked, so a switch made by the previous
            // Tick shows up on this frame.
            _view.ActiveStick.gameObject.SetActive(_isMoving);
            _view.ActiveBackground.gameObject.SetActive(_isMoving);

            _view.NeutralStick.gameObject.SetActive(!_isMoving);
            _view.NeutralBackground.gameObject.SetActive(!_isMoving);

            if (_isMoving)
            {
                if (TouchPosition == null)
                {
                    // Due to touch lifting fast.
                    Speed = 0;
                    // Returning here leaves both sticks where they were; the neutral stick starts
                    // easing back from that spot on the next Tick.
                    _isMoving = false;
                    return;
                }

                // StartTouchPosition must be set whenever TouchPosition is, because reading .Value
                // on an empty Nullable throws.
                var delta = TouchPosition.Value - StartTouchPosition.Value;
                var halfLength = 0.5f * _view.Root.RectTransform.sizeDelta.y;

                // For a root 200 high, halfLength is 100, so a delta.y of 150 gives 1.5, which is
                // clamped to 1, and the sticks sit at their offset plus (0, 100).
                Speed = Mathf.Clamp(delta.y / halfLength, -1.0f, 1.0f);

                _view.ActiveStick.RectTransform.anchoredPosition =
                    _activeStickCenterOffset + Vector2.up * Speed * halfLength;

                _view.NeutralStick.RectTransform.anchoredPosition =
                    _neutralStickCenterOffset + Vector2.up * Speed * halfLength;
            }
            else
            {
                var rectTransform = _view.NeutralStick.RectTransform;
                var offset = rectTransform.anchoredPosition - _neutralStickCenterOffset;
                // This shrinks the distance from centre geometrically rather than snapping it
                // back: with ReturnSpeed 10 and deltaTime 0.02 the offset is divided by 1.2, so 60
                // becomes 50.
                offset /= (1.0f + _settings.ReturnSpeed * Time.deltaTime);
                offset += _neutralStickCenterOffset;
                rectTransform.anchoredPosition = offset;

                if (TouchPosition != null)
                {
                    _isMoving = true;
                }
            }
        }

        public override void Dispose()
        {
            _uiFactory.DespawnView(_view);
            // After Dispose, Tick and IsVisible must not be called, since both dereference the
            // view.
            _view = null;
            base.Dispose();
        }

        [Serializable]
        public class Settings
        {
            /// <summary>
            /// Larger values pull the stick back faster; zero leaves it where it stopped.
            /// </summary>
            public float ReturnSpeed;
        }

        /// <summary>
        /// Zenject factory whose RectTransform argument is the parent that Initialize receives.
        /// </summary>
        public class Factory : PlaceholderFactory<RectTransform, Mobile1dJoyStick>
        { }

        class View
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
    }
}
