/*
 * Drives a two-axis on-screen stick from touch positions that other code writes into
 * StartTouchPosition and TouchPosition. Initialize builds the view under a parent transform,
 * caches the stick's RectTransform and half-size offsets, and shows the collapsed background.
 * While moving, each Tick turns the touch displacement into a unit Direction and a Speed in [0, 1]
 * relative to half the root's width, then places the stick along that vector. While idle, the
 * stick eases back toward its centre offset. A non-null TouchPosition starts movement on the next
 * Tick, a null one stops it, and the images are switched only when the moving state changes.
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
        readonly Settings _settings;
        readonly IUiFactory _uiFactory;
        View _view = new View();
        Vector2 stickCenterOffset = new Vector2(0, 0);
        Vector2 boundsCenterOffset = new Vector2(0, 0);
        /// <summary>
        /// Cached in Initialize, so Tick must not run before Initialize.
        /// </summary>
        RectTransform _stickRectTransform;
        bool _isMoving;
        /// <summary>
        /// Records which moving state the images last showed; it starts false to match the
        /// collapsed layout that Initialize applies.
        /// </summary>
        bool _isVisible = false;

        public Vector2 BoundsCenterOffset { get { return boundsCenterOffset; } }

        public Mobile2dJoyStick(
            IUiFactory uiFactory,
            Settings settings)
        {
            _settings = settings;
            _uiFactory = uiFactory;
        }

        public bool IsVisible
        {
            get { return _view.Root.gameObject.activeSelf; }
            set { _view.Root.gameObject.SetActive(value); }
        }

        public IMgControl RootPanel { get { return _view.Root; } }
        public Canvas Bounds { get { return _view.ExpandedBackground.Canvas; } }
        public float Speed { get; private set; }
        public Vector2 Direction { get; private set; }
        public Nullable<Vector2> StartTouchPosition { get; set; }
        public Nullable<Vector2> TouchPosition { get; set; }

        [Inject]
        public void Initialize(RectTransform parent)
        {
            _uiFactory.Create(parent).PopulateView(_view);

            _stickRectTransform = _view.Stick.RectTransform;

            stickCenterOffset = -_stickRectTransform.sizeDelta / 2f;
            boundsCenterOffset = -_view.ExpandedBackground.RectTransform.sizeDelta / 2f;

            UpdateStickVisibility();
        }

        public void Tick()
        {
            // The images change one Tick after _isMoving does, both when a touch starts and when
            // it lifts.
            if (_isVisible != _isMoving)
            {
                UpdateStickVisibility();
                _isVisible = _isMoving;
            }

            if (_isMoving)
            {
                // StartTouchPosition must also be set here, because its .Value is read below.
                if (TouchPosition == null)
                {
                    // Due to touch lifting fast.
                    Speed = 0;
                    _isMoving = false;
                    return;
                }

                var delta = TouchPosition.Value - StartTouchPosition.Value;

                // With no displacement, Direction is set to right and Speed to 0 instead of
                // normalizing a zero-length delta.
                if (delta.magnitude < float.Epsilon)
                {
                    _stickRectTransform.anchoredPosition = stickCenterOffset + Vector2.zero;
                    Speed = 0;
                    Direction = Vector2.right;
                }
                else
                {
                    // Unlike the vertical stick, the radius here comes from the root's width:
                    // width 200 gives a halfLength of 100.
                    var halfLength = 0.5f * _view.Root.RectTransform.sizeDelta.x;

                    // A delta of (60, 80) has magnitude 100, giving Speed 1 and Direction (0.6,
                    // 0.8), so the stick sits at offset + (60, 80). A delta of (300, 400) gives
                    // Speed min(1, 5) = 1 and the same spot, so the stick never leaves that
                    // radius.
                    Speed = Mathf.Min(1, delta.magnitude / halfLength);
                    Direction = delta.normalized;

                    _stickRectTransform.anchoredPosition =
                        stickCenterOffset + Direction * Speed * halfLength;
                }
            }
            else
            {
                var offset = _stickRectTransform.anchoredPosition - stickCenterOffset;
                // This is the same geometric easing as the vertical stick: with ReturnSpeed 10 and
                // deltaTime 0.02, an offset of (60, 0) becomes (50, 0).
                offset /= (1.0f + _settings.ReturnSpeed * Time.deltaTime);
                offset += stickCenterOffset;
                _stickRectTransform.anchoredPosition = offset;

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

        /// <summary>
        /// Shows the stick and the expanded background while moving, and only the collapsed
        /// background otherwise.
        /// </summary>
        void UpdateStickVisibility()
        {
            _view.Stick.gameObject.SetActive(_isMoving);
            _view.ExpandedBackground.gameObject.SetActive(_isMoving);
            _view.CollapsedBackground.gameObject.SetActive(!_isMoving);
        }

        [Serializable]
        public class Settings
        {
            /// <summary>
            /// Larger values pull the stick back faster; zero leaves it where it stopped.
            /// </summary>
            public float ReturnSpeed;
        }

        class View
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

        public class Factory : PlaceholderFactory<RectTransform, Mobile2dJoyStick>
        { }
    }
}
