/*
 * Only an id and a SettingsScreen-prefixed key, with no entry names.
 */
namespace ModestTree.UiSchema.SettingsScreen
{
    public static class InputField
    {
        public const string GlobalId = "InputField";
        public const string UiKey = "SettingsScreen@InputField";
    }
}
