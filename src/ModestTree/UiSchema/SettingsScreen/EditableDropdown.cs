/*
 * Id, SettingsScreen@EditableDropdown key and one Label entry name, as const strings.
 */
namespace ModestTree.UiSchema.SettingsScreen
{
    public static class EditableDropdown
    {
        public const string GlobalId = "EditableDropdown";
        public const string UiKey = "SettingsScreen@EditableDropdown";
        public const string Label = "Label";
    }
}
