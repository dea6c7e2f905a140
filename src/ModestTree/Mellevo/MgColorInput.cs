using System;
using ModestTree.Dalrelor;
using UniRx;
using UnityEngine;

namespace ModestTree.Mellevo
{
    /// <summary>
    /// Binds the input field on its object to one value of a colour picker's colour, shown as a
    /// whole number from 0 to 255: a typed number sets the value (other text is ignored), and the
    /// field follows the colour.
    /// </summary>
    public class MgColorInput : MgColorValuePart<IMgInputField>
    {
        protected override void Show(Color color)
        {
            Control.Text = Mathf.RoundToInt(MgColorValues.Get(color, Type) * 255).ToString();
        }

        protected override IDisposable BindControl()
        {
            return Control.ValueChangeStream
                .Where(text => int.TryParse(text, out _))
                .Subscribe(text => SetColor(MgColorValues.Set(Picker.CurrentColor, Type, Mathf.Clamp(int.Parse(text), 0, 255) / 255f)));
        }
    }
}
