using System;
using AdvancedColorPicker;
using UniRx;
using UnityEngine;

namespace ModestTree.Mellevo
{
    /// <summary>
    /// The square of a colour picker: the 2-D slider on its object sets two HSV values of the
    /// picker's colour (ValueType1 across, ValueType2 up), and the slider follows the colour.
    /// </summary>
    public class MgGradientBox : MgColorPickerPart<MgSlider2D>
    {
        public ColorType ValueType1 { get; set; }
        public ColorType ValueType2 { get; set; }

        protected override IDisposable BindControl()
        {
            return Control.ValueChangeStream.Subscribe(value =>
                SetColor(MgColorValues.Set(MgColorValues.Set(Picker.CurrentColor, ValueType1, value.x), ValueType2, value.y)));
        }

        protected override void Show(Color color)
        {
            Control.Set(new Vector2(MgColorValues.Get(color, ValueType1), MgColorValues.Get(color, ValueType2)), false);
        }
    }
}
