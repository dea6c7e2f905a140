/*
 * Builds and drives a settings screen. The injected Construct spawns the screen prefab under the
 * given root, sets up its platform-specific controls, hides it and registers the view with the
 * controller. Show and Hide switch the panel on and off. Show enables the server and proxy
 * controls only when online and not on WebGL. Dispose unregisters the view and destroys the
 * spawned panel. Panel is assigned only in Construct, so Show and Hide must not be called before
 * it.
 */
using System;
using System.Linq;
using ModestTree.Frontend;
using ModestTree.Dalrelor;
using ModestTree.Dalrelor.Unity;
using ModestTree.Util;
using Zenject;
using UnityEngine;
using UniRx;

namespace ModestTree.Mellevo.Explorer
{
    public class SettingsView : DisposableCollectorBase
    {
        readonly SettingsController _controller;
        readonly RectTransform _rootTransform;
        readonly IUiPrefabFactory _uiFactory;

        public SettingsView(
            SettingsController controller,
            RectTransform rootTransform,
            IUiPrefabFactory uiFactory)
        {
            _controller = controller;
            _rootTransform = rootTransform;
            _uiFactory = uiFactory;
        }

        /// <summary>
        /// Stays null until Construct runs.
        /// </summary>
        public SettingsScreenView Panel { get; private set; }

        public ProxyGroupHelper ProxyGroup { get; set; }

        /// <summary>
        /// Zenject calls this after the constructor, so the prefab is spawned here rather than in
        /// the constructor. The panel starts hidden, and registration comes last, once Panel is
        /// fully set up.
        /// </summary>
        [Inject]
        public void Construct()
        {
            Panel = _uiFactory.Spawn<SettingsScreenView>(_rootTransform.transform);
            Panel.Root.RectTransform.FillToParent();
            // Masks the proxy password as it is typed.
            Panel.ProxyPasswordField.ContentType = InputField.ContentTypes.Password;

            Panel.LanguageDropdown.FilterFunction = FilterDropdownItemsByLanguage;

            // The VR panels are shown only in standalone builds.
            if (!UnityPlatformHelper.IsStandalone)
            {
                Panel.AutoDetectVrPanel.gameObject.SetActive(false);
                Panel.VrModePanel.gameObject.SetActive(false);
            }

            // Visible only on Android devices that are not Oculus Quest.
            Panel.InfoButton.gameObject.SetActive(UnityPlatformHelper.IsAndroid && !UnityPlatformHelper.IsOculusQuest);

            Panel.SuiteVersionText.Text = "";
            Panel.AppVersionText.Text = "App Version: " + BuildVersionHelper.GetBuildVersionInfo();

            Hide();
            _controller.RegisterView(this);
        }

        public override void Dispose()
        {
            _controller.UnregisterView(this);

            // Skips destroying when Construct never assigned Panel or Panel has no Root.
            if (Panel != null && Panel.Root != null)
            {
                GameObject.Destroy(Panel.Root.gameObject);
            }

            // Base cleanup runs after the controller is unregistered and the panel is destroyed.
            base.Dispose();
        }

        public void Show(bool isOnline)
        {
            Panel.Root.gameObject.SetActive(true);

            // Each button's first child text component is recoloured to match whether the button
            // is interactable.
            var debugButtonText = Panel.ConnectToServerButton.GetComponentInChildren<IMgText>();
            var urlButtonText = Panel.ResetSavedUrlButton.GetComponentInChildren<IMgText>();
            var verifyButtonText = Panel.VerifyProxyButton.GetComponentInChildren<IMgText>();
            var resetButtonText = Panel.ResetProxyButton.GetComponentInChildren<IMgText>();
            var deleteAccountText = Panel.AccountDeletionButton.GetComponentInChildren<IMgText>();

            // For example, isOnline true on WebGL gives the disabled colour, and the server and
            // proxy controls below are not interactable.
            debugButtonText.Color = isOnline && !UnityPlatformHelper.IsWebGL ? SettingsScreenView.NormalButtonColor : SettingsScreenView.DisabledButtonColor;
            urlButtonText.Color = isOnline && !UnityPlatformHelper.IsWebGL ? SettingsScreenView.NormalButtonColor : SettingsScreenView.DisabledButtonColor;
            verifyButtonText.Color = isOnline && !UnityPlatformHelper.IsWebGL ? SettingsScreenView.NormalButtonColor : SettingsScreenView.DisabledButtonColor;
            resetButtonText.Color = isOnline && !UnityPlatformHelper.IsWebGL ? SettingsScreenView.NormalButtonColor : SettingsScreenView.DisabledButtonColor;
            // Account deletion depends only on isOnline, so it stays usable on WebGL when online.
            deleteAccountText.Color = isOnline ? SettingsScreenView.NormalButtonColor : SettingsScreenView.DisabledButtonColor;

            Panel.ConnectToServerButton.interactable = isOnline && !UnityPlatformHelper.IsWebGL;
            Panel.ResetSavedUrlButton.interactable = isOnline && !UnityPlatformHelper.IsWebGL;
            Panel.ServerNameField.interactable = isOnline && !UnityPlatformHelper.IsWebGL;
            Panel.ServerUrlField.interactable = isOnline && !UnityPlatformHelper.IsWebGL;
            Panel.ProxyDomainField.interactable = isOnline && !UnityPlatformHelper.IsWebGL;
            Panel.ProxyPortField.interactable = isOnline && !UnityPlatformHelper.IsWebGL;
            Panel.ProxyUsernameField.interactable = isOnline && !UnityPlatformHelper.IsWebGL;
            Panel.ProxyPasswordField.interactable = isOnline && !UnityPlatformHelper.IsWebGL;
            Panel.VerifyProxyButton.interactable = isOnline && !UnityPlatformHelper.IsWebGL;
            Panel.ResetProxyButton.interactable = isOnline && !UnityPlatformHelper.IsWebGL;
            Panel.AccountDeletionButton.interactable = isOnline;
        }

        public void Hide()
        {
            Panel.Root.gameObject.SetActive(false);
        }


        /// <summary>
        /// Items whose Tag is not a CultureInfo never match. Otherwise the search is a
        /// case-insensitive substring match on the culture name or display name, so "FR" matches
        /// "fr-FR". An empty search string matches every culture item.
        /// </summary>
        private bool FilterDropdownItemsByLanguage(string searchString, MgOptionData currentItem)
        {
            var currentCultureInfo = currentItem.Tag as System.Globalization.CultureInfo;
            return currentCultureInfo != null
                && (currentCultureInfo.Name.Contains(searchString, StringComparison.OrdinalIgnoreCase)
                || currentCultureInfo.DisplayName.Contains(searchString, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Zenject passes the RectTransform argument to the constructor as rootTransform.
        /// </summary>
        public class Factory : PlaceholderFactory<RectTransform, SettingsView>
        {
        }
    }
}
