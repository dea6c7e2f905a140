/*
 * Builds and owns the login screen's UI panel. The constructor only stores what dependency
 * injection supplies. Zenject then calls Construct, which creates a UI registry under the given
 * root transform, builds the tagged View from it and sets the starting state of its elements. It
 * then hides the panel and registers this view with LoginController. Show and Hide toggle the root
 * object, and Dispose unregisters from the controller before destroying the panel's root
 * GameObject.
 */
using UnityEngine;
using ModestTree.Dalrelor;
using ModestTree.Util;
using Zenject;

namespace ModestTree.Mellevo.Explorer
{
    public class LoginView : DisposableCollectorBase
    {
        readonly LoginController _controller;
        readonly RectTransform _rootTransform;
        readonly IUiFactory _uiFactory;
        /// <summary>
        /// Assigned in Construct rather than in the constructor, so it is null until injection
        /// finishes; that is why it cannot be readonly.
        /// </summary>
        IUiRegistry _uiRegistry;

        /// <summary>
        /// Panel is null until Construct runs. Show, Hide and Dispose all use it, and only Dispose
        /// checks it for null.
        /// </summary>
        public View Panel { get; private set; }


        public LoginView(
            LoginController controller,
            RectTransform rootTransform,
            IUiFactory uiFactory)
        {
            _controller = controller;
            _rootTransform = rootTransform;
            _uiFactory = uiFactory;
        }

        [Inject]
        public void Construct()
        {
            // The registry is rooted at the injected transform, so every view created from it is
            // placed under that transform.
            _uiRegistry = _uiFactory.Create(_rootTransform.transform);

            Panel = _uiRegistry.CreateView<View>();
            Panel.Root.RectTransform.FillToParent();

            Panel.Logo.Sprite = _uiRegistry.Get<Sprite>("XplorerLogo");

            // Starting state: the input click blocker and both field focus backgrounds are hidden,
            // while the Fmod logo is shown.
            Panel.Clickblocker.gameObject.SetActive(false);
            // Masks the characters typed into the password field.
            Panel.PasswordField.ContentType = ModestTree.Dalrelor.Unity.InputField.ContentTypes.SecurePassword;
            Panel.UsernameBackgroundFocus.gameObject.SetActive(false);
            Panel.PasswordBackgroundFocus.gameObject.SetActive(false);
            Panel.FmodLogo.gameObject.SetActive(true);
            // Hiding before registering means the controller first receives the view hidden, and
            // Show is left to it.
            Hide();
            _controller.RegisterView(this);
        }
        public override void Dispose()
        {
            // Unregister first so the controller stops calling into a view whose panel is about to
            // be destroyed.
            _controller.UnregisterView(this);

            // Panel is null if Construct never ran. The cast to UnityEngine.Object uses Unity's
            // overloaded equality, which also reports an already destroyed root as null, so
            // Destroy is skipped in that case.
            if (Panel != null && (Panel.Root as Object) != null)
            {
                Object.Destroy(Panel.Root.gameObject);
            }
            base.Dispose();
        }
        public void Show()
        {
            Panel.Root.gameObject.SetActive(true);
        }
        public void Hide()
        {
            Panel.Root.gameObject.SetActive(false);
        }


        /// <summary>
        /// Each property is bound to the UI element or value carrying the named tag, and UiTagRoot
        /// marks the panel's root control. The status and text colors are read from the layout as
        /// tagged values, the same way as the controls.
        /// </summary>
        public class View
        {
            [UiTagRoot]
            public IMgControl Root { get; private set; }

            [UiTag("Status")]
            public IMgText Status { get; private set; }
            [UiTag("InputClickblocker")]
            public IMgImage Clickblocker { get; private set; }
            [UiTag("StatusDefaultColor")]
            public Color StatusDefaultColor { get; private set; }
            [UiTag("StatusErrorColor")]
            public Color StatusErrorColor { get; private set; }
            [UiTag("DisabledTextColor")]
            public Color DisabledTextColor { get; private set; }
            [UiTag("Logo")]
            public IMgImage Logo { get; private set; }
            [UiTag("RememberMeButton")]
            public IMgButton RememberMeButton { get; private set; }
            [UiTag("RememberMeCheckmark")]
            public IMgImage RememberMeCheckmark { get; private set; }
            [UiTag("RegisterButton")]
            public IMgButton RegisterButton { get; private set; }
            [UiTag("ForgotPasswordButton")]
            public IMgButton ForgotPasswordButton { get; private set; }
            [UiTag("ChangeServerButton")]
            public IMgButton ChangeServerButton { get; private set; }
            [UiTag("Username")]
            public IMgInputField UsernameField { get; private set; }
            [UiTag("UsernameBackgroundFocus")]
            public IMgImage UsernameBackgroundFocus { get; private set; }
            [UiTag("Password")]
            public IMgInputField PasswordField { get; private set; }
            [UiTag("PasswordBackgroundFocus")]
            public IMgImage PasswordBackgroundFocus { get; private set; }
            [UiTag("LoginButton")]
            public IMgButton LoginButton { get; private set; }
            [UiTag("BackButton")]
            public IMgButton BackButton { get; private set; }
            [UiTag("CurrentApiUrlLabel")]
            public IMgText CurrentApiUrlLabel { get; private set; }
            [UiTag("CurrentApiUrlImage")]
            public IMgImage CurrentApiUrlImage { get; private set; }
            [UiTag("ShowPasswordButton")]
            public IMgButton ShowPasswordButton { get; private set; }
            [UiTag("ForgotPasswordSplit")]
            public IMgControl Split { get; private set; }
            [UiTag("ForgotPasswordSplit2")]
            public IMgControl Split2 { get; private set; }

            [UiTag("ScanQrButton")]
            public IMgButton ScanQrButton { get; private set; }
            [UiTag("ScanQrCode")]
            public IMgText ScanQrButtonText { get; private set; }
            [UiTag("QrCodeIcon")]
            public IMgImage ScanQrButtonIcon { get; private set; }
            [UiTag("PasswordHideIcon")]
            public IMgImage PasswordHideIcon { get; private set; }
            [UiTag("PasswordShowIcon")]
            public IMgImage PasswordShowIcon { get; private set; }

            [UiTag("FmodLogo")]
            public IMgImage FmodLogo { get; private set; }
        }

        /// <summary>
        /// Zenject factory whose RectTransform argument becomes the constructor's rootTransform.
        /// </summary>
        public class Factory : PlaceholderFactory<RectTransform, LoginView> { }
    }
}
