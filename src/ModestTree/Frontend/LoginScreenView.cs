/*
 * Lists the controls of a login screen: username and password fields with focus backgrounds, and a
 * remember-me choice built from a button and a checkmark image. There are buttons for login, back,
 * registration, password recovery, server change, showing the password and QR scanning. Status and
 * disabled colors and a logo sprite are held as plain values.
 */
using ModestTree.Dalrelor;
using ModestTree.Util;
using UnityEngine;

namespace ModestTree.Frontend
{
    public class LoginScreenView : UiView
    {
        [UiTagRoot]
        public MgControl Root;

        /// <summary>
        /// Several members here have a tag that differs from the field name, such as UsernameField
        /// tagged Username and Split tagged ForgotPasswordSplit.
        /// </summary>
        [UiTag("InputClickblocker")]
        public MgImage Clickblocker;
        public MgText Status;

        public MgImage Logo;

        public MgButton RememberMeButton;
        public MgImage RememberMeCheckmark;

        public MgButton RegisterButton;
        public MgButton ForgotPasswordButton;
        public MgButton ChangeServerButton;
        [UiTag("Username")]
        public MgInputField UsernameField;
        public MgImage UsernameBackgroundFocus;
        [UiTag("Password")]
        public MgInputField PasswordField;
        public MgImage PasswordBackgroundFocus;
        public MgButton LoginButton;
        public MgButton BackButton;

        public MgText CurrentApiUrlLabel;
        public MgImage CurrentApiUrlImage;

        public MgButton ShowPasswordButton;

        [UiTag("ForgotPasswordSplit")]
        public MgControl Split;
        [UiTag("ForgotPasswordSplit2")]
        public MgControl Split2;
        public MgButton ScanQrButton;
        [UiTag("ScanQrCode")]
        public MgText ScanQrButtonText;
        [UiTag("QrCodeIcon")]
        public MgImage ScanQrButtonIcon;

        /// <summary>
        /// Two separate images for the hidden and shown password states sit beside the single
        /// ShowPasswordButton.
        /// </summary>
        public MgImage PasswordHideIcon;
        public MgImage PasswordShowIcon;
        public MgImage FmodLogo;

        /// <summary>
        /// These colors and the sprite below are plain values rather than UI elements, and none of
        /// them carries a tag.
        /// </summary>
        public Color StatusDefaultColor;
        public Color StatusErrorColor;
        public Color DisabledTextColor;

        public Sprite XplorerLogoSprite;
    }
}
