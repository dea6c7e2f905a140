/*
 * Drives a settings screen shared by several registered views: server address, proxy credentials,
 * VR preferences, display language, log sending and account deletion. RegisterView wires each
 * view's controls to handlers that either copy edits into cached fields and into every other
 * registered view, or push a request onto one of the private subjects. StartSettings loads the
 * cached fields from scene settings, fills the views, then loops, waiting for whichever subject
 * fires first and running the matching server, proxy, info, log or account action. The loop ends
 * only after the saved server is reset or a new server is verified. Views should therefore be
 * registered before StartSettings runs, and the buttons guarded by _allowInput do nothing until it
 * has filled them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ModestTree.Common;
using ModestTree.Frontend;
using ModestTree.Dalrelor;
using ModestTree.Util;
using UniRx;
using Zenject;

namespace ModestTree.Mellevo.Explorer
{
    public class SettingsController : DisposableCollectorBase
    {
        readonly AssertPopupErrorSender _assertPopupErrorSender;
        readonly ProductSceneSettings _sceneSettings;
        readonly JsonWebServiceProxy _jsonWebServiceProxy;
        readonly SavedSettingsHelper _settingsHelper;
        readonly VrSelectionHandler _vrSelectionHandler;
        readonly PopupController _popupController;
        readonly AsyncProcessor _asyncProcessor;
        readonly ProductVersionController _productVersionController;
        readonly LicenseHelper _licenseHelper;
        readonly PortalHelper _portalHelper;
        readonly SignalBus _signalBus;

        /// <summary>
        /// Each subject carries one kind of request from a button or field handler to the loop in
        /// StartSettings; the Unit value holds no data, only the fact that the request happened.
        /// </summary>
        readonly Subject<Unit> _deleteAccountStream = new Subject<Unit>();
        readonly Subject<Unit> _verifyServerStream = new Subject<Unit>();
        readonly Subject<Unit> _resetServerStream = new Subject<Unit>();
        readonly Subject<Unit> _verifyProxyStream = new Subject<Unit>();
        readonly Subject<Unit> _resetProxyStream = new Subject<Unit>();
        readonly Subject<Unit> _sendLogsStream = new Subject<Unit>();
        readonly Subject<Unit> _infoStream = new Subject<Unit>();

        /// <summary>
        /// Views currently wired by RegisterView; every mirroring loop and refresh walks this list,
        /// and StartSettings requires exactly one active server-settings view in it.
        /// </summary>
        readonly List<SettingsView> _activeViews = new List<SettingsView>();
        /// <summary>
        /// Limits the body of VerifyProxy to one run at a time, so a new verification waits until
        /// an earlier one has released it.
        /// </summary>
        SemaphoreSlim _proxyVerifySemaphore = new SemaphoreSlim(1,1);
        /// <summary>
        /// Cultures in the same order as the options each view's language dropdown receives in
        /// RegisterView, so an index into this list also selects the matching dropdown option.
        /// </summary>
        List<System.Globalization.CultureInfo> _cultures;

        string _preferredLanguage;

        /// <summary>
        /// Stays false until StartSettings has loaded values into the views; the online buttons, VR
        /// toggles and language dropdown ignore presses until then.
        /// </summary>
        bool _allowInput;
        bool _isOffline;

        bool _autoDetectVr;
        bool _vrPreference;

        /// <summary>
        /// Cached values edited through the fields and mirrored to every view; proxy values reach
        /// scene settings only through SaveProxySettings or the reset branch of StartSettings.
        /// </summary>
        string _serverUrl;
        string _proxyDomain;
        string _proxyPort;
        string _proxyUsername;
        string _proxyPassword;
        /// <summary>
        /// Token source for the verification currently in flight; VerifyProxy replaces it, and it
        /// is cancelled when another verification or a proxy button action starts.
        /// </summary>
        CancellationTokenSource _proxyVerifyCancelSource;

        public SettingsController(
            AssertPopupErrorSender assertPopupErrorSender,
            ProductSceneSettings sceneSettings,
            JsonWebServiceProxy jsonWebServiceProxy,
            SavedSettingsHelper settingsHelper,
            VrSelectionHandler vrSelectionHandler,
            PopupController popupController,
            AsyncProcessor asyncProcessor,
            ProductVersionController productVersionController,
            LicenseHelper licenseHelper,
            PortalHelper portalHelper,
            SignalBus signalBus)
        {
            _assertPopupErrorSender = assertPopupErrorSender;
            _sceneSettings = sceneSettings;
            _jsonWebServiceProxy = jsonWebServiceProxy;
            _settingsHelper = settingsHelper;
            _vrSelectionHandler = vrSelectionHandler;
            _popupController = popupController;
            _asyncProcessor = asyncProcessor;
            _productVersionController = productVersionController;
            _licenseHelper = licenseHelper;
            _portalHelper = portalHelper;
            _signalBus = signalBus;

            // Builds the language list from specific cultures plus neutral ones, leaving out the
            // invariant culture, ordered by Name; for example the neutral "en" sorts ahead of the
            // specific "en-US".
            var cultures = System.Globalization.CultureInfo.GetCultures(System.Globalization.CultureTypes.SpecificCultures)
                .Select(cultureInfo => cultureInfo);
            var neutralCultures = System.Globalization.CultureInfo.GetCultures(System.Globalization.CultureTypes.NeutralCultures)
                .Except(System.Globalization.CultureInfo.InvariantCulture).Select(cultureInfo => cultureInfo);
            _cultures = cultures.Concat(neutralCultures).OrderBy(cultureInfo => cultureInfo.Name).ToList();
        }

        public void RegisterView(SettingsView view)
        {
            // Each subscription below is bound to the view with AddTo rather than to this
            // controller, so UnregisterView does not dispose them.
            _activeViews.Add(view);

            // Server name
            view.Panel.ServerNameField.ValueChangeStream.Subscribe(_ => OnServerNameValueChanged(view)).AddTo(view);
            // Submitting either server field trims the cached URL and requests verification,
            // whichever of the two fields was edited.
            view.Panel.ServerNameField.SubmitStream.Subscribe(_ => OnServerFieldSubmit()).AddTo(view);
            view.Panel.ServerNameField.Events.ControlPress.Subscribe(_ => OnInputFieldClicked()).AddTo(view);

            // Server url
            view.Panel.ServerUrlField.ValueChangeStream.Subscribe(_ => OnServerUrlValueChanged(view)).AddTo(view);
            view.Panel.ServerUrlField.SubmitStream.Subscribe(_ => OnServerFieldSubmit()).AddTo(view);
            view.Panel.ServerUrlField.Events.ControlPress.Subscribe(_ => OnInputFieldClicked()).AddTo(view);

            // Domain field
            view.Panel.ProxyDomainField.ValueChangeStream.Subscribe(_ => OnDomainValueChanged(view)).AddTo(view);
            // Tab moves focus in a cycle of Domain, Port, Username, Password and back to Domain;
            // the third argument names the field to focus next, not the field that owns the
            // handler.
            view.Panel.ProxyDomainField.Events.KeyDown.Subscribe(args => OnKeyDown(args, view, Fields.Port)).AddTo(view);
            // Submit passes the field's own name, so an incomplete proxy entry refocuses the field
            // that was just submitted.
            view.Panel.ProxyDomainField.SubmitStream.Subscribe((_) => OnProxySubmit(view, Fields.Domain)).AddTo(view);
            view.Panel.ProxyDomainField.Events.ControlPress.Subscribe(_ => OnInputFieldClicked()).AddTo(view);

            // Port Field
            view.Panel.ProxyPortField.ValueChangeStream.Subscribe(_ => OnPortValueChanged(view)).AddTo(view);
            view.Panel.ProxyPortField.Events.KeyDown.Subscribe(args => OnKeyDown(args, view, Fields.Username)).AddTo(view);
            view.Panel.ProxyPortField.SubmitStream.Subscribe((_) => OnProxySubmit(view, Fields.Port)).AddTo(view);
            view.Panel.ProxyPortField.Events.ControlPress.Subscribe(_ => OnInputFieldClicked()).AddTo(view);

            // Username field
            view.Panel.ProxyUsernameField.ValueChangeStream.Subscribe(_ => OnUsernameValueChanged(view)).AddTo(view);
            view.Panel.ProxyUsernameField.Events.KeyDown.Subscribe(args => OnKeyDown(args, view, Fields.Password)).AddTo(view);
            view.Panel.ProxyUsernameField.SubmitStream.Subscribe((_) => OnProxySubmit(view, Fields.Username)).AddTo(view);
            view.Panel.ProxyUsernameField.Events.ControlPress.Subscribe(_ => OnInputFieldClicked()).AddTo(view);

            // Password Field
            view.Panel.ProxyPasswordField.ValueChangeStream.Subscribe(_ => OnPasswordValueChanged(view)).AddTo(view);
            view.Panel.ProxyPasswordField.Events.KeyDown.Subscribe(args => OnKeyDown(args, view, Fields.Domain)).AddTo(view);
            view.Panel.ProxyPasswordField.SubmitStream.Subscribe((_) => OnProxySubmit(view, Fields.Password)).AddTo(view);
            view.Panel.ProxyPasswordField.Events.ControlPress.Subscribe(_ => OnInputFieldClicked()).AddTo(view);

            // Verify Proxy Button
            view.Panel.VerifyProxyButton.Events.ControlPress.Subscribe(_ => OnOnlineButtonPressed(view.Panel.VerifyProxyButton, () => OnProxySubmit(view, Fields.None), true)).AddTo(view);

            // Reset Proxy Button
            view.Panel.ResetProxyButton.Events.ControlPress.Subscribe(_ => OnOnlineButtonPressed(view.Panel.ResetProxyButton, () => _resetProxyStream.OnNext(Unit.Default), true)).AddTo(view);

            // Connect to new server
            view.Panel.ConnectToServerButton.Events.ControlPress.Subscribe(_ => OnOnlineButtonPressed(view.Panel.ConnectToServerButton, () => _verifyServerStream.OnNext(Unit.Default))).AddTo(view);

            // Reset saved url
            view.Panel.ResetSavedUrlButton.Events.ControlPress.Subscribe(_ => OnOnlineButtonPressed(view.Panel.ResetSavedUrlButton, () => _resetServerStream.OnNext(Unit.Default))).AddTo(view);

            // Delete Account
            view.Panel.AccountDeletionButton.Events.ControlPress.Subscribe(_ => OnOnlineButtonPressed(view.Panel.AccountDeletionButton, () => _deleteAccountStream.OnNext(Unit.Default))).AddTo(view);

            // Vr toggle controls
            view.Panel.AutoDetectVrToggleButton.Events.ControlPress.Subscribe(_ => OnAutoDetectVrToggleButtonPressed()).AddTo(view);
            view.Panel.VrToggleButton.Events.ControlPress.Subscribe(_ => OnVrToggleButtonPressed()).AddTo(view);

            // Version buttons
            view.Panel.SuiteVersionPanel.Events.ControlPress.Subscribe(_ => OnSuiteVersionPanelPressed()).AddTo(view);
            view.Panel.AppVersionPanel.Events.ControlPress.Subscribe(_ => OnAppVersionPanelPressed()).AddTo(view);

            // Info Button
            view.Panel.InfoButton.Events.ControlPress.Subscribe(_ => OnOnlineButtonPressed(view.Panel.InfoButton, ()=>_infoStream.OnNext(Unit.Default))).AddTo(view);

            // Logs Button
            view.Panel.LogButton.Events.ControlPress.Subscribe(_ => OnOnlineButtonPressed(view.Panel.LogButton, () => _sendLogsStream.OnNext(Unit.Default))).AddTo(view);

            //Language Option
            view.Panel.LanguageDropdown.SelectedItemChangeStream.Subscribe((args) => OnLanguageDropdownValueChanged(args, view)).AddTo(view);
            // One option per culture, in _cultures order, with the display name as the label and
            // the CultureInfo itself as the tag that is read back when the selection changes.
            foreach (var culture in _cultures)
            {
                view.Panel.LanguageDropdown.AddOption(culture.DisplayName, null, culture);
            }
        }

        /// <summary>
        /// Only stops this controller from updating the view; the subscriptions made in
        /// RegisterView stay tied to the view through their AddTo binding.
        /// </summary>
        public void UnregisterView(SettingsView view)
        {
            _activeViews.Remove(view);
        }

        public async Task<bool> StartSettings(CancellationToken token)
        {
            // Single throws unless exactly one registered view is an active server-settings view,
            // so that view must be registered and active before StartSettings is called.
            var serverView = _activeViews.Single(v => v.PrimaryUiActivationRequirement.Active && v.Type == SettingsView.SettingsViewType.ServerSettings);

            // Default input is switched off for the whole session and switched back on just before
            // returning; both breaks out of the loop lead to that second signal.
            _signalBus.Fire(new DefaultInputRequirementActivateSignal(false));

            //Update s controls
            _isOffline = _portalHelper.IsOffline(_sceneSettings.Server.ApiUrl);
            _autoDetectVr = _vrSelectionHandler.AutoDetectVr;
            _vrPreference = _vrSelectionHandler.SavedPreference;

            // When offline, the server fields start empty rather than showing the stored API URL.
            _serverUrl = _isOffline ? string.Empty : _sceneSettings.Server.ApiUrl;
            // The stored proxy URL is split at the colon into domain and port, the reverse of
            // SaveProxySettings: "host:8080" gives "host" and "8080", while a URL without a colon
            // keeps the whole text as the domain and leaves the port empty.
            _proxyDomain = _sceneSettings.Proxy.Url.Split(':')[0];
            _proxyPort = _sceneSettings.Proxy.Url.Contains(":") ? _sceneSettings.Proxy.Url.Split(':')[1] : string.Empty;
            _proxyUsername = _sceneSettings.Proxy.Username;
            _proxyPassword = _sceneSettings.Proxy.Password;
            _preferredLanguage = _sceneSettings.LanguageInfo.UserPreferredLanguage;

            //Apply to views
            foreach (var view in _activeViews)
            {
                view.Panel.ServerNameField.Text = _isOffline ? string.Empty : ApiHelper.ServerAddressToName(_serverUrl);
                view.Panel.ServerUrlField.Text = _serverUrl;
                UpdateProxyUi(view);

                // FindIndex returns -1 when the preferred language is not in the list, and
                // Math.Max turns that into option 0, the first culture by name.
                view.Panel.LanguageDropdown.SelectedOption = view.Panel.LanguageDropdown.Options[Math.Max(0, _cultures.FindIndex(cultureInfo => cultureInfo.Name == _preferredLanguage))];
                view.Panel.AutoDetectVrToggleCheck.gameObject.SetActive(_autoDetectVr);
                view.Panel.VrToggleCheck.gameObject.SetActive(_vrPreference);
            }

            RefreshViews();

            // Input opens only after the views hold the loaded values, so handlers guarded by
            // _allowInput cannot act on half-filled fields.
            _allowInput = true;

            while (true)
            {
                // Fresh tasks are taken from every subject on each pass, and the task that
                // finishes first picks the branch below; one request is handled per pass.
                var resetServerTask = _resetServerStream.ToAsyncWithErrorDebugLog();
                var verifyServerTask = _verifyServerStream.ToAsyncWithErrorDebugLog();
                var verifyProxyTask = _verifyProxyStream.ToAsyncWithErrorDebugLog();
                var resetProxyTask = _resetProxyStream.ToAsyncWithErrorDebugLog();
                var infoTask = _infoStream.ToAsyncWithErrorDebugLog();
                var deleteAccountTask = _deleteAccountStream.ToAsyncWithErrorDebugLog();
                var sendLogsTask = _sendLogsStream.ToAsyncWithErrorDebugLog();

                var result = await Task.WhenAny(
                    resetServerTask,
                    verifyServerTask,
                    verifyProxyTask,
                    resetProxyTask,
                    infoTask,
                    deleteAccountTask,
                    sendLogsTask);

                // Resetting the server marks the controller offline, returns the license for the
                // current API URL in the background, clears the URL wherever it is stored and ends
                // the session.
                if (result == resetServerTask)
                {
                    _isOffline = true;
                    // Process starts the license return without this loop waiting for it to
                    // finish.
                    _asyncProcessor.Process(_licenseHelper.ReturnLicense(ApiHelper.ApiUrl,null));

                    _serverUrl = string.Empty;
                    foreach (var view in _activeViews)
                    {
                        view.Panel.ServerNameField.Text = string.Empty;
                        view.Panel.ServerUrlField.Text = string.Empty;
                    }
                    SetStatusText("No server saved, returning to login screen.");

                    _portalHelper.SaveApiUrl(string.Empty);
                    _sceneSettings.Server.ApiUrl = string.Empty;
                    _licenseHelper.License = null;
                    // RefreshViews runs after _isOffline has been set, so every view receives the
                    // offline state.
                    RefreshViews();
                    break;
                }
                else if (result == verifyServerTask)
                {
                    // Only a successful connection ends the session; after a failure the error is
                    // already shown and the loop waits for the next request.
                    var didConnect = await VerifyServer(_serverUrl, token);
                    if (didConnect)
                        break;
                }
                else if (result == verifyProxyTask)
                {
                    // The result is not used here; VerifyProxy reports success or failure through
                    // the status text.
                    await VerifyProxy(_serverUrl);
                }
                else if (result == resetProxyTask)
                {
                    SetStatusText("Resetting proxy to default.");

                    // Clears the proxy in scene settings first, then in the cached fields, the
                    // views and the persisted details, so every copy agrees after the reset.
                    _sceneSettings.Proxy.Url = "";
                    _sceneSettings.Proxy.Username = "";
                    _sceneSettings.Proxy.Password = "";
                    _proxyDomain = string.Empty;
                    _proxyPort = string.Empty;
                    _proxyUsername = string.Empty;
                    _proxyPassword = string.Empty;
                    // The cached _proxy* fields are cleared and every view is refreshed.
                    foreach (var view in _activeViews)
                    {
                        UpdateProxyUi(view);
                    }

                    _jsonWebServiceProxy.SaveProxyDetails("", "", "");
                    SetStatusText("Reset proxy to default.", false);
                }
                else if (result == deleteAccountTask)
                {
                    // The portal URL is read once, so the account page and the license return both
                    // use the same server.
                    var portalUrl = _sceneSettings.Server.ApiUrl;
                    await _popupController.DisplayWebViewPage(SettingsWebViewPageStrings.DetailsAccountDeleteWebPageRelativeUrl, portalUrl);
                    _asyncProcessor.Process(_licenseHelper.ReturnLicense(portalUrl, null));
                }
                else if (result == sendLogsTask)
                {
                    await SendReportAsync();
                }
                else if (result == infoTask)
                {
                    await _popupController.OpenThirdPartyAboutInfoPopup();
                }
            }

            _signalBus.Fire(new DefaultInputRequirementActivateSignal(true));
            return true;
        }

        /// <summary>
        /// Passes each registered view the opposite of _isOffline; it is called after loading and
        /// after the server reset changes that flag.
        /// </summary>
        public void RefreshViews()
        {
            foreach (var view in _activeViews)
            {
                view.Show(!_isOffline);
            }
        }

        /// <summary>
        /// Copies the four cached proxy values into one view's fields without touching scene
        /// settings.
        /// </summary>
        void UpdateProxyUi(SettingsView view)
        {
            view.Panel.ProxyDomainField.Text = _proxyDomain;
            view.Panel.ProxyPortField.Text = _proxyPort;
            view.Panel.ProxyUsernameField.Text = _proxyUsername;
            view.Panel.ProxyPasswordField.Text = _proxyPassword;
        }

        /// <summary>
        /// Asks the server at url for its info; on success it switches the active API URL to the
        /// new server, otherwise it shows the error, and either way it returns whether the request
        /// succeeded.
        /// </summary>
        async Task<bool> VerifyServer(string url, CancellationToken token)
        {
            var serverInfoResult = await _portalHelper.GetServerInfo(url);
            if (serverInfoResult.Succeeded)
            {
                // A valid license is returned to ApiHelper.ApiUrl before that URL is replaced
                // below, so the return goes to the previous server.
                if (_licenseHelper.IsLicenseValid)
                {
                    _asyncProcessor.Process(_licenseHelper.ReturnLicense(ApiHelper.ApiUrl, _licenseHelper.License));
                }

                // Trailing characters from UrlUtil.PathSeparators are stripped, and this trimmed
                // form is what gets stored as the API URL.
                var fullUrl = _serverUrl.TrimEnd(UrlUtil.PathSeparators);
                // The product version step runs for the new URL before anything is saved, and it
                // is the only step here that receives the cancellation token.
                await _productVersionController.StartProductVersion(fullUrl, false, token);

                SetStatusText("Connected to the server. Returning to login screen");

                // The new URL goes to ApiHelper first, then to persistence, then to scene
                // settings.
                ApiHelper.ApiUrl = fullUrl;
                _portalHelper.SaveApiUrl(ApiHelper.ApiUrl);
                _sceneSettings.Server.ApiUrl = ApiHelper.ApiUrl;
            }
            else
            {
                SetStatusText(serverInfoResult.ErrorMessage,true);

            }

            return serverInfoResult.Succeeded;
        }

        /// <summary>
        /// Cancels any earlier verification, then waits its turn on the semaphore, so verifications
        /// run one after another and only the newest token is left uncancelled.
        /// </summary>
        async Task<bool> VerifyProxy(string url)
        {
            CancelCurrentProxyVerifyTask();
            _proxyVerifyCancelSource = new CancellationTokenSource();
            await _proxyVerifySemaphore.WaitAsync();

            try
            {
                ResetLastError();
                SetStatusText("Verifying proxy settings.");
                // Save current proxy details, in case we get cancelled while verifying
                var currentProxyUrl = _sceneSettings.Proxy.Url;
                var currentProxyUsername = _sceneSettings.Proxy.Username;
                var currentProxyPassword = _sceneSettings.Proxy.Password;

                // The cached fields are applied and persisted before the request, so the settings
                // under test are in place when GetServerInfo runs.
                SaveProxySettings();

                var serverInfoResult = await _portalHelper.GetServerInfo(url, _proxyVerifyCancelSource.Token);

                if (serverInfoResult.Succeeded)
                {
                    SetStatusText("Proxy settings have been verified.", false);
                }
                else
                {
                    // On failure, the values captured above are written back to scene settings and
                    // persisted again, which undoes SaveProxySettings.
                    _sceneSettings.Proxy.Url = currentProxyUrl;
                    _sceneSettings.Proxy.Username = currentProxyUsername;
                    _sceneSettings.Proxy.Password = currentProxyPassword;
                    _jsonWebServiceProxy.SaveProxyDetails(_sceneSettings.Proxy.Url, _sceneSettings.Proxy.Username, _sceneSettings.Proxy.Password);
                    SetStatusText(serverInfoResult.ErrorMessage, true);
                }

                return serverInfoResult.Succeeded;
            }
            finally
            {
                // Released in finally, so an exception during the request does not leave later
                // verifications waiting forever.
                _proxyVerifySemaphore.Release();
            }
        }

        /// <summary>
        /// Sends the error report through the assert popup sender and reports the outcome to both
        /// the log and the status bar; a failure is shown as an error.
        /// </summary>
        async Task SendReportAsync()
        {
            Log.Info("Sending error report...");
            SetStatusText("Sending error report...");

            var success = await _assertPopupErrorSender.SendReportAsync($"user specified log");

            if (success)
            {
                Log.Info("Error report sent successfully.");
                SetStatusText("Error report sent successfully.");
            }
            else
            {
                Log.Info("Error report failed to send.");
                SetStatusText("Error report failed to send.",true);
            }
        }

        /// <summary>
        /// Shared gate for buttons that need the server: a non-interactable button does nothing,
        /// being offline shows a notice instead, and the action runs only once StartSettings has
        /// opened input.
        /// </summary>
        void OnOnlineButtonPressed(IMgButton button, Action action, bool cancelProxyTask = false)
        {
            if (!button.IsInteractable())
                return;

            if (_isOffline)
            {
                SetStatusText("You are currently offline");
                return;
            }

            if (_allowInput)
            {
                // Proxy buttons cancel an in-flight verification first, so its token is cancelled
                // before the new action starts.
                if (cancelProxyTask)
                    CancelCurrentProxyVerifyTask();

                action();
            }
        }

        /// <summary>
        /// Flips the auto-detect flag, writes it to the VR handler and shows the new state on every
        /// view's check mark.
        /// </summary>
        void OnAutoDetectVrToggleButtonPressed()
        {
            if (_allowInput)
            {
                _autoDetectVr = !_autoDetectVr;
                _vrSelectionHandler.AutoDetectVr = _autoDetectVr;

                foreach (var view in _activeViews)
                {
                    view.Panel.AutoDetectVrToggleCheck.gameObject.SetActive(_autoDetectVr);
                }
            }
        }

        /// <summary>
        /// Same pattern as the auto-detect toggle, applied to the saved VR preference.
        /// </summary>
        void OnVrToggleButtonPressed()
        {
            if (_allowInput)
            {
                _vrPreference = !_vrPreference;
                _vrSelectionHandler.SavedPreference = _vrPreference;

                foreach (var view in _activeViews)
                {
                    view.Panel.VrToggleCheck.gameObject.SetActive(_vrPreference);
                }
            }
        }

        /// <summary>
        /// Pressing a version panel copies its version text to the clipboard; no input gate applies
        /// to it.
        /// </summary>
        void OnSuiteVersionPanelPressed()
        {
            Clipboard.Text = BuildVersionHelper.SuiteVersionInfo.NullSafeToString();
        }

        void OnAppVersionPanelPressed()
        {
            Clipboard.Text = BuildVersionHelper.VersionInfo.NullSafeToString();
        }

        /// <summary>
        /// Clicking any input field while offline only shows the offline notice; the field itself
        /// is not blocked here.
        /// </summary>
        void OnInputFieldClicked()
        {
            if (_isOffline)
            {
                SetStatusText("You are currently offline");
            }
        }
        /// <summary>
        /// A name edit is converted to an address. The source view gets only the new address, other
        /// views get both values, and the source is skipped so the text being typed is not
        /// overwritten.
        /// </summary>
        void OnServerNameValueChanged(SettingsView sourceView)
        {
            // Changes the field does not report as modified are ignored and leave the cached URL
            // untouched.
            if (!sourceView.Panel.ServerNameField.IsModified)
                return;

            var serverName = sourceView.Panel.ServerNameField.Text;
            _serverUrl = ApiHelper.ServerNameToAddress(sourceView.Panel.ServerNameField.Text);
            sourceView.Panel.ServerUrlField.Text = _serverUrl;
            foreach (var view in _activeViews)
            {
                if (view == sourceView)
                    continue;
                view.Panel.ServerNameField.Text = serverName;
                view.Panel.ServerUrlField.Text = _serverUrl;
            }
        }

        /// <summary>
        /// Mirror image of the name handler: the URL is stored as typed and the name is derived
        /// from it.
        /// </summary>
        void OnServerUrlValueChanged(SettingsView sourceView)
        {
            if (!sourceView.Panel.ServerUrlField.IsModified)
                return;

            _serverUrl = sourceView.Panel.ServerUrlField.Text;
            var serverName = ApiHelper.ServerAddressToName(_serverUrl);
            sourceView.Panel.ServerNameField.Text = serverName;
            foreach (var view in _activeViews)
            {
                if (view == sourceView)
                    continue;
                view.Panel.ServerNameField.Text = serverName;
                view.Panel.ServerUrlField.Text = _serverUrl;
            }
        }

        /// <summary>
        /// Only the cached URL is trimmed; the field text keeps its spaces.
        /// </summary>
        void OnServerFieldSubmit()
        {
            // Remove empty spaces (otherwise request fails)
            _serverUrl = _serverUrl.Trim();
            _verifyServerStream.OnNext(Unit.Default);
        }

        /// <summary>
        /// The four proxy handlers below share one pattern: store the typed text in the cached
        /// field and copy it into every other view, leaving scene settings alone until a
        /// verification saves them.
        /// </summary>
        void OnDomainValueChanged(SettingsView sourceView)
        {
            if(!sourceView.Panel.ProxyDomainField.IsModified)
                return;

            _proxyDomain = sourceView.Panel.ProxyDomainField.Text;
            foreach (var view in _activeViews)
            {
                if (view == sourceView)
                    continue;
                view.Panel.ProxyDomainField.Text = _proxyDomain;
            }
        }

        void OnPortValueChanged(SettingsView sourceView)
        {
            if (!sourceView.Panel.ProxyPortField.IsModified)
                return;

            _proxyPort = sourceView.Panel.ProxyPortField.Text;
            foreach (var view in _activeViews)
            {
                if (view == sourceView)
                    continue;
                view.Panel.ProxyPortField.Text = _proxyPort;
            }
        }

        void OnUsernameValueChanged(SettingsView sourceView)
        {
            if (!sourceView.Panel.ProxyUsernameField.IsModified)
                return;

            _proxyUsername = sourceView.Panel.ProxyUsernameField.Text;
            foreach (var view in _activeViews)
            {
                if (view == sourceView)
                    continue;
                view.Panel.ProxyUsernameField.Text = _proxyUsername;
            }
        }

        void OnPasswordValueChanged(SettingsView sourceView)
        {
            if (!sourceView.Panel.ProxyPasswordField.IsModified)
                return;

            _proxyPassword = sourceView.Panel.ProxyPasswordField.Text;
            foreach (var view in _activeViews)
            {
                if (view == sourceView)
                    continue;
                view.Panel.ProxyPasswordField.Text = _proxyPassword;
            }
        }

        /// <summary>
        /// Events already used are left alone; a Tab is marked as used so no other handler acts on
        /// it, then the target field is activated with the caret after its last character.
        /// </summary>
        void OnKeyDown(IMgKeyDownArgs args, SettingsView view, Fields fieldName)
        {
            if (args.IsUsed)
                return;

            if (args.KeyCode == MgKeys.Tab)
            {
                args.Use();

                // Fields.None matches no case, so nothing is focused for it.
                switch (fieldName)
                {
                    case Fields.Port:
                        view.Panel.ProxyPortField.ActivateInputField();
                        view.Panel.ProxyPortField.SelectionFocusPosition = view.Panel.ProxyPortField.Text.Length;
                        break;
                    case Fields.Username:
                        view.Panel.ProxyUsernameField.ActivateInputField();
                        view.Panel.ProxyUsernameField.SelectionFocusPosition = view.Panel.ProxyUsernameField.Text.Length;
                        break;
                    case Fields.Password:
                        view.Panel.ProxyPasswordField.ActivateInputField();
                        view.Panel.ProxyPasswordField.SelectionFocusPosition = view.Panel.ProxyPasswordField.Text.Length;
                        break;
                    case Fields.Domain:
                        view.Panel.ProxyDomainField.ActivateInputField();
                        view.Panel.ProxyDomainField.SelectionFocusPosition = view.Panel.ProxyDomainField.Text.Length;
                        break;
                }
            }
        }

        /// <summary>
        /// The null-conditional call is skipped when no source exists, and clearing the field makes
        /// a second call do nothing.
        /// </summary>
        void CancelCurrentProxyVerifyTask()
        {
            _proxyVerifyCancelSource?.CancelAndDispose();
            _proxyVerifyCancelSource = null;
        }

        /// <summary>
        /// Verification is requested only when all four proxy values are empty, which clears the
        /// proxy, or when all four are filled and the port parses as a ushort; for example "8080"
        /// passes, while "70000" exceeds 65535 and refocuses the port field.
        /// </summary>
        void OnProxySubmit(SettingsView view, Fields fieldName)
        {
            if (_proxyDomain == string.Empty && _proxyPort == string.Empty && _proxyUsername == string.Empty && _proxyPassword == string.Empty)
            {
                CancelCurrentProxyVerifyTask();
                _verifyProxyStream.OnNext(Unit.Default);
            }
            // All fields need to be filled or none filled out.
            else if (_proxyDomain != string.Empty && _proxyPort != string.Empty && _proxyUsername != string.Empty && _proxyPassword != string.Empty)
            {
                if (ushort.TryParse(_proxyPort, out _))
                {
                    CancelCurrentProxyVerifyTask();
                    _verifyProxyStream.OnNext(Unit.Default);
                }
                else
                {
                    SetStatusText("Port Field Error. Port field must be a number between 0 and 65535.", isError: true);
                    view.Panel.ProxyPortField.ActivateInputField();
                    view.Panel.ProxyPortField.SelectionFocusPosition = view.Panel.ProxyPortField.Text.Length;
                }
            }
            else
            {
                // A partly filled entry refocuses the field that was submitted; from the Verify
                // button fieldName is None, so nothing is focused.
                switch (fieldName)
                {
                    case Fields.Port:
                        view.Panel.ProxyPortField.ActivateInputField();
                        view.Panel.ProxyPortField.SelectionFocusPosition = view.Panel.ProxyPortField.Text.Length;
                        break;
                    case Fields.Username:
                        view.Panel.ProxyUsernameField.ActivateInputField();
                        view.Panel.ProxyUsernameField.SelectionFocusPosition = view.Panel.ProxyUsernameField.Text.Length;
                        break;
                    case Fields.Password:
                        view.Panel.ProxyPasswordField.ActivateInputField();
                        view.Panel.ProxyPasswordField.SelectionFocusPosition = view.Panel.ProxyPasswordField.Text.Length;
                        break;
                    case Fields.Domain:
                        view.Panel.ProxyDomainField.ActivateInputField();
                        view.Panel.ProxyDomainField.SelectionFocusPosition = view.Panel.ProxyDomainField.Text.Length;
                        break;
                }
            }
        }

        /// <summary>
        /// Only user selections made after StartSettings are handled. The tag set in RegisterView
        /// gives the culture whose Name is stored in scene settings and in the saved settings,
        /// which are then persisted.
        /// </summary>
        void OnLanguageDropdownValueChanged(DropdownSelectionChange args, SettingsView sourceView)
        {
            if (_allowInput && args.UserModified)
            {
                _preferredLanguage = (sourceView.Panel.LanguageDropdown.SelectedOption.Tag as System.Globalization.CultureInfo).Name;
                _sceneSettings.LanguageInfo.UserPreferredLanguage = _preferredLanguage;
                _settingsHelper.GetSettings().LanguageInfo.UserPreferredLanguage = _preferredLanguage;
                _settingsHelper.SaveSettings();

                // The index search repeats the fallback used by StartSettings: an unknown name
                // selects option 0.
                var targetOptionIndex = 0;
                for(var index = 0; index < _cultures.Count; index++)
                {
                    if (_cultures[index].Name == _preferredLanguage) {
                        targetOptionIndex = index;
                        break;
                    }
                }

                foreach (var view in _activeViews)
                {
                    if (view == sourceView)
                        continue;
                    // Other views are set by index, which works because every dropdown received
                    // its options in _cultures order.
                    view.Panel.LanguageDropdown.SelectedOption = view.Panel.LanguageDropdown.Options[targetOptionIndex];
                }
            }
        }

        /// <summary>
        /// Status text travels as a signal; isError marks the message as an error.
        /// </summary>
        void SetStatusText(string message = "", bool isError = false)
        {
            _signalBus.Fire(new FrontendStatusMessageSignal(message, isError, false));
        }

        /// <summary>
        /// Fires the signal that resets the last error message; VerifyProxy sends it before showing
        /// its own status.
        /// </summary>
        void ResetLastError()
        {
            _signalBus.Fire(FrontendStatusMessageSignal.ResetLastError);
        }

        /// <summary>
        /// Builds "domain:port" only when both parts are present, so "host" and "8080" give
        /// "host:8080", and otherwise stores an empty URL; the credentials are copied as they are,
        /// then all three values are persisted.
        /// </summary>
        void SaveProxySettings()
        {
            if (string.IsNullOrEmpty(_proxyDomain) || string.IsNullOrEmpty(_proxyPort))
            {
                _sceneSettings.Proxy.Url = "";
            }
            else
            {
                _sceneSettings.Proxy.Url = _proxyDomain + ":" + _proxyPort;
            }

            _sceneSettings.Proxy.Username = _proxyUsername;
            _sceneSettings.Proxy.Password = _proxyPassword;

            _jsonWebServiceProxy.SaveProxyDetails(_sceneSettings.Proxy.Url, _sceneSettings.Proxy.Username, _sceneSettings.Proxy.Password);
        }

        /// <summary>
        /// Names the field that a Tab or submit should focus; None is passed by the Verify button
        /// and focuses nothing.
        /// </summary>
        enum Fields
        {
            Domain,
            Port,
            Username,
            Password,
            None
        }
    }
}
