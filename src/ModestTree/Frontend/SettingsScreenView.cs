/*
 * Collects the controls of a settings screen grouped into panels. These cover server name and URL
 * with connect and reset buttons, and proxy fields with status components plus verify and reset
 * buttons. Automatic VR detection and VR mode toggles are each built from a button and a check
 * control. There is also a language dropdown, an account deletion button, version texts and a log
 * button.
 */
using ModestTree.Dalrelor;
using ModestTree.Util;
using UnityEngine;

namespace ModestTree.Frontend
{
    public class SettingsScreenView : UiView
    {
        /// <summary>
        /// Static and not readonly, so a single value is shared by every instance and can be
        /// reassigned; it is 0.84 gray at full opacity.
        /// </summary>
        public static Color NormalButtonColor = new Color(0.84f, 0.84f, 0.84f, 1f);
        /// <summary>
        /// A 0.8 gray at 0.3 alpha: close to NormalButtonColor in shade but mostly transparent.
        /// </summary>
        public static Color DisabledButtonColor = new Color(0.8f, 0.8f, 0.8f, 0.3f);

        [UiTagRoot]
        public MgControl Root;
        public MgButton InfoButton;
        public MgControl ServerPanel;
        public MgInputField ServerNameField;
        public MgInputField ServerUrlField;
        public MgControl ServerButtonsPanel;
        public MgButton ConnectToServerButton;
        public MgButton ResetSavedUrlButton;

        public MgControl ProxyPanel;
        public MgInputField ProxyDomainField;
        public MgInputField ProxyPortField;
        public MgInputField ProxyUsernameField;
        public MgInputField ProxyPasswordField;
        public MgToggle CertificatePinToggle;
        /// <summary>
        /// Unlike the proxy settings screen, these status fields are untagged and declared apart
        /// from their input fields.
        /// </summary>
        public MgControlUserInputStatus ProxyDomainStatus;
        public MgControlUserInputStatus ProxyPortStatus;
        public MgControlUserInputStatus ProxyUsernameStatus;
        public MgControlUserInputStatus ProxyPasswordStatus;
        public MgButton VerifyProxyButton;
        public MgButton ResetProxyButton;

        public MgControl AutoDetectVrPanel;
        public MgButton AutoDetectVrToggleButton;
        public MgControl AutoDetectVrToggleCheck;

        public MgControl VrModePanel;
        public MgButton VrToggleButton;
        public MgControl VrToggleCheck;


        public MgControl DefaultLanguagePanel;
        public MgDropdown LanguageDropdown;

        public MgControl AccountDeletionPanel;
        public MgButton AccountDeletionButton;

        public MgControl SuiteVersionPanel;
        public MgText SuiteVersionText;

        public MgControl AppVersionPanel;
        public MgText AppVersionText;

        public MgButton LogButton;
    }
}
