/*
 * Id, key and a single Slider entry name, which ToolDetailsSlider also declares.
 */
namespace ModestTree.UiSchema.Slider_WithHandle
{
    public static class Slider_WithHandle
    {
        public const string GlobalId = "Slider_WithHandle";
        public const string UiKey = "Slider_WithHandle@Slider_WithHandle";
        public const string Slider = "Slider";
    }
}
