/*
 * Row template constants for the editable dropdown. The text and selectedImage names match those
 * of Ribbon_DropdownListRowTemplate, but the key prefix differs.
 */
namespace ModestTree.UiSchema.SettingsScreen
{
    public static class EditableDropdownListRowTemplate
    {
        public const string GlobalId = "EditableDropdownListRowTemplate";
        public const string UiKey = "SettingsScreen@EditableDropdownListRowTemplate";
        public const string text = "text";
        public const string selectedImage = "selectedImage";
    }
}
