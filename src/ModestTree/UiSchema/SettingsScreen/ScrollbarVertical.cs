/*
 * Id and SettingsScreen@ScrollbarVertical key; no entry names are declared.
 */
namespace ModestTree.UiSchema.SettingsScreen
{
    public static class ScrollbarVertical
    {
        public const string GlobalId = "ScrollbarVertical";
        public const string UiKey = "SettingsScreen@ScrollbarVertical";
    }
}
