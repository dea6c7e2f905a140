/*
 * Const strings for the SettingsNavBar entry: its id, the SettingsNavBar@SettingsNavBar key, two
 * button-list names and a run of icon names.
 */
namespace ModestTree.UiSchema.SettingsNavBar
{
    public static class SettingsNavBar
    {
        public const string GlobalId = "SettingsNavBar";
        public const string UiKey = "SettingsNavBar@SettingsNavBar";
        public const string ButtonList = "ButtonList";
        public const string ButtonListContentPanel = "ButtonListContentPanel";
        /// <summary>
        /// Every name from LessonsIcon to MultiplayerSettingsIcon ends in Icon. SettingsIcon and
        /// MultiplayerSettingsIcon are distinct values, so one does not stand for the other.
        /// </summary>
        public const string LessonsIcon = "LessonsIcon";
        public const string MultiplayerIcon = "MultiplayerIcon";
        public const string VoiceIcon = "VoiceIcon";
        public const string InvitesIcon = "InvitesIcon";
        public const string QuitIcon = "QuitIcon";
        public const string CameraIcon = "CameraIcon";
        public const string StateActionsIcon = "StateActionsIcon";
        public const string FreePlayModesIcon = "FreePlayModesIcon";
        public const string ArModeIcon = "ArModeIcon";
        public const string StateDetailsIcon = "StateDetailsIcon";
        public const string PartsListIcon = "PartsListIcon";
        public const string SettingsIcon = "SettingsIcon";
        public const string LeafIcon = "LeafIcon";
        public const string MultiplayerSettingsIcon = "MultiplayerSettingsIcon";
    }
}
