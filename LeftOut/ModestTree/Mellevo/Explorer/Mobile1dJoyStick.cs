/*
 * A vertical on-screen joystick built from UI created under a given parent. Other code sets
 * StartTouchPosition and TouchPosition. Tick then turns their vertical offset into Speed in [-1,
 * 1] and moves the stick image to match. Moving starts on the tick after TouchPosition gains a
 * value. It ends, resetting Speed to 0, once TouchPosition is null again. While idle, the stick
 * eases back toward its anchor and the images take the normal colour.
 */
using System;
using ModestTree;
using ModestTree.Dalrelor;
using Zenject;
using UnityEngine;
using ModestTree.Util;

namespace ModestTree.Mellevo.Explorer
{
    public class Mobile1dJoyStick : DisposableCollectorBase, ITickable, IMobileJoyStick
    {
        public class Factory : PlaceholderFactory<RectTransform, Mobile1dJoyStick>
        {
        }

        class View
        {
            [UiTag("imgBar")]
            public MgImage Bar
            {
                get;
                private set;
            }
            
            [UiTag("imgStick")]
            public MgImage Stick
            {
                get;
                private set;
            }

            [UiTagRoot]
            public MgImage Root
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
        }

        [Serializable]
        public class Settings
        {
            public Color NormalColor;
            public Color SelectColor;
            public float ReturnSpeed;
        }

        View _view = new View();

        readonly Mobile1dJoyStick.Settings _settings;
        readonly PlayerUi _playerUi;
        readonly IUiFactory _uiFactory;

        /// <summary>
        /// Set only in the idle branch of Tick, so the first tick of a touch only notices it, and
        /// tracking starts on the next tick.
        /// </summary>
        bool _isMoving;

        public Mobile1dJoyStick(
            IUiFactory uiFactory,
            PlayerUi playerUi,
            Mobile1dJoyStick.Settings settings)
        {
            _settings = settings;
            _playerUi = playerUi;
            _uiFactory = uiFactory;
        }

        public MgMonoControl RootPanel
        {
            get
            {
                return _view.Root.MgCanvas;
            }
        }

        public MgCanvas Bounds
        {
            get
            {
                return _view.Bar.MgCanvas;
            }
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
    
        public float Speed
        {
            get;
            private set;
        }

        [Inject]
        public void Initialize(RectTransform parent)
        {
            // Zenject calls this with the parent given to Factory.Create. It fills the View's
            // tagged properties from the created UI.
            _uiFactory.Create(parent).PopulateView(_view);
        }

        public void Tick()
        {
            if (_isMoving)
            {
                SetColor(_settings.SelectColor);

                if (!TouchPosition.HasValue)
                {
                    Speed = 0f;
                    _isMoving = false;
                    return;
                }

                // StartTouchPosition must hold a value whenever TouchPosition does, or reading
                // Value throws.
                Vector2 delta = TouchPosition.Value - StartTouchPosition.Value;
                // Half the root height is full deflection. With height 200, maxY is 100: a delta.y
                // of 50 gives Speed 0.5, and 150 clamps to 1 with the stick placed 100 units up.
                float maxY = 0.5f * _view.Root.RectTransform.sizeDelta.y;  
                Speed = Mathf.Clamp(delta.y / maxY, -1, 1);

                _view.Stick.RectTransform.anchoredPosition = Vector2.up * Speed * maxY;
            }
            else
            {
                SetColor(_settings.NormalColor);

                // Dividing each frame shrinks the position geometrically toward zero. With
                // ReturnSpeed 10 and deltaTime 0.02 it divides by 1.2, about 17% closer per frame,
                // and it never lands exactly on zero.
                _view.Stick.RectTransform.anchoredPosition /= 1f + _settings.ReturnSpeed * Time.deltaTime;

                if (TouchPosition.HasValue)
                {
                    _isMoving = true;
                }
            }
        }

        void SetColor(Color color)
        {
            _view.Bar.color = color;
            _view.Stick.color = color;
        }

        public override void Dispose()
        {
            base.Dispose();
            // The base cleanup runs first, then the created UI is handed back to the factory.
            _uiFactory.DespawnView(_view);
        }
    }
}
