using System;
using ModestTree.Dalrelor;
using UniRx;
using UnityEngine;

namespace ModestTree.Mellevo
{
    /// <summary>
    /// Binds the slider on its object to one value of a colour picker's colour: moving the slider
    /// sets that value, and the slider follows the colour.
    /// </summary>
    public class MgColorSlider : MgColorValuePart<IMgSlider>
    {
        protected override IDisposable BindControl()
        {
            return Control.ValueChangeStream.Subscribe(_ =>
                SetColor(MgColorValues.Set(Picker.CurrentColor, Type, Control.NormalizedValue)));
        }

        protected override void Show(Color color)
        {
            Control.Set(Mathf.Lerp(Control.MinValue, Control.MaxValue, MgColorValues.Get(color, Type)), false);
        }
    }
}
