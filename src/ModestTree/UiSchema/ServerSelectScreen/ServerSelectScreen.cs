/*
 * Const strings for the ServerSelectScreen entry, with key ServerSelectScreen@ServerSelectScreen.
 * Entry values equal their identifiers, so a name can be searched for as either. The url, api and
 * port fields each come as a Panel, Field and Border triple, and the color and sprite names near
 * the top stand apart from those parts.
 */
namespace ModestTree.UiSchema.ServerSelectScreen
{
    public static class ServerSelectScreen
    {
        public const string GlobalId = "ServerSelectScreen";
        public const string UiKey = "ServerSelectScreen@ServerSelectScreen";
        public const string DefaultBorderColor = "DefaultBorderColor";
        public const string FocusedBorderColor = "FocusedBorderColor";
        public const string StatusDefaultColor = "StatusDefaultColor";
        public const string StatusErrorColor = "StatusErrorColor";
        public const string NoInternetSprite = "NoInternetSprite";
        public const string UnsecureConnectionSprite = "UnsecureConnectionSprite";
        public const string SecureConnectionSprite = "SecureConnectionSprite";
        public const string Status = "Status";
        /// <summary>
        /// Four differently named logo entries come before the plain Logo entry; each is its own
        /// value.
        /// </summary>
        public const string TechCompanionLogo = "TechCompanionLogo";
        public const string XplorerLogo = "XplorerLogo";
        public const string BarcLogo = "BarcLogo";
        public const string EditorLogo = "EditorLogo";
        public const string Logo = "Logo";
        public const string ServerUrlPanel = "ServerUrlPanel";
        public const string ServerStatusImage = "ServerStatusImage";
        public const string ServerUrlField = "ServerUrlField";
        public const string ServerUrlBorder = "ServerUrlBorder";
        public const string ServerApiPanel = "ServerApiPanel";
        public const string ServerApiField = "ServerApiField";
        public const string ServerApiBorder = "ServerApiBorder";
        public const string ServerPortPanel = "ServerPortPanel";
        public const string ServerPortField = "ServerPortField";
        public const string ServerPortBorder = "ServerPortBorder";
        public const string ExpandFieldButton = "ExpandFieldButton";
        public const string ExpandFieldIcon = "ExpandFieldIcon";
        /// <summary>
        /// DefaultColors, SelectedColors, DefaultIconColor and SelectedIconColor repeat, with equal
        /// values, names that NavButton in SettingsNavBar also declares.
        /// </summary>
        public const string DefaultColors = "DefaultColors";
        public const string SelectedColors = "SelectedColors";
        public const string DefaultIconColor = "DefaultIconColor";
        public const string SelectedIconColor = "SelectedIconColor";
        /// <summary>
        /// OptionsPosition1Panel and OptionsPosition2Panel are separate entries; ContinueButton
        /// through VersionInfo sit between them in declaration order.
        /// </summary>
        public const string OptionsPosition1Panel = "OptionsPosition1Panel";
        public const string OptionsPanel = "OptionsPanel";
        public const string ContinueButton = "ContinueButton";
        public const string ResetServerButton = "ResetServerButton";
        public const string VersionInfo = "VersionInfo";
        public const string OptionsPosition2Panel = "OptionsPosition2Panel";
        public const string ProxyButton = "ProxyButton";
    }
}
