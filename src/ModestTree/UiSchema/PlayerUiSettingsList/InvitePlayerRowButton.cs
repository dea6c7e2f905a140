/*
 * Identifier, key and label name for an invite row button in the settings list.
 */
namespace ModestTree.UiSchema.PlayerUiSettingsList
{
    public static class InvitePlayerRowButton
    {
        public const string  GlobalId =  "InvitePlayerRowButton";
        public const string  UiKey =  "PlayerUiSettingsList@InvitePlayerRowButton";
        public const string  txt_label =  "txt_label";

    }
}
