/*
 * Names six sprite entries for the profile dropdown. Four of them match its option buttons, and
 * two, ViewProfileSprite and OfflineModeSprite, have no matching button name in ProfileDropdown.
 */
namespace ModestTree.UiSchema.ProfileDropdown
{
    public static class ProfileDropdownSprites
    {
        public const string  GlobalId =  "ProfileDropdownSprites";
        public const string  UiKey =  "ProfileDropdown@ProfileDropdownSprites";
        public const string  BackToLobbySprite =  "BackToLobbySprite";
        public const string  RefreshTasksSprite =  "RefreshTasksSprite";
        public const string  SignoutSprite =  "SignoutSprite";
        public const string  SettingsSprite =  "SettingsSprite";
        public const string  ViewProfileSprite =  "ViewProfileSprite";
        public const string  OfflineModeSprite =  "OfflineModeSprite";

    }
}
