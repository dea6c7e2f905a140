/*
 * Runs the name-entry step of a shared-link launch across all registered login views.
 * StartAnonymousLogin first offers to leave offline mode, then opens input and waits for either a
 * name accepted by the portal or a request for full login, which hides the views and hands off to
 * LoginController. A name attempt comes from the login button or from submitting the field. Text
 * typed into one view is copied to the others, and _allowInput blocks button presses before the
 * step starts and while a name request is pending. Status messages are written to every view.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using ModestTree.Common;
using UniRx;
using UnityEngine;
using Zenject;
using ModestTree.Mellevo;
using ModestTree.Util;
using System.Linq;

namespace ModestTree.Mellevo.Explorer
{
    public class AnonymousLoginController : DisposableCollectorBase
    {
        public class AnonymousLoginResult
        {
            public string Username;
            public bool UsedFullLogin;
        }

        private readonly AnonymousDownloadController _anonymousDownloadController;
        private readonly AvatarSettingsController _avatarSettingsScreenController;
        private readonly Common.ProductSceneSettings _sceneSettings;
        private readonly ICommonPopupHandler _popupHandler;
        private readonly LoginController _loginController;
        private readonly AsyncProcessor _asyncProcessor;
        private readonly LicenseHelper _licenseHelper;
        private readonly PortalHelper _portalHelper;
        private readonly SignalBus _signalBus;
        /// <summary>
        /// Signals a request for full account login; fired by the login-account button.
        /// </summary>
        private readonly Subject _useFullLogin = new Subject();
        /// <summary>
        /// Signals that the portal accepted the entered name.
        /// </summary>
        private readonly Subject _loginStream = new Subject();
        /// <summary>
        /// Shared name value for all views, updated from whichever field the user edited.
        /// </summary>
        private string _username;
        private bool _allowInput;

        private readonly List<AnonymousLoginView> _activeViews = new List<AnonymousLoginView>();

        public AnonymousLoginController(
            AnonymousDownloadController anonymousDownloadController,
            AvatarSettingsController avatarSettingsScreenController,
            Common.ProductSceneSettings sceneSettings,
            ICommonPopupHandler popupHandler,
            LoginController loginController,
            AsyncProcessor asyncProcessor,
            LicenseHelper licenseHelper,
            PortalHelper portalHelper,
            SignalBus signalBus)
        {
            _anonymousDownloadController = anonymousDownloadController;
            _avatarSettingsScreenController = avatarSettingsScreenController;
            _popupHandler = popupHandler;
            _sceneSettings = sceneSettings;
            _loginController = loginController;
            _asyncProcessor = asyncProcessor;
            _licenseHelper = licenseHelper;
            _portalHelper = portalHelper;
            _signalBus = signalBus;
        }

        /// <summary>
        /// Wires buttons, text changes and submit for the view; subscriptions end with the view
        /// through AddTo.
        /// </summary>
        public void RegisterView(AnonymousLoginView view)
        {
            _activeViews.Add(view);

            view.Panel.LoginAccountButton.Events.ControlPress.Subscribe(_ => OnLoginAccountButtonPressed()).AddTo(view);
            view.Panel.LoginButton.Events.ControlPress.Subscribe(_ => OnLoginButtonPressed()).AddTo(view);

            view.Panel.UsernameField.ValueChangeStream.Subscribe(_ => OnUsernameValueChanged(view)).AddTo(view);
            view.Panel.UsernameField.SubmitStream.Subscribe(_ => OnUsernameSubmit()).AddTo(view);
        }

        public void UnregisterView(AnonymousLoginView view)
        {
            _activeViews.Remove(view);
        }

        public async Task<bool> StartAnonymousLogin(CancellationToken token)
        {
            if(!await DisableOfflineModeWithPrompt(token))
            {
                return false;
            }

            foreach (var v in _activeViews)
            {
                v.ConfigureForEmailOnly();
            }

            // Clears any earlier status message before input is enabled.
            SetStatusText("");

            _allowInput = true;

            // Ends on an accepted name; a full-login request goes on to the log-in form for the
            // shared link and ends as it does.
            var fullLoginTask = _useFullLogin.FirstAsync().ToTask(token);
            // Full login is taken only if its signal arrived first and the token is not
            // interrupted; otherwise the name path or cancellation decides the result.
            if (await Task.WhenAny(fullLoginTask, _loginStream.FirstAsync().ToTask(token)) == fullLoginTask
                && !token.IsInterrupted())
            {
                foreach (var v in _activeViews)
                {
                    v.Hide();
                }
                return await _loginController.StartAnonymousLogin(token);
            }

            // True after an accepted name, false if the token was interrupted.
            return !token.IsInterrupted();
        }

        // Returns false if offline mode is enabled and the launch function should stop
        private async Task<bool> DisableOfflineModeWithPrompt(CancellationToken token)
        {
            if (!_sceneSettings.Server.OfflineMode)
            {
                return true;
            }

            // Choice 0 is "Go Online"; any other answer keeps offline mode.
            int choice = await _popupHandler.GetChoiceAsync(
                "Disable Offline Mode",
                "Shared Links cannot be launched in offline mode. Do you want to disable offline mode and continue?",
                token,
                new string[] { "Go Online", "Stay Offline" });

            if (choice == 0)
            {
                _sceneSettings.Server.OfflineMode = false;
                _portalHelper.SaveOfflineMode(false);

                // Invalidate stored license
                if (_licenseHelper.IsLicenseRequired &&
                    _licenseHelper.IsLicenseValid)
                {
                    // A failed license return is only reported in the status text; going online
                    // still proceeds and the method returns true.
                    bool success = await _licenseHelper.ReturnLicense(
                        ApiHelper.ApiUrl, _licenseHelper.License);

                    if (!success)
                    {
                        SetStatusText("Failed to return the existing license file", true);
                    }
                }

                return true;
            }

            // Continue in offline mode
            // Fill portal account details from cache
            if (!string.IsNullOrEmpty(_portalHelper.GetSavedUsername()))
            {
                // Restores the saved portal identity only when a saved username exists.
                ApiHelper.UserId = _portalHelper.GetSavedUsername();
                ApiHelper.RefreshToken = _portalHelper.GetSavedRefeshToken();
            }

            // Username is set from ApiHelper.UserId even when no saved username was restored.
            _sceneSettings.Server.Username = ApiHelper.UserId;
            return false;
        }

        private void OnLoginAccountButtonPressed()
        {
            if(!_allowInput)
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

        private void OnUsernameValueChanged(AnonymousLoginView sourceView)
        {
            // Only edits flagged as modified are stored and copied to the other views.
            if (!sourceView.Panel.UsernameField.IsModified)
            {
                return;
            }

            _username = sourceView.Panel.UsernameField.Text;

            foreach (var v in _activeViews)
            {
                if (v != sourceView)
                {
                    v.Panel.UsernameField.Text = _username;
                }
            }
        }

        private void OnUsernameSubmit()
        {
            // Starts the same name attempt as the login button.
            _asyncProcessor.ProcessAsync(OnTryLogin());
        }

        /// <summary>
        /// An empty name fails at once with a message; otherwise input stays blocked only while the
        /// portal call is pending.
        /// </summary>
        private async Task OnTryLogin()
        {
            if (string.IsNullOrEmpty(_username))
            {
                SetStatusText("Name cannot be empty");
                return;
            }

            _allowInput = false;

            var result = await _portalHelper.SetUsername(_username);

            _allowInput = true;

            // A null result means the portal rejected or failed the request; on success the
            // returned name, not the typed one, becomes the server username.
            if (result != null)
            {
                _sceneSettings.Server.Username = result.name;
                _loginStream.OnNext();
            }
            else
            {
                SetStatusText("Failed to submit name", true);
            }
        }

        /// <summary>
        /// Default arguments clear the status text and restore the default colour.
        /// </summary>
        private void SetStatusText(string message = "", bool isError = false)
        {
            foreach (var v in _activeViews)
            {
                v.Panel.Status.Text = message;
                v.Panel.Status.Color = isError ? v.Panel.StatusErrorColor : v.Panel.StatusDefaultColor;
            }
        }
    }
}
