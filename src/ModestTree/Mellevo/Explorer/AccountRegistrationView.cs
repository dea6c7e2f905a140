/*
 * Builds the account registration screen from a UI layout and exposes its four inputs as
 * RegisterField wrappers for AccountRegistrationController. Construct, which Zenject runs after
 * the constructor, creates the view under the given root. It copies colours from the layout into
 * static fields shared by all instances, hides the panel and registers the view with the
 * controller. Dispose unregisters the view and destroys its GameObject. Show resets colours, text
 * and errors and restores password masking each time the screen appears.
 */
using ModestTree.Dalrelor;
using Mgui = ModestTree.Dalrelor;
using ModestTree.Util;
using UnityEngine;
using Zenject;

namespace ModestTree.Mellevo.Explorer
{
    public class AccountRegistrationView : DisposableCollectorBase
    {
        /// <summary>
        /// Static, so the colours from the most recently constructed view apply everywhere they are
        /// read.
        /// </summary>
        public static Color StatusErrorColor;
        public static Color StatusDefaultColor;

        private readonly AccountRegistrationController _controller;
        private readonly RectTransform _rootTransform;
        private readonly IUiFactory _uiFactory;
        private IUiRegistry _uiRegistry;
        
        public View Panel { get; private set; }
        public RegisterField FullNameField { get; private set; }
        public RegisterField EmailField { get; private set; }
        public RegisterField UsernameField { get; private set; }
        public RegisterField PasswordField { get; private set; }

        public AccountRegistrationView(
            AccountRegistrationController controller,
            RectTransform rootTransform,
            IUiFactory uiFactory)
        {
            _controller = controller;
            _rootTransform = rootTransform;
            _uiFactory = uiFactory;
        }

        /// <summary>
        /// Zenject calls this after construction because of [Inject]; Show, Hide and the field
        /// properties fail until it has run.
        /// </summary>
        [Inject]
        public void Construct()
        {
            _uiRegistry = _uiFactory.Create(_rootTransform.transform);

            Panel = _uiRegistry.CreateView<View>();
            Panel.Root.RectTransform.FillToParent();

            Panel.LogoImage.Sprite = _uiRegistry.Get<Sprite>("XplorerLogo");
            // Set again in Show, so each showing starts masked whatever the content type became in
            // between.
            Panel.PasswordField.ContentType = Mgui.Unity.InputField.ContentTypes.Password;
            Panel.ReturnButton.GetComponentInChildren<IMgText>(false).Text = "Return to Login Screen";
            // One logo image in the layout is hidden on this screen.
            Panel.FmodLogo.gameObject.SetActive(false);

            StatusErrorColor = Panel.StatusErrorColor;
            StatusDefaultColor = Panel.StatusDefaultColor;

            // Shared statics read by every RegisterField's IsInvalid setter, so they must be set
            // before any field is validated.
            RegisterField.ErrorBorderColor = Panel.ErrorBorderColor;
            RegisterField.DefaultBorderColor = Panel.DefaultBorderColor;
            RegisterField.DefaultBackgroundColor = Panel.DefaultBgColor;
            RegisterField.FocusBorderColor = Panel.FocusedBorderColor;
            RegisterField.FocusBackgroundColor = Panel.FocusedBgColor;

            // Each wrapper pairs an input with its border, background and error text;
            // OptionalLabel stays null, so IsRequired only stores its value.
            FullNameField = new RegisterField
            {
                InputField = Panel.FullNameField,
                FieldBorder = Panel.FullNameFieldBorder,
                FieldBackground = Panel.FullNameFieldBg,
                ErrorText = Panel.FullNameErrorText
            };

            EmailField = new RegisterField
            {
                InputField = Panel.EmailField,
                FieldBorder = Panel.EmailFieldBorder,
                FieldBackground = Panel.EmailFieldBg,
                ErrorText = Panel.EmailErrorText
            };

            UsernameField = new RegisterField
            {
                InputField = Panel.UsernameField,
                FieldBorder = Panel.UsernameFieldBorder,
                FieldBackground = Panel.UsernameFieldBg,
                ErrorText = Panel.UsernameErrorText
            };

            PasswordField = new RegisterField
            {
                InputField = Panel.PasswordField,
                FieldBorder = Panel.PasswordFieldBorder,
                FieldBackground = Panel.PasswordFieldBg,
                ErrorText = Panel.PasswordErrorText
            };


            // Only the full-name background is set here; Show sets all four backgrounds each time.
            FullNameField.FieldBackground.Color = Panel.DefaultBgColor;

            Hide();

            // Registered last, so the controller only ever receives a fully built, hidden view.
            _controller.RegisterView(this);
        }

