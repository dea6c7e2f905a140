/*
 * Spawns the proxy settings panel under the given root, gives its four input fields the default
 * border and background colors, masks the password, starts hidden and registers with the
 * controller. Show and Hide only toggle the panel's root object, and Hide also empties the fields.
 * Construct runs after the constructor through injection; Panel is null until then, so Show and
 * Hide must not be called earlier. Dispose unregisters from the controller before destroying the
 * spawned panel.
 */
using ModestTree.Frontend;
using ModestTree.Util;
using UniRx;
using Zenject;
using ModestTree.Dalrelor;
using ModestTree.Dalrelor.Unity;
using ModestTree.Mellevo;
using UnityEngine;
using UnityEngine.UI;

namespace ModestTree.Mellevo.Explorer
{
    /// <summary>
    /// Proxy settings screen; field contents are owned by the controller and wiped whenever the
    /// view is hidden.
    /// </summary>
    public class ProxySettingsView : DisposableCollectorBase
    {
        /// <summary>
        /// Zenject factory whose RectTransform argument reaches the constructor as the root the
        /// panel is spawned under.
        /// </summary>
        public class Factory : PlaceholderFactory<RectTransform, ProxySettingsView>
        {
        }

        readonly ProxySettingsController _controller;
        readonly RectTransform _rootTransform;
        readonly IUiPrefabFactory _uiFactory;
        
        public ProxySettingsScreenView Panel { get; private set; }

        public ProxyGroupHelper ProxyGroup { get; set; }

        public ProxySettingsView(ProxySettingsController controller, RectTransform rootTransform, IUiPrefabFactory uiFactory)
        {
            _controller = controller;
            _rootTransform = rootTransform;
            _uiFactory = uiFactory;
        }

        [Inject]
        public void Construct()
        {
            Panel = _uiFactory.Spawn<ProxySettingsScreenView>(_rootTransform.transform);
            Panel.Root.RectTransform.FillToParent();

            Panel.Logo.Sprite = Panel.XplorerLogoSprite;

            Panel.DomainBorder.Color = Panel.DefaultBorderColor;
            Panel.DomainBg.Color = Panel.DefaultBgColor;

            Panel.PortBorder.Color = Panel.DefaultBorderColor;
            Panel.PortBg.Color = Panel.DefaultBgColor;

            Panel.UsernameBorder.Color = Panel.DefaultBorderColor;
            Panel.UsernameBg.Color = Panel.DefaultBgColor;

            Panel.PasswordBorder.Color = Panel.DefaultBorderColor;
            Panel.PasswordBg.Color = Panel.DefaultBgColor;

            // Masked as a password; visibility is toggled through OverridePasswordTextAsVisible.
            Panel.ProxyPassword.ContentType = ModestTree.Dalrelor.Unity.InputField.ContentTypes.Password;
            
            // Hide runs before RegisterView, so the controller first sees this view already hidden
            // with empty fields.
            Hide();

            _controller.RegisterView(this);
        }

        public override void Dispose()
        {
            // Unregistering comes before the destroy, so the controller no longer holds this view
            // once its panel is gone.
            _controller.UnregisterView(this);
            
            // This check lets Dispose run even if Construct never spawned a panel or the panel
            // root was already destroyed.
            if (Panel != null && Panel.Root != null)
            {
                GameObject.Destroy(Panel.Root.GameObject);
            }

            // Base disposal runs last, after the view is unregistered and the panel is destroyed.
            base.Dispose();
        }

        public void Show()
        {
            Panel.Root.gameObject.SetActive(true);
        }

        /// <summary>
        /// Clearing on Hide means entered proxy details, including the password, do not remain in
        /// the fields after leaving; the show/hide icons are reset to match the masked state.
        /// </summary>
        public void Hide()
        {
            Panel.Root.gameObject.SetActive(false);
            Panel.ProxyDomain.Text = string.Empty;
            Panel.ProxyPort.Text = string.Empty;
            Panel.ProxyUsername.Text = string.Empty;
            Panel.ProxyPassword.Text = string.Empty;
            Panel.ProxyPassword.OverridePasswordTextAsVisible = false;
            Panel.PasswordShowIcon.gameObject.SetActive(true);
            Panel.PasswordHideIcon.gameObject.SetActive(false);
        }
    }
}
