/*
 * Identifier, key and label name for the player row separator.
 */
namespace ModestTree.UiSchema.PlayerUiSettingsList
{
    public static class PlayerRowSeparator
    {
        public const string  GlobalId =  "PlayerRowSeparator";
        public const string  UiKey =  "PlayerUiSettingsList@PlayerRowSeparator";
        public const string  txt_label =  "txt_label";

    }
}
