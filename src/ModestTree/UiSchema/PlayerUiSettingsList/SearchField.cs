/*
 * Keys for the settings-list search field. UiKey, not GlobalId, tells it apart from the parts-list
 * SearchField.
 */
namespace ModestTree.UiSchema.PlayerUiSettingsList
{
    public static class SearchField
    {
        public const string  GlobalId =  "SearchField";
        public const string  UiKey =  "PlayerUiSettingsList@SearchField";
        public const string  InputField =  "InputField";

    }
}
