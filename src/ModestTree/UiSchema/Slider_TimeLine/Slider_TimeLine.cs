/*
 * Slider_TimeLine id and its doubled Slider_TimeLine@Slider_TimeLine key.
 */
namespace ModestTree.UiSchema.Slider_TimeLine
{
    public static class Slider_TimeLine
    {
        public const string GlobalId = "Slider_TimeLine";
        public const string UiKey = "Slider_TimeLine@Slider_TimeLine";
    }
}
