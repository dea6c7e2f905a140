/*
 * Drives the anonymous sign-in screens. Each registered view's buttons and name field are wired to
 * this controller, and the typed name is kept in one field and mirrored across all views.
 * Submitting the name sends it through the portal helper; on success the server's returned name
 * goes into scene settings and the login stream emits. The account button emits on the full-login
 * stream instead. Status messages go to every registered view at once, and a separate helper can
 * prompt the user to leave offline mode.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using ModestTree.Common;
using ModestTree.Dalrelor;
using ModestTree.Mellevo.Explorer;
using ModestTree.Util;
using UniRx;
using UnityEngine;
using Zenject;
using static ModestTree.Common.PortalHelper;

namespace ModestTree.Mellevo.Explorer
{
    public class AnonymousLoginController : DisposableCollectorBase
    {
        private readonly AnonymousDownloadController _anonymousDownloadController;
        private readonly AvatarSettingsController _avatarSettingsScreenController;
        private readonly ProductSceneSettings _sceneSettings;
        private readonly PopupController _popupController;
        private readonly LoginController _loginController;
        private readonly AsyncProcessor _asyncProcessor;
        private readonly LicenseHelper _licenseHelper;
        private readonly PortalHelper _portalHelper;
        private readonly SignalBus _signalBus;

        /// <summary>
        /// Last name typed into any view. It is shared by all views and read by each login attempt.
        /// </summary>
        private string _username;
        /// <summary>
        /// Gates both panel buttons. It is cleared while a name submission is in flight and set
        /// again when the submission returns, whatever the result.
        /// </summary>
        private bool _allowInput;

        /// <summary>
        /// Views that receive mirrored text and status messages; a view must be registered here to
        /// be updated.
        /// </summary>
        private readonly List<AnonymousLoginView> _activeViews = new List<AnonymousLoginView>();
        private readonly Subject _useFullLogin = new Subject();
        private readonly Subject _loginStream = new Subject();

        public AnonymousLoginController(
            AnonymousDownloadController anonymousDownloadController,
            AvatarSettingsController avatarSettingsScreenController,
            ProductSceneSettings sceneSettings,
            PopupController popupController,
            LoginController loginController,
            AsyncProcessor asyncProcessor,
            LicenseHelper licenseHelper,
            PortalHelper portalHelper,
            SignalBus signalBus)
        {
            _anonymousDownloadController = anonymousDownloadController;
            _avatarSettingsScreenController = avatarSettingsScreenController;
            _popupController = popupController;
            _sceneSettings = sceneSettings;
            _loginController = loginController;
            _asyncProcessor = asyncProcessor;
            _licenseHelper = licenseHelper;
            _portalHelper = portalHelper;
            _signalBus = signalBus;
        }

        /// <summary>
        /// Each subscription is tied to the view through AddTo, so UnregisterView only stops the
        /// mirroring and status updates to that view.
        /// </summary>
        public void RegisterView(AnonymousLoginView view)
        {
            _activeViews.Add(view);

            view.Panel.LoginAccountButton.Events.ControlPress
                .Subscribe(_ => OnLoginAccountButtonPressed())
                .AddTo(view);

            view.Panel.LoginButton.Events.ControlPress
                .Subscribe(_ => OnLoginButtonPressed())
                .AddTo(view);

            view.Panel.UsernameField.ValueChangeStream
                .Subscribe(_ => OnUsernameValueChanged(view))
                .AddTo(view);

            view.Panel.UsernameField.SubmitStream
                .Subscribe(_ => OnUsernameSubmit())
                .AddTo(view);
        }

        public void UnregisterView(AnonymousLoginView view)
        {
            _activeViews.Remove(view);
        }

        public class AnonymousLoginResult
        {
            public string Username;
            public bool UsedFullLogin;
        }

        /// <summary>
        /// Completes true when online use can go ahead: at once if offline mode is off, or after
        /// the user picks Go Online (button index 0). That choice clears the flag, saves it and
        /// tries to return a held license; a failed return only shows an error status and still
        /// yields true. Any other answer restores the saved user id and refresh token into
        /// ApiHelper when a saved name exists, copies the user id into scene settings and yields
        /// false.
        /// </summary>
        private async Task<bool> DisableOfflineModeWithPrompt(CancellationToken token)
        {
            if (!_sceneSettings.Server.OfflineMode)
            {
                return true;
            }

            var popupResult = await _popupController.ShowPopupTwoButtons(
                "Disable Offline Mode",
                "Shared Links cannot be launched in offline mode. Do you want to disable offline mode and continue?",
                "Go Online", "Stay Offline", token);

            if (popupResult == 0)
            {
                _sceneSettings.Server.OfflineMode = false;

                // persist offline mode settings
                _portalHelper.SaveOfflineMode(false);

                // return the license held while in offline mode
                if (_licenseHelper.IsLicenseRequired && _licenseHelper.IsLicenseValid)
                {
                    var returnLicenseTask = _licenseHelper.ReturnLicense(ApiHelper.ApiUrl, _licenseHelper.License);
                    var returnLicenseSuccess = await returnLicenseTask;
                    if (!returnLicenseSuccess)
                    {
                        SetStatusText("Failed to return the existing license file", true);
                    }
                }

                return true;
            }
            else
            {
                // attempt to log in as before
                if (!string.IsNullOrEmpty(_portalHelper.GetSavedUsername()))
                {
                    ApiHelper.UserId = _portalHelper.GetSavedUsername();
                    ApiHelper.RefreshToken = _portalHelper.GetSavedRefeshToken();
                }

                _sceneSettings.Server.Username = ApiHelper.UserId;

                return false;
            }
        }

        private void OnLoginAccountButtonPressed()
        {
            if (!_allowInput)
            {
                return;
            }

            _useFullLogin.OnNext();
        }

        private void OnLoginButtonPressed()
        {
            if (!_allowInput)
            {
                return;
            }

            _asyncProcessor.ProcessAsync(OnTryLogin());
        }

        /// <summary>
        /// Ignored unless the source field reports IsModified. Otherwise the text becomes the
        /// shared name and is written into every other registered view, skipping the source, which
        /// already holds it.
        /// </summary>
        private void OnUsernameValueChanged(AnonymousLoginView sourceView)
        {
            if (!sourceView.Panel.UsernameField.IsModified)
            {
                return;
            }

            _username = sourceView.Panel.UsernameField.Text;

            foreach (var view in _activeViews)
            {
                if (view != sourceView)
                {
                    view.Panel.UsernameField.Text = _username;
                }
            }
        }

        /// <summary>
        /// Unlike the login button, submitting from the field is not gated by _allowInput.
        /// </summary>
        private void OnUsernameSubmit()
        {
            _asyncProcessor.ProcessAsync(OnTryLogin());
        }

        /// <summary>
        /// An empty or null name only shows a status message and sends nothing. Input is blocked
        /// only around the SetUsername await. A null response counts as failure; otherwise the name
        /// the server returns, which need not match the one typed, is stored before the login
        /// stream fires.
        /// </summary>
        private async Task OnTryLogin()
        {
            if (string.IsNullOrEmpty(_username))
            {
                SetStatusText("Name cannot be empty");
                return;
            }

            _allowInput = false;

            var response = await _portalHelper.SetUsername(_username);
            _allowInput = true;

            if (response != null)
            {
                _sceneSettings.Server.Username = response.name;

                _loginStream.OnNext();
            }
            else
            {
                SetStatusText("Failed to submit name", true);
            }
        }

        /// <summary>
        /// Called with no arguments, it clears the message and restores the default colour on every
        /// view.
        /// </summary>
        private void SetStatusText(string message = "", bool isError = false)
        {
            foreach (var view in _activeViews)
            {
                view.Panel.Status.Text = message;
                view.Panel.Status.Color = (isError ? view.Panel.StatusErrorColor : view.Panel.StatusDefaultColor);
            }
        }
    }
}
