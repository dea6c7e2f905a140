using System;
using ModestTree.Dalrelor;
using ModestTree;
using UnityEngine;
using UnityEngine.Events;
using UniRx;
using Zenject;


namespace ModestTree.Mellevo
{
    /// <summary>
    /// UI Control that allows user to select a color using a color-picker and see the current color
    /// on the button
    /// This partially imitates a color swatch, but doesnt involve any of the following:
    /// - Different color spaces aside from RGBA (ie. black vs darkness vs monochrome)
    /// aside from
    /// - Palletes
    /// (There is likely plans to include these however)
    /// </summary>
    public class MgColorButton
    {
        public enum ColorPickerType
        {
            Full,
            Condensed,
            NoAlpha
        }

        /// <summary>
        /// True only while an OK result is applied, so listeners can tell a picker commit from
        /// other colour changes.
        /// </summary>
        public readonly ReadOnlyReactiveProperty<bool> ModifiedStream;

        readonly PopupColorPickerHandler _popupColorPickerHandler;
        readonly Subject<Color> _colorChangeSubject = new Subject<Color>();
        readonly ReactiveProperty<bool> _modifiedStream = new ReactiveProperty<bool>();
        MgButton _button;
        Color _color;
        private float _colorPickerWindowWidth = 400f;
        private float _colorPickerWindowHeight = 600f;
        private bool _closeOnBlockedClick = true;

        /// <summary>
        /// Fires every time the color is changed, including the intermediate states of the color while the user is modifying the color
        /// </summary>
        public IObservableRx<Color> ColorChangeStream
        {
            // Fires only when the colour actually changes, since the setter ignores equal values.
            get { return _colorChangeSubject; }
        }

        /// <summary>
        /// Fires every time the color is changed, including the intermediate states of the color while the user is modifying the color
        /// </summary>
        public IObservableRx<Color> ColorModifiedStream
        {
            get { return _colorChangeSubject; }
        }

        public ColorPickerType Type
        {
            get;
            set;
        }

        public Color Color
        {
            get { return _color; }
            set
            {
                // Equal values are skipped, so setting the same colour raises no event.
                if (value != _color)
                {
                    _color = value;
                    OnColorChanged();
                }
            }
        }

        public float ColorPickerWindowWidth
        {
            get { return _colorPickerWindowWidth; }
            set { _colorPickerWindowWidth = value; }
        }

        public float ColorPickerWindowHeight
        {
            get { return _colorPickerWindowHeight; }
            set { _colorPickerWindowHeight = value; }
        }

        public bool interactable
        {
            get { return _button.interactable; }
            set { _button.interactable = value; }
        }

        public bool CloseOnBlockedClick
        {
            get { return _closeOnBlockedClick; }
            set { _closeOnBlockedClick = value; }
        }

        public GameObject gameObject
        {
            get { return _button.gameObject; }
        }

        public MgColorButton(MgButton button, PopupColorPickerHandler popupColorPickerHandler, ColorPickerType type)
        {
            _button = button;
            _popupColorPickerHandler = popupColorPickerHandler;
            Type = type;
            ModifiedStream = new ReadOnlyReactiveProperty<bool>(_modifiedStream);
        }

        /// <summary>
        /// Called by injection after construction; the button's current colour becomes the starting
        /// value and fires the change stream once if it differs from the default.
        /// </summary>
        [Inject]
        public void Init()
        {
            _button.MouseClickStream.Subscribe(args => ShowColorPicker()).AddTo(_button);
            Color = _button.targetGraphic.color;
        }

        void OnColorChanged()
        {
            // The swatch is drawn opaque so a transparent colour stays visible; the stream still
            // carries the real alpha.
            _button.targetGraphic.color = new Color(_color.r, _color.g, _color.b, 1);
            _colorChangeSubject.OnNext(_color);
        }

        public void ShowColorPicker()
        {
            if (!_button.interactable)
            {
                // Color Picker button is uninteractable, disabling the ability to open the color picker
                return;
            }

            PopupColorPickerBase popup;
            switch (Type)
            {
                case ColorPickerType.Full:
                    popup = _popupColorPickerHandler.ShowPicker(_color, _colorPickerWindowWidth, _colorPickerWindowHeight, _closeOnBlockedClick);
                    break;
                case ColorPickerType.Condensed:
                    popup = _popupColorPickerHandler.ShowPickerCondensed(_color, _colorPickerWindowWidth, _colorPickerWindowHeight, _closeOnBlockedClick);
                    break;
                case ColorPickerType.NoAlpha:
                    popup = _popupColorPickerHandler.ShowPickerNoAlpha(_color, _colorPickerWindowWidth, _colorPickerWindowHeight, _closeOnBlockedClick);
                    break;
                default:
                    // New picker types must be added here or opening them throws.
                    throw new NotImplementedException("Color picker popup type '{0}' does not have a popup UI".Fmt(Type));
            }

            popup.Show();

            // The subscription is tied to the popup, so it ends when the popup is destroyed.
            popup.ResultStream.Subscribe(result => OnColorPicked(result, popup)).AddTo(popup);
        }

        void OnColorPicked(PopupColorPickerBase.Result result, PopupColorPickerBase popup)
        {
            switch (result.Choice)
            {
                case PopupColorPickerBase.Choices.Ok:
                    // Set true before and false after the assignment so subscribers to the colour
                    // stream can read ModifiedStream as true during the change.
                    _modifiedStream.Value = true;
                    Color = result.SelectedColor;
                    _modifiedStream.Value = false;

                    popup.Close(true);
                    break;
                // Cancel keeps the colour; any other choice leaves the popup open.
                case PopupColorPickerBase.Choices.Cancel:
                    popup.Close(true);
                    break;
            }
        }

        public class Factory : PlaceholderFactory<MgButton, ColorPickerType, MgColorButton>
        {
        }
    }
}
