/*
 * Identifier, key, and the Outline and Background names for the settings player row button.
 */
namespace ModestTree.UiSchema.PlayerUiSettingsList
{
    public static class PlayerRowButton
    {
        public const string  GlobalId =  "PlayerRowButton";
        public const string  UiKey =  "PlayerUiSettingsList@PlayerRowButton";
        public const string  Outline =  "Outline";
        public const string  Background =  "Background";

    }
}