        public override void Dispose()
        {
            _controller.UnregisterView(this);

            // Because Object here is UnityEngine.Object, this null check also treats an already
            // destroyed root as null and skips destroying it.
            if (Panel != null && (Panel.Root as Object) != null)
            {
                GameObject.Destroy(Panel.Root.gameObject);
            }

            base.Dispose();
        }

        /// <summary>
        /// Colours are set before ClearFields; ClearErrors inside it then sets IsInvalid to false,
        /// which applies DefaultBorderColor again to each border.
        /// </summary>
        public void Show()
        {
            Panel.Root.gameObject.SetActive(true);
            FullNameField.FieldBorder.Color = RegisterField.DefaultBorderColor;
            FullNameField.FieldBackground.Color = RegisterField.DefaultBackgroundColor;
            EmailField.FieldBorder.Color = RegisterField.DefaultBorderColor;
            EmailField.FieldBackground.Color = RegisterField.DefaultBackgroundColor;
            UsernameField.FieldBorder.Color = RegisterField.DefaultBorderColor;
            UsernameField.FieldBackground.Color = RegisterField.DefaultBackgroundColor;
            PasswordField.FieldBorder.Color = RegisterField.DefaultBorderColor;
            PasswordField.FieldBackground.Color = RegisterField.DefaultBackgroundColor;
            ClearFields();
            Panel.PasswordField.ContentType = Mgui.Unity.InputField.ContentTypes.Password;
        }

        public void Hide()
        {
            Panel.Root.gameObject.SetActive(false);
        }

        /// <summary>
        /// Clears the text first and then the errors, leaving every field empty and valid.
        /// </summary>
        public void ClearFields()
        {
            FullNameField.InputField.Text = string.Empty;
            EmailField.InputField.Text = string.Empty;
            UsernameField.InputField.Text = string.Empty;
            PasswordField.InputField.Text = string.Empty;
            ClearErrors();
        }

        /// <summary>
        /// Setting IsInvalid to false also resets each border through the property setter.
        /// </summary>
        public void ClearErrors()
        {
            FullNameField.ErrorText.Text = string.Empty;
            FullNameField.IsInvalid = false;
            EmailField.ErrorText.Text = string.Empty;
            EmailField.IsInvalid = false;
            UsernameField.ErrorText.Text = string.Empty;
            UsernameField.IsInvalid = false;
            PasswordField.ErrorText.Text = string.Empty;
            PasswordField.IsInvalid = false;
        }

        /// <summary>
        /// Bound by _uiRegistry.CreateView from the layout. Each property names its layout element
        /// by tag, and the colour properties carry colours defined in the layout rather than
        /// controls.
        /// </summary>
        public class View
        {
            [UiTagRoot]
            public IMgControl Root { get; private set; }

            [UiTag("Logo")]
            public IMgImage LogoImage { get; private set; }

            [UiTag("DefaultBorderColor")]
            public Color DefaultBorderColor { get; private set; }

            [UiTag("FocusedBorderColor")]
            public Color FocusedBorderColor { get; private set; }

            [UiTag("ErrorBorderColor")]
            public Color ErrorBorderColor { get; private set; }

            [UiTag("DefaultBgColor")]
            public Color DefaultBgColor { get; private set; }

            [UiTag("FocusedBgColor")]
            public Color FocusedBgColor { get; private set; }

            [UiTag("Status")]
            public IMgText Status { get; private set; }

            [UiTag("StatusDefaultColor")]
            public Color StatusDefaultColor { get; private set; }

