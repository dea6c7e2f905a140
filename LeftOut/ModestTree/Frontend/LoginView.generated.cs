/*
 * Declares the UI members of LoginView, which the registry's PopulateView fills in during
 * Construct. The key for each property is its tag string, not its name, and several differ, such
 * as "Username" for UsernameField and "InputClickblocker" for Clickblocker. UiTagRoot marks Root,
 * the control whose RectTransform is MainPanel and whose game object Dispose destroys. Private
 * setters keep code outside the class from reassigning these members.
 */
#pragma warning disable 435

#pragma warning restore 435

namespace ModestTree.Frontend
{
    public partial class LoginView
    {
        [ModestTree.Util.UiTagRoot]
        public ModestTree.Dalrelor.IMgControl Root { get; private set; }

        [ModestTree.Util.UiTag("Status")]
        public ModestTree.Dalrelor.IMgText Status { get; private set; }

        [ModestTree.Util.UiTag("InputClickblocker")]
        public ModestTree.Dalrelor.IMgControl Clickblocker { get; private set; }

        /// <summary>
        /// These colours are Color structs, not controls, so before population they hold the
        /// default zero colour rather than null.
        /// </summary>
        [ModestTree.Util.UiTag("StatusDefaultColor")]
        public UnityEngine.Color StatusDefaultColor { get; private set; }

        [ModestTree.Util.UiTag("StatusErrorColor")]
        public UnityEngine.Color StatusErrorColor { get; private set; }

        [ModestTree.Util.UiTag("Logo")]
        public ModestTree.Dalrelor.IMgImage Logo { get; private set; }

        [ModestTree.Util.UiTag("RememberMeButton")]
        public ModestTree.Dalrelor.IMgButton RememberMeButton { get; private set; }

        [ModestTree.Util.UiTag("RememberMeCheckmark")]
        public ModestTree.Dalrelor.IMgImage RememberMeCheckmark { get; private set; }

        [ModestTree.Util.UiTag("RegisterButton")]
        public ModestTree.Dalrelor.IMgButton RegisterButton { get; private set; }

        [ModestTree.Util.UiTag("ForgotPasswordButton")]
        public ModestTree.Dalrelor.IMgButton ForgotPasswordButton { get; private set; }

        [ModestTree.Util.UiTag("ChangeServerButton")]
        public ModestTree.Dalrelor.IMgButton ChangeServerButton { get; private set; }

        /// <summary>
        /// The tag "Username" binds this field. Renaming the property is harmless, but changing the
        /// tag string changes which element gets bound.
        /// </summary>
        [ModestTree.Util.UiTag("Username")]
        public ModestTree.Dalrelor.IMgInputField UsernameField { get; private set; }

        [ModestTree.Util.UiTag("UsernameBackgroundFocus")]
        public ModestTree.Dalrelor.IMgImage UsernameBackgroundFocus { get; private set; }

        [ModestTree.Util.UiTag("Password")]
        public ModestTree.Dalrelor.IMgInputField PasswordField { get; private set; }

        [ModestTree.Util.UiTag("PasswordBackgroundFocus")]
        public ModestTree.Dalrelor.IMgImage PasswordBackgroundFocus { get; private set; }

        [ModestTree.Util.UiTag("LoginButton")]
        public ModestTree.Dalrelor.IMgButton LoginButton { get; private set; }

        /// <summary>
        /// The tag names a panel that holds both the register and forgot-password controls, even
        /// though the property is called RegisterButtonPanel.
        /// </summary>
        [ModestTree.Util.UiTag("RegisterAndForgotPasswordPanel")]
        public ModestTree.Dalrelor.IMgControl RegisterButtonPanel { get; private set; }

        [ModestTree.Util.UiTag("RememberMeAndQrCodePanel")]
        public ModestTree.Dalrelor.IMgControl RememberMeAndQrCodePanel { get; private set; }

        [ModestTree.Util.UiTag("BackButton")]
        public ModestTree.Dalrelor.IMgButton BackButton { get; private set; }

        /// <summary>
        /// This is the label that DisplayedServerName reads from and writes to.
        /// </summary>
        [ModestTree.Util.UiTag("CurrentApiUrlLabel")]
        public ModestTree.Dalrelor.IMgText CurrentApiUrlLabel { get; private set; }

        [ModestTree.Util.UiTag("CurrentApiUrlImage")]
        public ModestTree.Dalrelor.IMgImage CurrentApiUrlImage { get; private set; }

        [ModestTree.Util.UiTag("ShowPasswordButton")]
        public ModestTree.Dalrelor.IMgButton ShowPasswordButton { get; private set; }

        [ModestTree.Util.UiTag("ForgotPasswordSplit")]
        public ModestTree.Dalrelor.IMgControl Split { get; private set; }

        [ModestTree.Util.UiTag("ForgotPasswordSplit2")]
        public ModestTree.Dalrelor.IMgControl Split2 { get; private set; }

        [ModestTree.Util.UiTag("ScanQrButton")]
        public ModestTree.Dalrelor.IMgButton ScanQrButton { get; private set; }

        /// <summary>
        /// ShowPassword switches these two icons so that only one is visible at a time.
        /// </summary>
        [ModestTree.Util.UiTag("PasswordHideIcon")]
        public ModestTree.Dalrelor.IMgImage PasswordHideIcon { get; private set; }

        [ModestTree.Util.UiTag("PasswordShowIcon")]
        public ModestTree.Dalrelor.IMgImage PasswordShowIcon { get; private set; }
    }
}
