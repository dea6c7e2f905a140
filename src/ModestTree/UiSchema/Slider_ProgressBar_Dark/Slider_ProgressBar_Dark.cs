/*
 * Id and key only for Slider_ProgressBar_Dark; both parts of the key equal the class name.
 */
namespace ModestTree.UiSchema.Slider_ProgressBar_Dark
{
    public static class Slider_ProgressBar_Dark
    {
        public const string GlobalId = "Slider_ProgressBar_Dark";
        public const string UiKey = "Slider_ProgressBar_Dark@Slider_ProgressBar_Dark";
    }
}
