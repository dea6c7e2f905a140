/*
 * Names the settings elements: open and close icons, and the settings panel with its title, an
 * empty-content message, a content container and a nav bar container.
 */
namespace ModestTree.UiSchema.PlayerUiSettings
{
    /// <summary>
    /// Has the same name as its namespace, so outside references may need the full path.
    /// </summary>
    public static class PlayerUiSettings
    {
        public const string  GlobalId =  "PlayerUiSettings";
        public const string  UiKey =  "PlayerUiSettings@PlayerUiSettings";
        public const string  OpenSettingsIcon =  "OpenSettingsIcon";
        public const string  CloseSettingsIcon =  "CloseSettingsIcon";
        public const string  SettingsPanel =  "SettingsPanel";
        public const string  SettingsPanelTitle =  "SettingsPanelTitle";
        public const string  NoSettingsContentMessage =  "NoSettingsContentMessage";
        public const string  SettingsContentContainer =  "SettingsContentContainer";
        public const string  SettingsNavBarContainer =  "SettingsNavBarContainer";

    }
}
