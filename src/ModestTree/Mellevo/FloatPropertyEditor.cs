/*
 * A float editor that rounds the displayed value to four decimal places and clamps user input to
 * the optional "Min" and "Max" hints.
 */
using System;
using UnityEngine;

namespace ModestTree.Mellevo
{
    public class FloatPropertyEditor : PrimitivePropertyEditor<float>
    {
        protected override string GetTextValueFromContextValue(float value)
        {
            // Only the text is rounded: 1.234567 is shown as 1.2346.
            value = (float)Math.Round(value, 4);
            return base.GetTextValueFromContextValue(value);
        }

        protected override float ProcessUserGivenValue(float value)
        {
            float min;

            // Min is applied before Max, so when Min is above Max, Max wins: with Min 5, Max 3 and
            // input 4, the value becomes 5 and then 3.
            if (Property.Hints.TryGet<float>("Min", out min))
            {
                value = Mathf.Max(min, value);
            }

            float max;

            if (Property.Hints.TryGet<float>("Max", out max))
            {
                value = Mathf.Min(max, value);
            }

            return value;
        }
    }
}
