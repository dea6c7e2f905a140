/*
 * Binds four proxy inputs (domain, port, username and password) to an input field, a status
 * component, a border image and a background image each. The binding uses UiTag2 pairs of a field
 * key and a sub-tag key from UiSchema. It also holds a certificate pin toggle, reset and continue
 * buttons, and show/hide password icons. Colors cover the default, focused and error states.
 */
using ModestTree.Dalrelor;
using ModestTree.Util;
using UnityEngine;

namespace ModestTree.Frontend
{
    public class ProxySettingsScreenView : UiView
    {
        /// <summary>
        /// Public, unlike the schema in the avatar view, so code outside this class can use the
        /// same keys.
        /// </summary>
        public static class UiSchema
        {
            public const string Domain = "Domain";
            public const string Port = "Port";
            public const string Username = "Username";
            public const string Password = "Password";

            // Sub tags
            public const string InputField = "InputField";
            public const string FieldBg = "FieldBg";
            public const string FieldBorder = "FieldBorder";
        }

        [UiTagRoot]
        public MgControl Root;

        // Input Fields:
        [UiTag2(UiSchema.Domain, UiSchema.InputField)]
        public MgInputField ProxyDomain;
        /// <summary>
        /// This shares the exact tag pair of ProxyDomain, so both the input and its status
        /// component are tagged InputField; the other three fields repeat this.
        /// </summary>
        [UiTag2(UiSchema.Domain, UiSchema.InputField)]
        public MgControlUserInputStatus ProxyDomainStatus;
        [UiTag2(UiSchema.Domain, UiSchema.FieldBorder)]
        public MgImage DomainBorder;
        [UiTag2(UiSchema.Domain, UiSchema.FieldBg)]
        public MgImage DomainBg;

        [UiTag2(UiSchema.Port, UiSchema.InputField)]
        public MgInputField ProxyPort;
        [UiTag2(UiSchema.Port, UiSchema.InputField)]
        public MgControlUserInputStatus ProxyPortStatus;
        [UiTag2(UiSchema.Port, UiSchema.FieldBorder)]
        public MgImage PortBorder;
        [UiTag2(UiSchema.Port, UiSchema.FieldBg)]
        public MgImage PortBg;

        [UiTag2(UiSchema.Username, UiSchema.InputField)]
        public MgInputField ProxyUsername;
        [UiTag2(UiSchema.Username, UiSchema.InputField)]
        public MgControlUserInputStatus ProxyUsernameStatus;
        [UiTag2(UiSchema.Username, UiSchema.FieldBorder)]
        public MgImage UsernameBorder;
        [UiTag2(UiSchema.Username, UiSchema.FieldBg)]
        public MgImage UsernameBg;

        [UiTag2(UiSchema.Password, UiSchema.InputField)]
        public MgInputField ProxyPassword;
        [UiTag2(UiSchema.Password, UiSchema.InputField)]
        public MgControlUserInputStatus ProxyPasswordStatus;
        [UiTag2(UiSchema.Password, UiSchema.FieldBorder)]
        public MgImage PasswordBorder;
        [UiTag2(UiSchema.Password, UiSchema.FieldBg)]
        public MgImage PasswordBg;


        /// <summary>
        /// From here on, the members carry no UiTag2 pair.
        /// </summary>
        public MgToggle CertificatePinToggle;

        public MgButton ResetServerButton;
        public MgButton ContinueButton;

        public MgButton ShowPasswordButton;
        public MgImage PasswordHideIcon;
        public MgImage PasswordShowIcon;
        public MgImage Logo;

        public Sprite XplorerLogoSprite;

        public Color DefaultBorderColor;
        public Color FocusedBorderColor;
        public Color DefaultBgColor;
        public Color FocusedBgColor;
        public Color StatusDefaultColor;
        public Color StatusErrorColor;
    }
}
