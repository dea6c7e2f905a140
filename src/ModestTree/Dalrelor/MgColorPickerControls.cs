using System.Collections.Generic;
using AdvancedColorPicker;
using UnityEngine;

namespace ModestTree.Dalrelor
{
    /// <summary>
    /// A control on a colour picker: it follows the picker's colour and sets it.
    /// </summary>
    public abstract class MgColorPickerControl : MonoBehaviour
    {
        ColorPicker _picker;

        public ColorPicker Picker
        {
            get => _picker;
            set
            {
                _picker?.OnColorChanged.RemoveListener(OnPickerColorChanged);
                _picker = value;
                ListenToSlider();
                _picker.OnColorChanged.AddListener(OnPickerColorChanged);
                OnPickerColorChanged(Picker.CurrentColor);
            }
        }

        protected abstract void ListenToSlider();

        protected abstract void OnPickerColorChanged(Color color);
    }

    /// <summary>
    /// Ties the 2-D slider on its object to two of a colour picker's channels (saturation and
    /// value of the colour's hue): moving the slider changes the picker's colour, and a colour set
    /// on the picker moves the slider.
    /// </summary>
    public class MgGradientBox : MgColorPickerControl
    {
        MgSlider2D _slider;

        public ColorType ValueType1 { get; set; } = ColorType.Saturation;
        public ColorType ValueType2 { get; set; } = ColorType.Value;

        protected override void ListenToSlider()
        {
            _slider = GetComponent<MgSlider2D>();
            _slider.onValueChanged.RemoveListener(OnSliderChanged);
            _slider.onValueChanged.AddListener(OnSliderChanged);
        }

        protected override void OnPickerColorChanged(Color color)
        {
            Color.RGBToHSV(color, out _, out var s, out var v);
            _slider.SetWithoutNotify(new Vector2(ValueType1 == ColorType.Saturation ? s : v, ValueType2 == ColorType.Saturation ? s : v));
        }

        void OnSliderChanged(Vector2 value)
        {
            var color = Picker.CurrentColor;
            Color.RGBToHSV(color, out var h, out var s, out var v);
            if (ValueType1 == ColorType.Saturation) s = value.x; else v = value.x;
            if (ValueType2 == ColorType.Saturation) s = value.y; else v = value.y;
            var result = Color.HSVToRGB(h, s, v);
            result.a = color.a;
            Picker.CurrentColor = result;
        }
    }

    /// <summary>
    /// Ties the slider on its object to one channel of a colour picker's colour (red, green, blue,
    /// alpha or hue, 0..1): moving the slider changes the colour, and a colour set on the picker
    /// moves the slider.
    /// </summary>
    public class MgColorSlider : MgColorPickerControl
    {
        MgSlider _slider;

        public ColorValueType Type { get; set; }

        protected override void ListenToSlider()
        {
            _slider = GetComponent<MgSlider>();
            _slider.onValueChanged.RemoveListener(OnSliderChanged);
            _slider.onValueChanged.AddListener(OnSliderChanged);
        }

        protected override void OnPickerColorChanged(Color color)
        {
            Color.RGBToHSV(color, out var h, out _, out _);
            float value;
            switch (Type)
            {
                case ColorValueType.R: value = color.r; break;
                case ColorValueType.G: value = color.g; break;
                case ColorValueType.B: value = color.b; break;
                case ColorValueType.A: value = color.a; break;
                default: value = h; break;
            }
            _slider.Set(Mathf.Lerp(_slider.minValue, _slider.maxValue, value), false);
        }

        void OnSliderChanged(float sliderValue)
        {
            var value = _slider.normalizedValue;
            var color = Picker.CurrentColor;
            switch (Type)
            {
                case ColorValueType.R: color.r = value; break;
                case ColorValueType.G: color.g = value; break;
                case ColorValueType.B: color.b = value; break;
                case ColorValueType.A: color.a = value; break;
                default:
                    Color.RGBToHSV(color, out _, out var s, out var v);
                    var alpha = color.a;
                    color = Color.HSVToRGB(value, s, v);
                    color.a = alpha;
                    break;
            }
            Picker.CurrentColor = color;
        }
    }

    /// <summary>
    /// The background of a colour slider: stops spread evenly along the direction, each a fixed
    /// colour or a hue step with the other channels fixed. The stand-in engine draws nothing, so
    /// the stops are only kept.
    /// </summary>
    public class MgGradientBackground : MonoBehaviour
    {
        public enum GradientPartType
        {
            Color,
            Hue,
            // The older pickers' names (020): a channel's range drawn from the current colour, a
            // hue step, a fixed colour.
            Rrange,
            Grange,
            Brange,
            H = Hue,
            Flat = Color,
        }

        public class GradientPart
        {
            public GradientPartType Type { get; set; }
            public Color Color { get; set; }
            public bool Value2IsFixed { get; set; }
            public bool Value3IsFixed { get; set; }
            public bool AlphaIsFixed { get; set; }
            public float FixedValue2 { get; set; }
            public float FixedValue3 { get; set; }
            public int FixedAlphaValue { get; set; }
        }

        readonly List<GradientPart> _parts = new List<GradientPart> { new GradientPart(), new GradientPart() };

        public ColorPicker Picker { get; set; }

        public MgSliderDirection Direction { get; set; }

        /// <summary>
        /// The number of stops; two unless set.
        /// </summary>
        public int Count
        {
            get => _parts.Count;
            set
            {
                while (_parts.Count < value)
                    _parts.Add(new GradientPart());
                if (_parts.Count > value)
                    _parts.RemoveRange(value, _parts.Count - value);
            }
        }

        public GradientPart this[int index] => _parts[index];
    }
}
