using AdvancedColorPicker;
using UnityEngine;

namespace ModestTree.Mellevo
{
    /// <summary>
    /// Reads and writes one value of a colour on the 0 to 1 scale: red, green, blue and alpha as
    /// they are, hue through the HSV form (alpha is kept).
    /// </summary>
    public static class MgColorValues
    {
        public static float Get(Color color, ColorValueType type)
        {
            switch (type)
            {
                case ColorValueType.R: return color.r;
                case ColorValueType.G: return color.g;
                case ColorValueType.B: return color.b;
                case ColorValueType.A: return color.a;
                default:
                    Color.RGBToHSV(color, out var hue, out _, out _);
                    return hue;
            }
        }

        public static Color Set(Color color, ColorValueType type, float value)
        {
            value = Mathf.Clamp01(value);
            switch (type)
            {
                case ColorValueType.R: color.r = value; return color;
                case ColorValueType.G: color.g = value; return color;
                case ColorValueType.B: color.b = value; return color;
                case ColorValueType.A: color.a = value; return color;
                default:
                    Color.RGBToHSV(color, out _, out var saturation, out var brightness);
                    return WithAlpha(Color.HSVToRGB(value, saturation, brightness), color.a);
            }
        }

        static Color WithAlpha(Color color, float alpha)
        {
            color.a = alpha;
            return color;
        }
    }
}
