/*
 * Names the profile dropdown's user info block with an image letter, an image, names and an id. A
 * full options area follows with back-to-lobby, refresh, sign-out and settings buttons, each
 * paired with an icon and text, and then a background.
 */
namespace ModestTree.UiSchema.ProfileDropdown
{
    public static class ProfileDropdown
    {
        public const string  GlobalId =  "ProfileDropdown";
        public const string  UiKey =  "ProfileDropdown@ProfileDropdown";
        public const string  UserInfo =  "UserInfo";
        public const string  UserImageLetter =  "UserImageLetter";
        public const string  UserImage =  "UserImage";
        public const string  UserNameBig =  "UserNameBig";
        public const string  UserName =  "UserName";
        public const string  UserId =  "UserId";
        public const string  FullProfileOptions =  "FullProfileOptions";
        /// <summary>
        /// Each option button has one icon name and one text name, such as BackToLobbyButton with
        /// BackToLobbyIcon and BackToLobbyText. The icon and text for WebrtcSettingsButton drop the
        /// Webrtc prefix.
        /// </summary>
        public const string  BackToLobbyButton =  "BackToLobbyButton";
        public const string  BackToLobbyIcon =  "BackToLobbyIcon";
        public const string  BackToLobbyText =  "BackToLobbyText";
        public const string  RefreshButton =  "RefreshButton";
        public const string  RefreshTasksIcon =  "RefreshTasksIcon";
        public const string  RefreshTasksText =  "RefreshTasksText";
        public const string  SignOutButton =  "SignOutButton";
        public const string  SignoutIcon =  "SignoutIcon";
        public const string  SignoutText =  "SignoutText";
        public const string  WebrtcSettingsButton =  "WebrtcSettingsButton";
        public const string  SettingsIcon =  "SettingsIcon";
        public const string  SettingsText =  "SettingsText";
        public const string  Background =  "Background";

    }
}
