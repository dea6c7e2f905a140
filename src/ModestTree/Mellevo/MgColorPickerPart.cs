using System;
using AdvancedColorPicker;
using UnityEngine;

namespace ModestTree.Mellevo
{
    /// <summary>
    /// A part of a colour picker's UI bound to the control on its object: setting Picker binds the
    /// control (its edits set the picker's colour) and from then on the control shows the picker's
    /// colour, without that showing counting as an edit.
    /// </summary>
    public abstract class MgColorPickerPart<TControl> : MonoBehaviour
    {
        ColorPicker _picker;
        IDisposable _controlSubscription;
        bool _showing;

        public ColorPicker Picker
        {
            get => _picker;
            set
            {
                OnDestroy();
                _picker = value;
                Control = GetComponent<TControl>();
                _controlSubscription = BindControl();
                _picker.OnColorChanged.AddListener(ShowColor);
                ShowColor(_picker.CurrentColor);
            }
        }

        protected TControl Control { get; private set; }

        protected abstract IDisposable BindControl();

        protected abstract void Show(Color color);

        protected void ShowAgain()
        {
            if (_picker != null)
            {
                ShowColor(_picker.CurrentColor);
            }
        }

        protected void SetColor(Color color)
        {
            if (!_showing)
            {
                _picker.CurrentColor = color;
            }
        }

        void ShowColor(Color color)
        {
            _showing = true;
            Show(color);
            _showing = false;
        }

        void OnDestroy()
        {
            _controlSubscription?.Dispose();
            _picker?.OnColorChanged.RemoveListener(ShowColor);
        }
    }
}
