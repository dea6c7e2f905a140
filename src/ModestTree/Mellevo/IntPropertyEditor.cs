/*
 * An integer editor that clamps user input to the optional "Min" and "Max" hints, Min first then
 * Max, so with Min 5 and Max 3 every input becomes 3.
 */
using System;

namespace ModestTree.Mellevo
{
    public class IntPropertyEditor : PrimitivePropertyEditor<int>
    {
        protected override int ProcessUserGivenValue(int value)
        {
            int min;

            if (Property.Hints.TryGet<int>("Min", out min))
            {
                value = Math.Max(min, value);
            }

            int max;

            if (Property.Hints.TryGet<int>("Max", out max))
            {
                value = Math.Min(max, value);
            }

            return value;
        }
    }
}
