/*
 * Selected and unselected text names plus Title for the skybox tab toggle; the same three names
 * appear in both Toggle_Tab classes.
 */
namespace ModestTree.UiSchema.SkyboxExternal
{
    public static class Skybox_Toggle_Tab
    {
        public const string GlobalId = "Skybox_Toggle_Tab";
        public const string UiKey = "SkyboxExternal@Skybox_Toggle_Tab";
        public const string SelectedText = "SelectedText";
        public const string UnselectedText = "UnselectedText";
        public const string Title = "Title";
    }
}
