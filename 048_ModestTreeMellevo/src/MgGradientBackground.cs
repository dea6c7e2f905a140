using System.Collections.Generic;
using AdvancedColorPicker;
using ModestTree.Dalrelor;
using UnityEngine;

namespace ModestTree.Mellevo
{
    /// <summary>
    /// The background of a colour slider: Count stops laid out in Direction, each a fixed colour
    /// or a hue with the other HSV values and alpha fixed or taken from the picker. It keeps the
    /// stops; the gradient is drawn by the engine's UI.
    /// </summary>
    public class MgGradientBackground : MonoBehaviour
    {
        public enum GradientPartType
        {
            Color,
            Hue,
        }

        public class GradientPart
        {
            public GradientPartType Type;
            public Color Color;
            public bool Value2IsFixed;
            public bool Value3IsFixed;
            public bool AlphaIsFixed;
            public float FixedValue2;
            public float FixedValue3;
            public int FixedAlphaValue;
        }

        readonly List<GradientPart> _parts = new List<GradientPart> { new GradientPart(), new GradientPart() };

        public MgSliderDirection Direction { get; set; }

        public ColorPicker Picker { get; set; }

        /// <summary>
        /// Two stops at first; a new count keeps the stops it still has.
        /// </summary>
        public int Count
        {
            get => _parts.Count;
            set
            {
                while (_parts.Count < value)
                {
                    _parts.Add(new GradientPart());
                }
                _parts.RemoveRange(value, _parts.Count - value);
            }
        }

        public GradientPart this[int index] => _parts[index];
    }
}
