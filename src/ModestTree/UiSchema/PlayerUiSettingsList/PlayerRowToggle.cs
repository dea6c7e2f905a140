/*
 * Identifier, key, and the Check and Background names for the settings player row toggle.
 */
namespace ModestTree.UiSchema.PlayerUiSettingsList
{
    public static class PlayerRowToggle
    {
        public const string  GlobalId =  "PlayerRowToggle";
        public const string  UiKey =  "PlayerUiSettingsList@PlayerRowToggle";
        public const string  Check =  "Check";
        public const string  Background =  "Background";

    }
}
