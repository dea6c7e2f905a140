/*
 * A two-dimensional on-screen joystick built from UI created under a given parent. Tick turns the
 * offset from StartTouchPosition to TouchPosition into a unit Direction and a Speed capped at 1,
 * and places the stick image along it. It follows the same cycle as the vertical stick: moving
 * begins the tick after TouchPosition is set and ends when it is cleared, and while idle the stick
 * eases back to its centre. Offsets taken from the stick and background sizes at Initialize are
 * added to written positions, and the moving state switches between collapsed and expanded
 * backgrounds.
 */
using System;
using Galmelia.UnityUtil;
using Galmelia.UnityUtil.AppContext;
using ModestTree.Popups;
using ModestTree;
using ModestTree.Dalrelor;
using ModestTree.Dalrelor.Gui;
using Galmelia.UnityUtil.MetaTags;
using Zenject;
using UnityEngine;
using ModestTree.Util;

namespace ModestTree.Mellevo.Explorer
{
    public class Mobile2dJoyStick : DisposableCollectorBase, ITickable, IMobileJoyStick
    {
        public class Factory : PlaceholderFactory<RectTransform, Mobile2dJoyStick>
        {
        }

        class View
        {
            [UiTagRoot]
            public MgMonoControl Root
            {
                get;
                private set;
            }

            [UiTagRegistry]
            public UiObjectRegistry Registry
            {
                get;
                private set;
            }

            [UiTag("Stick")]
            public MgImage Stick
            {
                get;
                private set;
            }

            [UiTag("CollapsedBackground")]
            public MgImage CollapsedBackground
            {
                get;
                private set;
            }

            [UiTag("ExpandedBackground")]
            public MgImage ExpandedBackground
            {
                get;
                private set;
            }
        }

        [Serializable]
        public class Settings
        {
            public Color NormalColor;
            public Color SelectColor;
            public float ReturnSpeed;
        }

        View _view = new View();
        /// <summary>
        /// Negated half of the stick's size, filled in Initialize. For a 60×60 stick it is (-30,
        /// -30), and it is added to every anchored position Tick writes.
        /// </summary>
        Vector2 stickCenterOffset = new Vector2(0,0);
        Vector2 boundsCenterOffset = new Vector2(0, 0);
        /// <summary>
        /// Negated half of the expanded background's size, exposed for use outside this class.
        /// </summary>
        public Vector2 BoundsCenterOffset => boundsCenterOffset;

        readonly Mobile2dJoyStick.Settings _settings;
        readonly IUiFactory _uiFactory;

        public Mobile2dJoyStick(
            IUiFactory uiFactory,
            Mobile2dJoyStick.Settings settings)
        {
            _settings = settings;
            _uiFactory = uiFactory;
        }

        bool _isMoving;
        bool _isVisible;

        public bool IsVisible
        {
            get
            {
                return _view.Root.gameObject.activeSelf;
            }
            set
            {
                _view.Root.gameObject.SetActive(value);
            }
        }

        public MgMonoControl RootPanel
        {
            get
            {
                return _view.Root;
            }
        }

        public MgCanvas Bounds
        {
            get
            {
                return _view.ExpandedBackground.MgCanvas;
            }
        }

        public float Speed
        {
            get;
            private set;
        }

        public Vector2 Direction
        {
            get;
            private set;
        }

        public Vector2? StartTouchPosition
        {
            get;
            set;
        }

        public Vector2? TouchPosition
        {
            get;
            set;
        }

        [Inject]
        public void Initialize(RectTransform parent)
        {
            _uiFactory.Create(parent).PopulateView(_view);

            // make sure anchor is at center for proper visuals
            stickCenterOffset = -_view.Stick.RectTransform.sizeDelta/2f;
            boundsCenterOffset = -_view.ExpandedBackground.RectTransform.sizeDelta / 2f;
        }

        public void Tick()
        {
            // Visuals follow the state from the previous tick, so the expanded look appears and
            // disappears one tick after the state changes.
            UpdateStickVisibility(_isMoving);

            if (_isMoving)
            {
                if (!TouchPosition.HasValue)
                {
                    Speed = 0f;
                    _isMoving = false;
                    return;
                }

                // StartTouchPosition must hold a value whenever TouchPosition does, or reading
                // Value throws.
                Vector2 delta = TouchPosition.Value - StartTouchPosition.Value;
                
                RectTransform stick = _view.Stick.RectTransform;

                // A zero-length delta has no usable normal. This branch centres the stick, zeroes
                // Speed and keeps Direction a unit vector.
                if(delta.magnitude < float.Epsilon)
                {
                    stick.anchoredPosition = stickCenterOffset + Vector2.zero;
                    Speed = 0f;
                    Direction = Vector2.right;
                    return;
                }

                // Half the root width is full deflection. With width 200, maxX is 100: delta (30,
                // 40) has magnitude 50, giving Speed 0.5 and Direction (0.6, 0.8), and the stick
                // sits at offset + (30, 40). Delta (120, 160) caps Speed at 1, placing it at
                // offset + (60, 80).
                float maxX = 0.5f * _view.Root.RectTransform.sizeDelta.x;
                
                Speed = Mathf.Min(1,delta.magnitude / maxX);
                Direction = delta.normalized;

                stick.anchoredPosition = stickCenterOffset + Direction * Speed * maxX;
            }
            else
            {
                RectTransform stick = _view.Stick.RectTransform;

                // The easing works relative to the centre: remove the offset, shrink, then add it
                // back, so the stick settles at its centred rest position rather than at anchored
                // zero.
                Vector2 returnPos = stick.anchoredPosition - stickCenterOffset;
                returnPos /= (1f + _settings.ReturnSpeed * Time.deltaTime);
                returnPos += stickCenterOffset;

                stick.anchoredPosition = returnPos;

                if (TouchPosition.HasValue)
                {
                    _isMoving = true;
                }
            }
        }

        public override void Dispose()
        {
            base.Dispose();
            _uiFactory.DespawnView(_view);
        }

        /// <summary>
        /// While moving, the stick and expanded background are shown and the collapsed one is
        /// hidden; while idle it is the reverse. The stick therefore stays hidden while it eases
        /// back.
        /// </summary>
        private void UpdateStickVisibility(bool isMoving)
        {
            _view.Stick.gameObject.SetActive(isMoving);
            _view.ExpandedBackground.gameObject.SetActive(isMoving);
            _view.CollapsedBackground.gameObject.SetActive(!isMoving);
        }
    }
}
