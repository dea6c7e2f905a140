/*
 * Constants for the dropdown row template. It shares the Ribbon_Dropdown prefix in UiKey, and its
 * two lower-case entry names stay lower case.
 */
namespace ModestTree.UiSchema.Ribbon_Dropdown
{
    public static class Ribbon_DropdownListRowTemplate
    {
        public const string GlobalId = "Ribbon_DropdownListRowTemplate";
        public const string UiKey = "Ribbon_Dropdown@Ribbon_DropdownListRowTemplate";
        public const string text = "text";
        public const string selectedImage = "selectedImage";
    }
}
