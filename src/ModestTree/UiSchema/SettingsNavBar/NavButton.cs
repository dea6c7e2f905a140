/*
 * Constants for NavButton under the SettingsNavBar prefix: three icon-color names, two color-set
 * names, a txt_Label entry and an Icon entry, each value equal to its identifier.
 */
namespace ModestTree.UiSchema.SettingsNavBar
{
    public static class NavButton
    {
        public const string GlobalId = "NavButton";
        public const string UiKey = "SettingsNavBar@NavButton";
        public const string SelectedIconColor = "SelectedIconColor";
        public const string DefaultIconColor = "DefaultIconColor";
        public const string DisabledIconColor = "DisabledIconColor";
        public const string SelectedColors = "SelectedColors";
        public const string DefaultColors = "DefaultColors";
        public const string txt_Label = "txt_Label";
        public const string Icon = "Icon";
    }
}
