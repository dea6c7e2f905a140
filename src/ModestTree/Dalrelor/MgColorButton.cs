/*
 * Wraps a button so pressing it opens a color picker popup and keeps the chosen color. Init runs
 * after construction through injection: it subscribes to the button's press and seeds the color
 * from the button graphic. ShowColorPicker chooses the popup variant from Type, and OnColorPicked
 * applies an accepted pick. Every change, whether from Init, the Color setter or an accepted pick,
 * goes through SetColorInternal, which publishes on ColorChangeStream with UserModified true only
 * for accepted picks.
 */
using UnityEngine;
using Zenject;
using ModestTree.Mellevo;
using ModestTree.DorriZa;
using UniRx;
using System;

namespace ModestTree.Dalrelor
{
    public class MgColorButton
    {
        /// <summary>
        /// A plain Subject does not replay, so subscribers attached after Init never see the
        /// initial color event.
        /// </summary>
        readonly Subject<IMgColorChangeArgs> _colorChangeSubject = new Subject<IMgColorChangeArgs>();

        readonly PopupColorPickerHandler _popupColorPickerHandler;

        IMgButton _button;

        Color _color;

        /// <summary>
        /// Default popup size, read only when ShowColorPicker opens a popup.
        /// </summary>
        float _colorPickerWindowWidth = 400f;
        float _colorPickerWindowHeight = 600f;

        /// <summary>
        /// Passed unchanged to every popup variant as its close-on-blocked-click flag.
        /// </summary>
        bool _closeOnBlockedClick = true;

        public MgColorButton(
            IMgButton button,
            PopupColorPickerHandler popupColorPickerHandler,
            ColorPickerType type)
        {
            _button = button;
            _popupColorPickerHandler = popupColorPickerHandler;
            Type = type;
        }

        public ColorPickerType Type
        {
            get;
            set;
        }

        [Inject]
        public void Init()
        {
            // AddTo(_button) ends the press subscription together with the button.
            _button.Events.ControlPress.Subscribe(_ => ShowColorPicker()).AddTo(_button);

            // The full color, alpha included, is kept, and the graphic is not refreshed here
            // because it already shows this color.
            Color initialColor = _button.targetGraphic.color;
            SetColorInternal(initialColor, false);
        }

        void SetColorInternal(Color value, bool userModified)
        {
            _color = value;

            var args = new MgColorChangeArgs();
            args.Color = _color;
            args.UserModified = userModified;

            _colorChangeSubject.OnNext(args);
        }

        void RefreshColorButton()
        {
            // Alpha is forced to 1 so the swatch stays opaque even for a translucent color; for
            // example (1, 0, 0, 0.3) is drawn as (1, 0, 0, 1) while _color keeps 0.3.
            _button.targetGraphic.color = new Color(_color.r, _color.g, _color.b, 1f);
        }

        public void ShowColorPicker()
        {
            // A button that is not interactable opens no popup, even when called directly.
            if (!_button.interactable)
            {
                return;
            }

            PopupColorPickerBase popup;
            switch (Type)
            {
                case ColorPickerType.Full:
                    popup = _popupColorPickerHandler.ShowPicker(
                        _color, _colorPickerWindowWidth, _colorPickerWindowHeight, _closeOnBlockedClick);
                    break;
                case ColorPickerType.NoField:
                    popup = _popupColorPickerHandler.ShowPickerNoField(
                        _color, _colorPickerWindowWidth, _colorPickerWindowHeight, _closeOnBlockedClick);
                    break;
                case ColorPickerType.NoAlpha:
                    popup = _popupColorPickerHandler.ShowPickerNoAlpha(
                        _color, _colorPickerWindowWidth, _colorPickerWindowHeight, _closeOnBlockedClick);
                    break;
                case ColorPickerType.NoFieldNoAlpha:
                    popup = _popupColorPickerHandler.ShowPickerNoFieldNoAlpha(
                        _color, _colorPickerWindowWidth, _colorPickerWindowHeight, _closeOnBlockedClick);
                    break;
                default:
                    // The four named members are all handled, and the aliases share the fourth
                    // value, so only a value cast from outside the enum gets here.
                    throw new NotImplementedException("Color picker popup type '{0}' does not have a popup UI".Fmt(Type));
            }

            // The subscription is tied to the popup's lifetime, and the lambda captures the popup
            // so OnColorPicked can close it.
            popup.ResultStream.Subscribe(result => OnColorPicked(result, popup)).AddTo(popup);
        }

        void OnColorPicked(PopupColorPickerBase.Result result, PopupColorPickerBase popup)
        {
            // Any choice other than Cancel or Accept is ignored and the popup stays open.
            switch (result.Choice)
            {
                case PopupColorPickerBase.Choices.Cancel:
                    popup.Close(true);
                    break;
                case PopupColorPickerBase.Choices.Accept:
                    // The new color is stored and published before the swatch is repainted and the
                    // popup closed.
                    SetColorInternal(result.SelectedColor, true);
                    RefreshColorButton();
                    popup.Close(true);
                    break;
            }
        }

        public enum ColorPickerType
        {
            Full,
            NoField,
            NoAlpha,
            NoFieldNoAlpha,

            // The names the avatar settings and the image annotations give the fourth picker.
            Triangle = NoFieldNoAlpha,
            Type3 = NoFieldNoAlpha
        }

        public IObservableRx<IMgColorChangeArgs> ColorChangeStream
        {
            get
            {
                return _colorChangeSubject;
            }
        }

        public Color Color
        {
            get
            {
                return _color;
            }
            set
            {
                // Setting the same color again publishes nothing and leaves the graphic as it is.
                if (_color != value)
                {
                    // Changes made from code are reported with UserModified false.
                    SetColorInternal(value, false);

                    RefreshColorButton();
                }
            }
        }

        /// <summary>
        /// Changing the size affects only popups opened afterwards.
        /// </summary>
        public float ColorPickerWindowWidth
        {
            get
            {
                return _colorPickerWindowWidth;
            }
            set
            {
                _colorPickerWindowWidth = value;
            }
        }

        public float ColorPickerWindowHeight
        {
            get
            {
                return _colorPickerWindowHeight;
            }
            set
            {
                _colorPickerWindowHeight = value;
            }
        }

        public bool interactable
        {
            set
            {
                // Forwarded to the button, and it also decides whether ShowColorPicker opens
                // anything.
                _button.interactable = value;
            }
            get
            {
                return _button.interactable;
            }
        }

        public bool CloseOnBlockedClick
        {
            get
            {
                return _closeOnBlockedClick;
            }
            set
            {
                _closeOnBlockedClick = value;
            }
        }

        public GameObject gameObject
        {
            get
            {
                return _button.gameObject;
            }
        }

        /// <summary>
        /// The two factory arguments fill the constructor's button and type; the popup handler
        /// still comes from the container.
        /// </summary>
        public class Factory : PlaceholderFactory<IMgButton, ColorPickerType, MgColorButton>
        {
        }
    }
}
