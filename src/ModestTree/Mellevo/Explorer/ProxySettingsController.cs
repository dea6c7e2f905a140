/*
 * Collects proxy connection settings from one or more on-screen panels and keeps every panel
 * showing the same values. The domain, port, username, password and certificate-pinning flag live
 * in a single set of fields. Edits in any registered view update those fields and are copied into
 * the other views. Configure shows all registered views and waits for the first Continue press
 * that passes verification. It then writes the values into the scene's proxy settings, saves them
 * through SaveProxyDetails and hides the views. Views must be registered before Configure runs for
 * Show to reach them.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using ModestTree.Common;
using ModestTree.Dalrelor;
using UniRx;
using UnityEngine;
using UnityEngine.UI;
using Zenject;

namespace ModestTree.Mellevo.Explorer
{
    public class ProxySettingsController : DisposableCollectorBase
    {
        readonly SignalBus _signalBus;
        readonly ProductSceneSettings _sceneSettings;
        readonly JsonWebServiceProxy _jsonWebServiceProxy;

        /// <summary>
        /// Every registered view; each handler below loops over this list, so a change made in one
        /// view reaches all of them.
        /// </summary>
        readonly List<ProxySettingsView> _activeViews = new List<ProxySettingsView>();
        /// <summary>
        /// Emits once per Continue press that passes verification; Configure takes only the first
        /// emission that arrives after it subscribes, so an earlier press is not seen.
        /// </summary>
        readonly Subject _continueStream = new Subject();

        public ProxySettingsController(
            SignalBus signalBus, ProductSceneSettings sceneSettings, JsonWebServiceProxy jsonWebServiceProxy)
        {
            _signalBus = signalBus;
            _sceneSettings = sceneSettings;
            _jsonWebServiceProxy = jsonWebServiceProxy;
        }

        /// <summary>
        /// Single copy of the form values shared by all views; they stay unset until a user edit or
        /// a reset assigns them.
        /// </summary>
        string _proxyDomain;
        string _proxyPort;
        string _proxyUsername;
        string _proxyPassword;
        bool _disableCertPinning;
        bool _showPassword;

        public void RegisterView(ProxySettingsView view)
        {
            _activeViews.Add(view);

            // The group is given the panel's four inputs and their status labels; Continue and
            // Reset later call it to verify fields and to clear or show errors.
            view.ProxyGroup = new(_signalBus, new()
            {
                DomainInputField = view.Panel.ProxyDomain,
                DomainInputStatus = view.Panel.ProxyDomainStatus,
                PortInputField = view.Panel.ProxyPort,
                PortInputStatus = view.Panel.ProxyPortStatus,
                UsernameInputField = view.Panel.ProxyUsername,
                UsernameInputStatus = view.Panel.ProxyUsernameStatus,
                PasswordInputField = view.Panel.ProxyPassword,
                PasswordInputStatus = view.Panel.ProxyPasswordStatus,
                SignalBus = _signalBus,
            });
            // Tying disposal to the view ends the group together with the view; UnregisterView
            // does not dispose anything.
            view.ProxyGroup.AddTo(view);

            // host settings
            view.Panel.ShowPasswordButton.Events.ControlPress
                .Subscribe(OnShowPasswordButtonPressed)
                .AddTo(view);
            view.Panel.ResetServerButton.Events.ControlPress
                .Subscribe(OnResetServerButtonPressed)
                .AddTo(view);
            // The lambda captures this view, so Continue verifies with this view's group and reads
            // this view's toggle.
            view.Panel.ContinueButton.Events.ControlPress
                .Subscribe(_ => OnContinueButtonPressed(view))
                .AddTo(view);

            // text fields
            new MgInputFieldNavigationGroup()
            {
                // The four fields are grouped for navigation in this order: domain, port,
                // username, password.
                view.Panel.ProxyDomain,
                view.Panel.ProxyPort,
                view.Panel.ProxyUsername,
                view.Panel.ProxyPassword,
            }.AddTo(view);

            // Each value handler is passed its source view so it can copy the new text into every
            // other view but not back into the source.
            view.Panel.ProxyDomain.ValueChangeStream
                .Subscribe(_ => OnDomainValueChanged(view))
                .AddTo(view);
            // Focus handlers take no view: gaining or losing focus in one panel restyles the same
            // field in every panel.
            view.Panel.ProxyDomain.Events.FocusGained
                .Subscribe(OnDomainFocusGained)
                .AddTo(view);
            view.Panel.ProxyDomain.Events.FocusLost
                .Subscribe(OnDomainFocusLost)
                .AddTo(view);
            view.Panel.ProxyPort.ValueChangeStream
                .Subscribe(_ => OnPortValueChanged(view))
                .AddTo(view);
            view.Panel.ProxyPort.Events.FocusGained
                .Subscribe(OnPortFocusGained)
                .AddTo(view);
            view.Panel.ProxyPort.Events.FocusLost
                .Subscribe(OnPortFocusLost)
                .AddTo(view);
            view.Panel.ProxyUsername.ValueChangeStream
                .Subscribe(_ => OnUsernameValueChanged(view))
                .AddTo(view);
            view.Panel.ProxyUsername.Events.FocusGained
                .Subscribe(OnUsernameFocusGained)
                .AddTo(view);
            view.Panel.ProxyUsername.Events.FocusLost
                .Subscribe(OnUsernameFocusLost)
                .AddTo(view);
            view.Panel.ProxyPassword.ValueChangeStream
                .Subscribe(_ => OnPasswordValueChanged(view))
                .AddTo(view);
            view.Panel.ProxyPassword.Events.FocusGained
                .Subscribe(OnPasswordFocusGained)
                .AddTo(view);
            view.Panel.ProxyPassword.Events.FocusLost
                .Subscribe(OnPasswordFocusLost)
                .AddTo(view);

            // cert pins
            view.Panel.CertificatePinToggle.ValueChangeStream
                .Subscribe(x => OnCertificatePinToggleChanged(view, x))
                .AddTo(view);
        }

        public void UnregisterView(ProxySettingsView view)
        {
            // Only stops this controller from updating the view; the subscriptions made in
            // RegisterView stay tied to the view itself.
            _activeViews.Remove(view);
        }

        /// <summary>
        /// Shows the proxy screen until Continue passes verification, then keeps the values in the
        /// scene settings and the saved settings, which the next start reads back.
        /// </summary>
        public async Task Configure(CancellationToken token)
        {
            // Views are filled from the stored fields, so a second Configure shows the values from
            // the previous run or from a reset.
            Show();
            // If the token is cancelled, the await throws, and neither the save nor Hide below
            // runs.
            await _continueStream.Take(1).ToTask(token);

            var proxy = _sceneSettings.Proxy;
            // The URL is built only when both parts are set, for example "proxy.local" and "8080"
            // give "proxy.local:8080"; if either is null or empty, the URL is the empty string.
            proxy.Url = string.IsNullOrEmpty(_proxyDomain) || string.IsNullOrEmpty(_proxyPort) ? string.Empty : $"{_proxyDomain}:{_proxyPort}";
            proxy.Username = _proxyUsername;
            proxy.Password = _proxyPassword;
            proxy.DisableCertPinning = _disableCertPinning;
            // Username, password and the pinning flag are saved even when the URL is empty.
            _jsonWebServiceProxy.SaveProxyDetails(proxy.Url, proxy.Username, proxy.Password, proxy.DisableCertPinning);

            Hide();
        }

        void OnCertificatePinToggleChanged(ProxySettingsView view, ToggleValueChange changeValue)
        {
            // Only changes flagged as user-made are mirrored and warned about, so programmatic
            // changes such as those in Show and Reset trigger nothing here.
            if (changeValue.UserModified)
            {
                foreach (var activeView in _activeViews)
                {
                    if (activeView != view)
                    {
                        // Setting without notify keeps the other views' toggles from raising their
                        // own change events and mirroring back.
                        activeView.Panel.CertificatePinToggle.SetIsOnWithoutNotify(changeValue.IsOn);
                    }
                }

                // The warning appears only when pinning is turned off and only in the view where
                // the change was made; _disableCertPinning is not updated here but at Continue.
                if (changeValue.IsOn)
                {
                    view.ProxyGroup.ShowCertPinWarning();
                }
            }
        }

        void Show()
        {
            foreach (var view in _activeViews)
            {
                view.Show();

                view.Panel.ProxyDomain.Text = _proxyDomain;
                view.Panel.ProxyPort.Text = _proxyPort;
                view.Panel.ProxyUsername.Text = _proxyUsername;
                view.Panel.ProxyPassword.Text = _proxyPassword;
                view.Panel.CertificatePinToggle.IsOn = _disableCertPinning;
            }
        }

        void Hide()
        {
            foreach (var view in _activeViews)
            {
                view.Hide();
            }
        }

        void OnResetServerButtonPressed()
        {
            // Reset clears all values to empty and false, pushes them into every view and clears
            // each view's verification errors.
            _proxyDomain = string.Empty;
            _proxyPort = string.Empty;
            _proxyUsername = string.Empty;
            _proxyPassword = string.Empty;
            _disableCertPinning = false;

            foreach (var view in _activeViews)
            {
                view.Panel.ProxyDomain.Text = _proxyDomain;
                view.Panel.ProxyPort.Text = _proxyPort;
                view.Panel.ProxyUsername.Text = _proxyUsername;
                view.Panel.ProxyPassword.Text = _proxyPassword;
                view.Panel.CertificatePinToggle.IsOn = _disableCertPinning;
                view.ProxyGroup.ResetErrors();
            }
        }

        void OnContinueButtonPressed(ProxySettingsView sourceView)
        {
            // Verification uses the stored field values, not the panel text, with error borders
            // enabled; on failure nothing is emitted and Configure keeps waiting.
            if (sourceView.ProxyGroup.VerifyFields(
                    _proxyDomain, _proxyPort, _proxyUsername, _proxyPassword, useBorderOnError: true))
            {
                // The flag is read from the pressing view's toggle at this moment; the other
                // views' toggles match it because user changes are mirrored.
                _disableCertPinning = sourceView.Panel.CertificatePinToggle.IsOn;
                _continueStream.OnNext(Unit.Default);
            }
        }

        void OnShowPasswordButtonPressed()
        {
            // One shared flag: pressing the button in any view flips password visibility and swaps
            // the show/hide icons in all views.
            _showPassword = !_showPassword;

            foreach (var view in _activeViews)
            {
                view.Panel.ProxyPassword.OverridePasswordTextAsVisible = _showPassword;
                view.Panel.PasswordShowIcon.gameObject.SetActive(!_showPassword);
                view.Panel.PasswordHideIcon.gameObject.SetActive(_showPassword);
            }
        }

        void OnDomainValueChanged(ProxySettingsView sourceView)
        {
            // Only changes the field reports as modified are taken; otherwise nothing is stored or
            // mirrored.
            if (!sourceView.Panel.ProxyDomain.IsModified)
            {
                return;
            }

            // The source view's text becomes the shared value, and then every other view's field
            // is overwritten with it.
            _proxyDomain = sourceView.Panel.ProxyDomain.Text;

            foreach (var view in _activeViews)
            {
                if (view != sourceView)
                {
                    view.Panel.ProxyDomain.Text = _proxyDomain;
                }
            }
        }

        /// <summary>
        /// Same flow as the domain handler, applied to the port field.
        /// </summary>
        void OnPortValueChanged(ProxySettingsView sourceView)
        {
            if (!sourceView.Panel.ProxyPort.IsModified)
            {
                return;
            }

            _proxyPort = sourceView.Panel.ProxyPort.Text;

            foreach (var view in _activeViews)
            {
                if (view != sourceView)
                {
                    view.Panel.ProxyPort.Text = _proxyPort;
                }
            }
        }

        /// <summary>
        /// Same flow as the domain handler, applied to the username field.
        /// </summary>
        void OnUsernameValueChanged(ProxySettingsView sourceView)
        {
            if (!sourceView.Panel.ProxyUsername.IsModified)
            {
                return;
            }

            _proxyUsername = sourceView.Panel.ProxyUsername.Text;

            foreach (var view in _activeViews)
            {
                if (view != sourceView)
                {
                    view.Panel.ProxyUsername.Text = _proxyUsername;
                }
            }
        }

        /// <summary>
        /// Same flow as the domain handler, applied to the password field.
        /// </summary>
        void OnPasswordValueChanged(ProxySettingsView sourceView)
        {
            if (!sourceView.Panel.ProxyPassword.IsModified)
            {
                return;
            }

            _proxyPassword = sourceView.Panel.ProxyPassword.Text;

            foreach (var view in _activeViews)
            {
                if (view != sourceView)
                {
                    view.Panel.ProxyPassword.Text = _proxyPassword;
                }
            }
        }

        /// <summary>
        /// The focused colors are applied to the domain box of every view, not only to the view
        /// that gained focus.
        /// </summary>
        void OnDomainFocusGained()
        {
            foreach (var view in _activeViews)
            {
                view.Panel.DomainBorder.Color = view.Panel.FocusedBorderColor;
                view.Panel.DomainBg.Color = view.Panel.FocusedBgColor;
            }
        }

        /// <summary>
        /// Restores the default colors on the domain box of every view.
        /// </summary>
        void OnDomainFocusLost()
        {
            foreach (var view in _activeViews)
            {
                view.Panel.DomainBorder.Color = view.Panel.DefaultBorderColor;
                view.Panel.DomainBg.Color = view.Panel.DefaultBgColor;
            }
        }

        /// <summary>
        /// Port focus styling follows the same all-views pattern as the domain handlers.
        /// </summary>
        void OnPortFocusGained()
        {
            foreach (var view in _activeViews)
            {
                view.Panel.PortBorder.Color = view.Panel.FocusedBorderColor;
                view.Panel.PortBg.Color = view.Panel.FocusedBgColor;
            }
        }

        void OnPortFocusLost()
        {
            foreach (var view in _activeViews)
            {
                view.Panel.PortBorder.Color = view.Panel.DefaultBorderColor;
                view.Panel.PortBg.Color = view.Panel.DefaultBgColor;
            }
        }

        /// <summary>
        /// Username focus styling follows the same all-views pattern as the domain handlers.
        /// </summary>
        void OnUsernameFocusGained()
        {
            foreach (var view in _activeViews)
            {
                view.Panel.UsernameBorder.Color = view.Panel.FocusedBorderColor;
                view.Panel.UsernameBg.Color = view.Panel.FocusedBgColor;
            }
        }

        void OnUsernameFocusLost()
        {
            foreach (var view in _activeViews)
            {
                view.Panel.UsernameBorder.Color = view.Panel.DefaultBorderColor;
                view.Panel.UsernameBg.Color = view.Panel.DefaultBgColor;
            }
        }

        /// <summary>
        /// Password focus styling follows the same all-views pattern as the domain handlers.
        /// </summary>
        void OnPasswordFocusGained()
        {
            foreach (var view in _activeViews)
            {
                view.Panel.PasswordBorder.Color = view.Panel.FocusedBorderColor;
                view.Panel.PasswordBg.Color = view.Panel.FocusedBgColor;
            }
        }

        void OnPasswordFocusLost()
        {
            foreach (var view in _activeViews)
            {
                view.Panel.PasswordBorder.Color = view.Panel.DefaultBorderColor;
                view.Panel.PasswordBg.Color = view.Panel.DefaultBgColor;
            }
        }
    }
}
