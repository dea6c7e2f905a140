/*
 * Builds the proxy settings form under a root transform: Construct creates a UI registry, binds
 * the tagged fields into a View, fills the parent and sets the logo from a registry sprite. It
 * then paints the domain, port, username and password boxes with their default border and
 * background colours, masks the password, hides the form and registers with the controller. Show
 * only activates the root, while Hide also clears all four fields and resets password visibility.
 * Dispose unregisters the view and destroys its UI.
 */
using ModestTree.Util;
using Zenject;
using ModestTree;
using ModestTree.Dalrelor;
using Mgui = ModestTree.Dalrelor;
using UnityEngine;

namespace ModestTree.Mellevo.Explorer
{
    public class ProxySettingsView : DisposableCollectorBase
    {
        private readonly ProxySettingsController _controller;
        private readonly RectTransform _rootTransform;
        private readonly IUiFactory _uiFactory;
        /// <summary>
        /// Kept as a field because, besides building the View, it is used to look up the
        /// XplorerLogo sprite by name.
        /// </summary>
        private IUiRegistry _uiRegistry;

        /// <summary>
        /// Null until Construct runs; Show and Hide use it without a check.
        /// </summary>
        public ProxySettingsView.View Panel { get; private set; }

        public ProxySettingsView(ProxySettingsController controller, RectTransform rootTransform, IUiFactory uiFactory)
        {
            _controller = controller;
            _rootTransform = rootTransform;
            _uiFactory = uiFactory;
        }

        [Inject]
        public void Construct()
        {
            _uiRegistry = _uiFactory.Create(_rootTransform.transform);
            Panel = _uiRegistry.CreateView<ProxySettingsView.View>();
            Panel.Root.RectTransform.FillToParent();

            Panel.Logo.Sprite = _uiRegistry.Get<Sprite>("XplorerLogo");
  
            // Every box starts with the default colours; the focused colours in View are bound but
            // are not applied anywhere in this class.
            Panel.DomainBorder.Color = Panel.DefaultBorderColor;
            Panel.DomainBg.Color = Panel.DefaultBgColor;
            Panel.PortBorder.Color = Panel.DefaultBorderColor;
            Panel.PortBg.Color = Panel.DefaultBgColor;
            Panel.UsernameBorder.Color = Panel.DefaultBorderColor;
            Panel.UsernameBg.Color = Panel.DefaultBgColor;
            Panel.PasswordBorder.Color = Panel.DefaultBorderColor;
            Panel.PasswordBg.Color = Panel.DefaultBgColor;

            // Masks the password field; Hide later clears OverridePasswordTextAsVisible, so a
            // revealed password is masked again.
            Panel.ProxyPassword.ContentType = Mgui.Unity.InputField.ContentTypes.Password;

            // Hide runs before registration, so the fields are empty and the password masked when
            // the controller first sees the view.
            Hide();

            _controller.RegisterView(this);
        }

        public override void Dispose()
        {
            _controller.UnregisterView(this);

            // The UnityEngine.Object cast uses Unity's equality, so a root already destroyed along
            // with its parent counts as null and is skipped.
            if (Panel != null && (Panel.Root as Object) != null)
            {
                GameObject.Destroy(Panel.Root.gameObject);
            }

            base.Dispose();
        }

        public void Show()
        {
            // Unlike Hide, Show resets nothing and depends on the last Hide having cleared the
            // fields.
            Panel.Root.gameObject.SetActive(true);
        }

        public void Hide()
        {
            Panel.Root.gameObject.SetActive(false);

            // Hiding discards whatever was typed, so entered proxy details do not carry over to
            // the next Show.
            Panel.ProxyDomain.Text = string.Empty;
            Panel.ProxyPort.Text = string.Empty;
            Panel.ProxyUsername.Text = string.Empty;
            Panel.ProxyPassword.Text = string.Empty;
            Panel.ProxyPassword.OverridePasswordTextAsVisible = false;
            // Showing the show icon and hiding the hide icon keeps the icon pair in step with the
            // masked state just restored.
            Panel.PasswordShowIcon.gameObject.SetActive(true);
            Panel.PasswordHideIcon.gameObject.SetActive(false);
        }

        public class View
        {
            [UiTagRoot] public IMgControl Root { get; private set; }

            [UiTag("DefaultBorderColor")] public Color DefaultBorderColor { get; private set; }
            [UiTag("FocusedBorderColor")] public Color FocusedBorderColor { get; private set; }

            [UiTag("DefaultBgColor")] public Color DefaultBgColor { get; private set; }
            [UiTag("FocusedBgColor")] public Color FocusedBgColor { get; private set; }

            [UiTag("Status")] public IMgText Status { get; private set; }
            [UiTag("StatusDefaultColor")] public Color StatusDefaultColor { get; private set; }
            [UiTag("StatusErrorColor")] public Color StatusErrorColor { get; private set; }
            
            [UiTag("Domain")] public IMgInputField ProxyDomain { get; private set; }
            [UiTag("DomainBorder")] public IMgImage DomainBorder { get; private set; }
            [UiTag("DomainBg")] public IMgImage DomainBg { get; private set; }

            [UiTag("Port")] public IMgInputField ProxyPort { get; private set; }
            [UiTag("PortBorder")] public IMgImage PortBorder { get; private set; }
            [UiTag("PortBg")] public IMgImage PortBg { get; private set; }
            
            [UiTag("Username")] public IMgInputField ProxyUsername { get; private set; }
            [UiTag("UsernameBorder")] public IMgImage UsernameBorder { get; private set; }
            [UiTag("UsernameBg")] public IMgImage UsernameBg { get; private set; }
            
            [UiTag("Password")] public IMgInputField ProxyPassword { get; private set; }
            [UiTag("PasswordBorder")] public IMgImage PasswordBorder { get; private set; }
            [UiTag("PasswordBg")] public IMgImage PasswordBg { get; private set; }
            
            [UiTag("ResetServerButton")] public IMgButton ResetServerButton { get; private set; }
            [UiTag("ContinueButton")] public IMgButton ContinueButton { get; private set; }
            [UiTag("ShowPasswordButton")] public IMgButton ShowPasswordButton { get; private set; }
            [UiTag("PasswordHideIcon")] public IMgImage PasswordHideIcon { get; private set; }
            [UiTag("PasswordShowIcon")] public IMgImage PasswordShowIcon { get; private set; }
            [UiTag("Logo")] public IMgImage Logo { get; private set; }
        }

        /// <summary>
        /// Create passes the root transform to the constructor; the controller and UI factory come
        /// from the container.
        /// </summary>
        public class Factory : PlaceholderFactory<RectTransform, ProxySettingsView>
        {
        }
    }
}
