/*
 * Identifier, key and the PlayerList child name for the settings player panel.
 */
namespace ModestTree.UiSchema.PlayerUiSettingsList
{
    public static class PlayerPanel
    {
        public const string  GlobalId =  "PlayerPanel";
        public const string  UiKey =  "PlayerUiSettingsList@PlayerPanel";
        public const string  PlayerList =  "PlayerList";

    }
}
