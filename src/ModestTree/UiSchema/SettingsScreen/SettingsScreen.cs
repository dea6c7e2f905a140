/*
 * Const strings naming the SettingsScreen entry and its parts, keyed
 * SettingsScreen@SettingsScreen. Each value repeats its identifier. Because consts are compiled
 * into callers, a changed value reaches other assemblies only after they are rebuilt. The parts
 * fall into server, user, account deletion, proxy, version and log groups, each opened by a Panel
 * name.
 */
namespace ModestTree.UiSchema.SettingsScreen
{
    public static class SettingsScreen
    {
        public const string GlobalId = "SettingsScreen";
        public const string UiKey = "SettingsScreen@SettingsScreen";
        public const string ServerSettingsPanel = "ServerSettingsPanel";
        public const string ServerPanel = "ServerPanel";
        public const string ServerNameField = "ServerNameField";
        /// <summary>
        /// ServerURLPanel capitalizes URL while ServerUrlField below does not; the values keep
        /// those exact casings.
        /// </summary>
        public const string ServerURLPanel = "ServerURLPanel";
        public const string ServerUrlField = "ServerUrlField";
        public const string ServerButtonsPanel = "ServerButtonsPanel";
        public const string ConnectToServerButton = "ConnectToServerButton";
        public const string ResetSavedUrlButton = "ResetSavedUrlButton";
        public const string UserSettingsPanel = "UserSettingsPanel";
        public const string DefaultLanguagePanel = "DefaultLanguagePanel";
        public const string LanguageDropDown = "LanguageDropDown";
        public const string AutoDetectVrPanel = "AutoDetectVrPanel";
        /// <summary>
        /// The auto-detect row and the VR mode row each have a ToggleButton name and a ToggleCheck
        /// name.
        /// </summary>
        public const string AutoDetectVrToggleButton = "AutoDetectVrToggleButton";
        public const string AutoDetectVrToggleCheck = "AutoDetectVrToggleCheck";
        public const string VrModePanel = "VrModePanel";
        public const string VrToggleButton = "VrToggleButton";
        public const string VrToggleCheck = "VrToggleCheck";
        public const string RememberMeCheckmark = "RememberMeCheckmark";
        public const string AccountDeletionPanel = "AccountDeletionPanel";
        public const string AccountDeletionButton = "AccountDeletionButton";
        public const string ProxySettingsPanel = "ProxySettingsPanel";
        public const string InfoButton = "InfoButton";
        public const string ProxyPanel = "ProxyPanel";
        /// <summary>
        /// The four proxy rows (domain, port, username, password) each pair a Panel name with a
        /// Field name; VerifyProxyButton and ResetProxyButton follow ProxyButtonsPanel.
        /// </summary>
        public const string ProxyDomainPanel = "ProxyDomainPanel";
        public const string ProxyDomainField = "ProxyDomainField";
        public const string ProxyPortPanel = "ProxyPortPanel";
        public const string ProxyPortField = "ProxyPortField";
        public const string ProxyUsernamePanel = "ProxyUsernamePanel";
        public const string ProxyUsernameField = "ProxyUsernameField";
        public const string ProxyPasswordPanel = "ProxyPasswordPanel";
        public const string ProxyPasswordField = "ProxyPasswordField";
        public const string ProxyButtonsPanel = "ProxyButtonsPanel";
        public const string VerifyProxyButton = "VerifyProxyButton";
        public const string ResetProxyButton = "ResetProxyButton";
        /// <summary>
        /// The suite version and the app version each get a Panel name and a Text name.
        /// </summary>
        public const string SuiteVersionPanel = "SuiteVersionPanel";
        public const string SuiteVersionText = "SuiteVersionText";
        public const string AppVersionPanel = "AppVersionPanel";
        public const string AppVersionText = "AppVersionText";
        public const string LogButtonPanel = "LogButtonPanel";
        public const string LogButton = "LogButton";
    }
}
