/*
 * Active and disabled color names for the settings-screen DefaultButton; its key,
 * SettingsScreen@DefaultButton, separates it from the same-named classes.
 */
namespace ModestTree.UiSchema.SettingsScreen
{
    public static class DefaultButton
    {
        public const string GlobalId = "DefaultButton";
        public const string UiKey = "SettingsScreen@DefaultButton";
        public const string ActiveColor = "ActiveColor";
        public const string DisabledColor = "DisabledColor";
    }
}
