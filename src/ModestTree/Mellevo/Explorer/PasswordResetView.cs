/*
 * Shows the password-reset screen, built from a UI registry under a given root transform. Zenject
 * runs Construct after the constructor. Construct builds the panel, sets the email field's default
 * colors and the return button label, hides the screen and only then registers with
 * PasswordResetController. Dispose unregisters and destroys the panel's game object. Show and Hide
 * only toggle the root, and Show also clears the email field.
 */
using ModestTree.Util;
using UnityEngine;
using Zenject;
using ModestTree.Dalrelor;
using Mgui = ModestTree.Dalrelor;

namespace ModestTree.Mellevo.Explorer
{
    public class PasswordResetView
        : DisposableCollectorBase
    {
        readonly PasswordResetController _controller;
        /// <summary>
        /// This is the parent under which Construct creates the UI; it comes from the RectTransform
        /// passed to Factory.
        /// </summary>
        readonly RectTransform _rootTransform;
        readonly IUiFactory _uiFactory;
        IUiRegistry _uiRegistry;

        public View Panel { get; private set; }

        public PasswordResetView(PasswordResetController controller,
            RectTransform rootTransform, IUiFactory uiFactory)
        {
            _controller = controller;
            _rootTransform = rootTransform;
            _uiFactory = uiFactory;
        }

        /// <summary>
        /// The view is hidden before it registers, so the controller first sees it hidden.
        /// </summary>
        [Inject]
        public void Construct()
        {
            _uiRegistry = _uiFactory.Create(_rootTransform);

            Panel = _uiRegistry.CreateView<View>();
            Panel.Root.RectTransform.FillToParent();
            Panel.Logo.Sprite = _uiRegistry.Get<Sprite>("XplorerLogo");
            Panel.EmailBorder.Color = Panel.DefaultBorderColor;
            Panel.EmailBg.Color = Panel.DefaultBgColor;
            Panel.ReturnButton.GetComponentInChildren<Mgui.IMgText>().Text = "Return to Login Screen";

            Hide();

            _controller.RegisterView(this);
        }

        public override void Dispose()
        {
            _controller.UnregisterView(this);

            // The cast to UnityEngine.Object uses Unity's overloaded null check, which also treats
            // destroyed objects as null. A root already destroyed elsewhere is therefore skipped.
            if (Panel != null && (Panel.Root as Object) != null)
            {
                Object.Destroy(Panel.Root.gameObject);
            }

            base.Dispose();
        }

        public void Show()
        {
            Panel.Root.gameObject.SetActive(true);

            // The field is cleared on every Show, so each opening starts with an empty email.
            Panel.EmailField.Text = string.Empty;
        }

        public void Hide()
        {
            Panel.Root.gameObject.SetActive(false);
        }

        public class View
        {
            [UiTagRoot] public Mgui.IMgControl Root { get; private set; }
            [UiTag("DefaultBorderColor")] public Color DefaultBorderColor { get; private set; }
            [UiTag("FocusedBorderColor")] public Color FocusedBorderColor { get; private set; }
            [UiTag("DefaultBgColor")] public Color DefaultBgColor { get; private set; }
            [UiTag("FocusedBgColor")] public Color FocusedBgColor { get; private set; }
            [UiTag("Status")] public Mgui.IMgText Status { get; private set; }
            [UiTag("StatusDefaultColor")] public Color StatusDefaultColor { get; private set; }
            [UiTag("StatusErrorColor")] public Color StatusErrorColor { get; private set; }
            [UiTag("EmailSentText")] public Mgui.IMgText EmailSentText { get; private set; }
            [UiTag("EmailFieldPanel")] public Mgui.IMgControl EmailFieldPanel { get; private set; }
            [UiTag("EmailField")] public Mgui.IMgInputField EmailField { get; private set; }
            [UiTag("EmailBorder")] public Mgui.IMgImage EmailBorder { get; private set; }
            [UiTag("EmailBg")] public Mgui.IMgImage EmailBg { get; private set; }
            [UiTag("ResetPasswordButton")] public Mgui.IMgButton ResetPasswordButton { get; private set; }
            [UiTag("ReturnButton")] public Mgui.IMgButton ReturnButton { get; private set; }
            [UiTag("Logo")] public Mgui.IMgImage Logo { get; private set; }
        }

        /// <summary>
        /// Zenject passes the RectTransform given to Create into the constructor's rootTransform
        /// parameter, while the controller and UI factory come from the container.
        /// </summary>
        public class Factory : PlaceholderFactory<RectTransform, PasswordResetView>
        {

        }
    }
}
