/*
 * Builds the account registration screen from a UI prefab spawned under the root transform passed
 * in, and shows, hides and resets it. Construct runs after the constructor through Zenject
 * injection. It stretches the panel to its parent and copies the prefab's colors into static
 * fields. It then wraps each of the four inputs, with its border, background and error text, in a
 * RegisterField, hides the panel and registers the view with the controller. Show reactivates the
 * panel and resets every field's colors, text and error state. Dispose unregisters the view and
 * destroys the spawned root object.
 */
using UnityEngine;
using UnityEngine.UI;
using ModestTree.Mellevo.Explorer;
using ModestTree.Dalrelor;
using ModestTree.Dalrelor.Unity;
using ModestTree.Util;
using Zenject;
using ModestTree.Frontend;

namespace ModestTree.Mellevo.Explorer
{
    public class AccountRegistrationView : DisposableCollectorBase
    {
        /// <summary>
        /// These colors are static, so every view and caller shares them. They hold default(Color)
        /// until a Construct runs, and each later Construct overwrites them with its own panel's
        /// values.
        /// </summary>
        public static Color StatusErrorColor;
        public static Color StatusDefaultColor;

        readonly AccountRegistrationController _controller;
        readonly RectTransform _rootTransform;
        readonly IUiPrefabFactory _uiFactory;

        /// <summary>
        /// Panel and the four fields stay null until Construct runs, so Show, Hide and ClearFields
        /// throw if they are called before injection.
        /// </summary>
        public AccountRegisterScreenView Panel { get; private set; }

        public RegisterField FullNameField { get; private set; }
        public RegisterField EmailField { get; private set; }
        public RegisterField UsernameField { get; private set; }
        public RegisterField PasswordField { get; private set; }

        public AccountRegistrationView(
            AccountRegistrationController controller,
            RectTransform rootTransform,
            IUiPrefabFactory uiFactory)
        {
            _controller = controller;
            _rootTransform = rootTransform;
            _uiFactory = uiFactory;
        }

        [Inject]
        public void Construct()
        {
            Panel = _uiFactory.Spawn<AccountRegisterScreenView>(_rootTransform.transform);

            Panel.Root.RectTransform.FillToParent();

            Panel.LogoImage.Sprite = Panel.XplorerLogoSprite;
            // The password input is masked here, and Show applies the same content type again each
            // time the panel opens.
            Panel.PasswordField.ContentType = InputField.ContentTypes.WebPassword;
            Panel.ReturnButton.GetComponentInChildren<IMgText>().Text = "Return to Login Screen";
            Panel.FmodLogo.gameObject.SetActive(false);

            StatusErrorColor = Panel.StatusErrorColor;
            StatusDefaultColor = Panel.StatusDefaultColor;

            // The RegisterField colors must be copied before any field's IsInvalid is set, because
            // that setter paints the border from these statics.
            RegisterField.ErrorBorderColor = Panel.ErrorBorderColor;
            RegisterField.DefaultBorderColor = Panel.DefaultBorderColor;
            RegisterField.DefaultBackgroundColor = Panel.DefaultBgColor;
            RegisterField.FocusBorderColor = Panel.FocusedBorderColor;
            RegisterField.FocusBackgroundColor = Panel.FocusedBgColor;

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

            // Only the full-name background is painted here; Show later resets all four
            // backgrounds to DefaultBackgroundColor.
            FullNameField.FieldBackground.Color = Panel.DefaultBgColor;

            // The panel starts inactive and becomes visible only through Show.
            Hide();

            // From here on the controller holds a reference to this view, and Dispose removes it
            // again.
            _controller.RegisterView(this);
        }

        public override void Dispose()
        {
            _controller.UnregisterView(this);

            // The null checks let Dispose run even when Construct never spawned the panel, or when
            // the root object has already been destroyed, since Unity reports destroyed objects as
            // equal to null.
            if (Panel != null && Panel.Root != null)
            {
                GameObject.Destroy(Panel.Root.gameObject);
            }

            base.Dispose();
        }

        /// <summary>
        /// Reopening always starts from a blank form: the panel is made visible, the borders and
        /// backgrounds go back to their defaults, and the inputs and error texts are emptied.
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

            // ClearFields also calls ClearErrors, whose IsInvalid setter repaints each border with
            // DefaultBorderColor a second time.
            ClearFields();

            Panel.PasswordField.ContentType = InputField.ContentTypes.WebPassword;
        }

        public void Hide()
        {
            Panel.Root.gameObject.SetActive(false);
        }

        public void ClearFields()
        {
            FullNameField.InputField.Text = string.Empty;
            EmailField.InputField.Text = string.Empty;
            UsernameField.InputField.Text = string.Empty;
            PasswordField.InputField.Text = string.Empty;

            ClearErrors();
        }

        /// <summary>
        /// Setting IsInvalid to false is not only a flag: through its setter it also paints each
        /// field's border with DefaultBorderColor.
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
        /// Zenject fills the constructor's rootTransform parameter from this factory's
        /// RectTransform argument, and it resolves the controller and the UI factory from the
        /// container.
        /// </summary>
        public class Factory : PlaceholderFactory<RectTransform, AccountRegistrationView>
        {
        }

        /// <summary>
        /// Groups one input with its border, background and error text. The color palette is static
        /// and shared by every field, and Construct sets it from the panel.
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

            bool _isRequired;
            bool _isInvalid;

            /// <summary>
            /// The setter stores the flag and repaints the border at once: the error color when
            /// invalid, the default otherwise. FieldBorder must therefore be assigned before this
            /// property is set.
            /// </summary>
            public bool IsInvalid
            {
                get { return _isInvalid; }
                set
                {
                    _isInvalid = value;
                    FieldBorder.Color = _isInvalid ? ErrorBorderColor : DefaultBorderColor;
                }
            }

            /// <summary>
            /// A required field hides its OptionalLabel and an optional one shows it. None of the
            /// four fields built in Construct assigns OptionalLabel, so for them this setter only
            /// stores the flag.
            /// </summary>
            public bool IsRequired
            {
                get { return _isRequired; }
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
