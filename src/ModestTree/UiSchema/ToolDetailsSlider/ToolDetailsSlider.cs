/*
 * ToolDetailsSlider constants: three text names for max, middle and min, in that order, and a
 * Slider entry name.
 */
namespace ModestTree.UiSchema.ToolDetailsSlider
{
    public static class ToolDetailsSlider
    {
        public const string GlobalId = "ToolDetailsSlider";
        public const string UiKey = "ToolDetailsSlider@ToolDetailsSlider";
        public const string text_max = "text_max";
        public const string text_middle = "text_middle";
        public const string text_min = "text_min";
        public const string Slider = "Slider";
    }
}