            [UiTag("StatusErrorColor")]
            public Color StatusErrorColor { get; private set; }

            [UiTag("PrivacyPolicyButton")]
            public IMgButton PrivacyPolicyButton { get; private set; }

            [UiTag("RegisterButton")]
            public IMgButton RegisterButton { get; private set; }

            [UiTag("ReturnButton")]
            public IMgButton ReturnButton { get; private set; }

            [UiTag("ShowPasswordButton")]
            public IMgButton ShowPasswordButton { get; private set; }

            [UiTag("PasswordHideIcon")]
            public IMgImage PasswordHideIcon { get; private set; }

            [UiTag("PasswordShowIcon")]
            public IMgImage PasswordShowIcon { get; private set; }

            [UiTag("FieldsPanel")]
            public IMgControl FieldsPanel { get; private set; }

            [UiTag("FullName")]
            public IMgInputField FullNameField { get; private set; }

            [UiTag("FullNameFieldBorder")]
            public IMgImage FullNameFieldBorder { get; private set; }

            [UiTag("FullNameFieldBg")]
            public IMgImage FullNameFieldBg { get; private set; }

            [UiTag("FullNameErrorText")]
            public IMgText FullNameErrorText { get; private set; }

            [UiTag("Email")]
            public IMgInputField EmailField { get; private set; }

            [UiTag("EmailFieldBorder")]
            public IMgImage EmailFieldBorder { get; private set; }

            [UiTag("EmailFieldBg")]
            public IMgImage EmailFieldBg { get; private set; }

            [UiTag("EmailErrorText")]
            public IMgText EmailErrorText { get; private set; }

            [UiTag("Username")]
            public IMgInputField UsernameField { get; private set; }

            [UiTag("UsernameFieldBorder")]
            public IMgImage UsernameFieldBorder { get; private set; }

            [UiTag("UsernameFieldBg")]
            public IMgImage UsernameFieldBg { get; private set; }

            [UiTag("UsernameErrorText")]
            public IMgText UsernameErrorText { get; private set; }

            [UiTag("Password")]
            public IMgInputField PasswordField { get; private set; }

            [UiTag("PasswordFieldBorder")]
            public IMgImage PasswordFieldBorder { get; private set; }

            [UiTag("PasswordFieldBg")]
            public IMgImage PasswordFieldBg { get; private set; }

            [UiTag("PasswordErrorText")]
            public IMgText PasswordErrorText { get; private set; }

            [UiTag("FmodLogo")]
            public IMgImage FmodLogo { get; private set; }
        }

        /// <summary>
        /// Zenject factory whose Create takes the RectTransform to build under and returns a new
        /// view.
        /// </summary>
        public class Factory : PlaceholderFactory<RectTransform, AccountRegistrationView>
        {
        }

        /// <summary>
        /// One registration input together with the images and texts that show its state; its
        /// colours are static and are set by Construct.
        /// </summary>
        public class RegisterField
        {
            public static Color ErrorBorderColor;
            public static Color DefaultBorderColor;
            public static Color DefaultBackgroundColor;
            public static Color FocusBorderColor;
            public static Color FocusBackgroundColor;

            public IMgImage FieldBorder;
            public IMgImage FieldBackground;
            public IMgText ErrorText;
            public IMgText OptionalLabel;
            public IMgInputField InputField;

            private bool _isRequired;
            private bool _isInvalid;

            /// <summary>
            /// The setter recolours the border immediately, so FieldBorder must be assigned before
            /// this is first set.
            /// </summary>
            public bool IsInvalid
            {
                get => _isInvalid;
                set
                {
                    _isInvalid = value;
                    FieldBorder.Color = _isInvalid ? ErrorBorderColor : DefaultBorderColor;
                }
            }

            /// <summary>
            /// The optional label shows only while the field is not required; without a label, only
            /// the flag changes.
            /// </summary>
            public bool IsRequired
            {
                get => _isRequired;
                set
                {
                    _isRequired = value;
                    if (OptionalLabel != null)
                    {
                        OptionalLabel.gameObject.SetActive(!_isRequired);
                    }
                }
            }
        }
    }
}
