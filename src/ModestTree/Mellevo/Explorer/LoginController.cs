/*
 * Runs the sign-in form across any number of registered views. The username, password and toggle
 * state live in this controller and are mirrored to every view. Button handlers only push into
 * Subjects, and StartLogin and StartAnonymousLogin loop by awaiting the first press on those
 * streams. Each pass then validates the server, signs in by password, saved refresh token or QR
 * session, and hands control to the navigation bar. A success stores the user and tokens on both
 * ProductSceneSettings.Server and ApiHelper. Logging out or going online from the navigation bar
 * clears or resets that state and sends the loop back to the form, and _allowInput gates every
 * button handler.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using ModestTree.Common;
using ModestTree.Dalrelor;
using ModestTree.Dalrelor.Unity;
using ModestTree.Util;
using Newtonsoft.Json;
using UniRx;
using UnityEngine;
using Zenject;

namespace ModestTree.Mellevo.Explorer
{
    /// <summary>
    /// As an IInitializable, Initialize is called by Zenject once after construction.
    /// </summary>
    public class LoginController : DisposableCollectorBase, IInitializable
    {
        /// <summary>
        /// Every registered view receives every state change: Show, Hide, status text, toggles and
        /// the server label all loop over this list.
        /// </summary>
        readonly List<LoginView> _activeViews = new();
        readonly ProductSceneSettings _sceneSettings;
        readonly ICommonPopupHandler _popupHandler;
        readonly AccountRegistrationController _accountRegistrationController;
        readonly NavigationBarController _navigationBarController;
        readonly ServerSelectController _serverSelectController;
        readonly PasswordResetController _passwordResetController;
        readonly SavedSettingsHelper _savedSettingsHelper;
        readonly PopupController _popupController;
        readonly ProjectsHelper _projectsHelper;
        readonly LicenseHelper _licenseHelper;
        readonly UserDataModel _userDataModel;
        readonly QrController _qrController;
        readonly SignalBus _signalBus;
        readonly PortalHelper _portalHelper;

        /// <summary>
        /// Each button feeds one Subject, and a Subject does not replay. A press counts only if a
        /// login loop is awaiting First() on that stream at that moment; presses at any other time
        /// are dropped.
        /// </summary>
        readonly Subject<Unit> _accountRegistrationStream = new();
        readonly Subject<Unit> _passwordResetStream = new();
        readonly Subject<Unit> _serverSelectStream = new();
        readonly Subject<Unit> _qrStream = new();
        readonly Subject<Unit> _loginStream = new();
        readonly Subject<Unit> _backStream = new();

        /// <summary>
        /// The form state is shared by all views and kept across Hide and Show, so reopening the
        /// form restores the fields and toggles.
        /// </summary>
        bool _showPassword;
        bool _allowInput;
        bool _rememberMe;
        bool _autoLogin;
        /// <summary>
        /// Set once in Initialize; it hides the scan button in Show and blocks
        /// OnQrScanButtonPressed.
        /// </summary>
        bool _qrEnabled;
        /// <summary>
        /// Chooses the anonymous layout in Show: Back and "Continue" are shown, and the server,
        /// account and QR controls are hidden.
        /// </summary>
        bool _isAnon;
        string _username;
        string _password;
        string _serverName;
        /// <summary>
        /// URL of the last server that ValidateServer accepted. While ApiHelper.ApiUrl still equals
        /// it, the check and the feature lookup are skipped; an empty or null value forces a new
        /// check.
        /// </summary>
        string _verifiedServer;

        public LoginController(
            AccountRegistrationController accountRegistrationController,
            NavigationBarController navigationBarController,
            PasswordResetController passwordResetController,
            ServerSelectController serverSelectController,
            ProductSceneSettings sceneSettings,
            SavedSettingsHelper savedSettingsHelper,
            ICommonPopupHandler popupHandler,
            PopupController popupController,
            ProjectsHelper projectsHelper,
            UserDataModel userDataModel,
            LicenseHelper licenseHelper,
            PortalHelper portalHelper,
            QrController qrController,
            SignalBus signalBus)
        {
            _accountRegistrationController = accountRegistrationController;
            _navigationBarController = navigationBarController;
            _passwordResetController = passwordResetController;
            _serverSelectController = serverSelectController;
            _sceneSettings = sceneSettings;
            _savedSettingsHelper = savedSettingsHelper;
            _popupHandler = popupHandler;
            _popupController = popupController;
            _projectsHelper = projectsHelper;
            _userDataModel = userDataModel;
            _licenseHelper = licenseHelper;
            _portalHelper = portalHelper;
            _qrController = qrController;
            _signalBus = signalBus;
        }
        
        public void Initialize()
        {
            // QR sign-in is turned off on Oculus Quest and on for every other platform.
            if (UnityPlatformHelper.IsOculusQuest)
            {
                _qrEnabled = false;
            }
            else
            {
                _qrEnabled = true;
            }

            ApiHelper.ApiUrlStream
                .Subscribe(OnApiUrlChanged)
                .AddTo(this);

            // Calling the handler directly after subscribing sets _serverName and the labels from
            // the current URL at once, instead of waiting for the next change.
            OnApiUrlChanged(ApiHelper.ApiUrl);
        }

        /// <summary>
        /// Binds one view's buttons and fields to this controller, then copies the current state
        /// into it. The button and field subscriptions are added to the view, while the input-field
        /// navigation group is added to this controller.
        /// </summary>
        public void RegisterView(LoginView view)
        {
            _activeViews.Add(view);

            view.Panel.ForgotPasswordButton.Events.ControlPress
                .Subscribe(() => OnForgotPasswordButtonPressed())
                .AddTo(view);

            view.Panel.ChangeServerButton.Events.ControlPress
                .Subscribe(() => OnChangeServerButtonPressed())
                .AddTo(view);

            view.Panel.RegisterButton.Events.ControlPress
                .Subscribe(() => OnRegisterButtonPressed())
                .AddTo(view);

            view.Panel.ScanQrButton.Events.ControlPress
                .Subscribe(() => OnQrScanButtonPressed())
                .AddTo(view);

            view.Panel.LoginButton.Events.ControlPress
                .Subscribe(() => OnLoginButtonPressed())
                .AddTo(view);

            view.Panel.BackButton.Events.ControlPress
                .Subscribe(() => OnBackButtonPressed())
                .AddTo(view);

            view.Panel.ShowPasswordButton.Events.ControlPress
                .Subscribe(() => OnShowPasswordButtonPressed())
                .AddTo(view);

            view.Panel.RememberMeButton.Events.ControlPress
                .Subscribe(() => OnRememberMeButtonPressed())
                .AddTo(view);

            var navGroup = new MgInputFieldNavigationGroup();
            navGroup.Add(view.Panel.UsernameField);
            navGroup.Add(view.Panel.PasswordField);
            navGroup.AddTo(this);

            // The source view is passed along so the sync can skip the view that produced the
            // change.
            view.Panel.UsernameField.ValueChangeStream
                .Subscribe(_ => OnUsernameValueChanged(view))
                .AddTo(view);

            view.Panel.UsernameField.SubmitStream
                .Subscribe(_ => OnUsernameSubmit(view))
                .AddTo(view);

            view.Panel.UsernameField.Events.FocusGained
                .Subscribe(_ => OnUsernameFocusGained())
                .AddTo(view);

            view.Panel.UsernameField.Events.FocusLost
                .Subscribe(_ => OnUsernameFocusLost())
                .AddTo(view);

            view.Panel.PasswordField.ValueChangeStream
                .Subscribe(_ => OnPasswordValueChanged(view))
                .AddTo(view);

            view.Panel.PasswordField.SubmitStream
                .Subscribe(_ => OnPasswordSubmit(view))
                .AddTo(view);

            view.Panel.PasswordField.Events.FocusGained
                .Subscribe(_ => OnPasswordFocusGained())
                .AddTo(view);

            view.Panel.PasswordField.Events.FocusLost
                .Subscribe(_ => OnPasswordFocusLost())
                .AddTo(view);

            // A view registered partway through a login shows the same fields and toggles as the
            // others, but its status line starts empty even if the others show a message.
            view.Panel.Status.Text = string.Empty;
            view.Panel.Status.Color = view.Panel.StatusDefaultColor;

            view.Panel.UsernameField.Text = _username;
            view.Panel.PasswordField.Text = _password;
            view.Panel.PasswordField.OverridePasswordTextAsVisible = _showPassword;
            view.Panel.PasswordShowIcon.gameObject.SetActive(!_showPassword);
            view.Panel.PasswordHideIcon.gameObject.SetActive(_showPassword);
            view.Panel.RememberMeCheckmark.gameObject.SetActive(_rememberMe);
            view.Panel.CurrentApiUrlLabel.SetTextWithEllipsis(_serverName);
        }

        /// <summary>
        /// Only stops the fan-out to this view; its subscriptions were added to the view itself.
        /// </summary>
        public void UnregisterView(LoginView view)
        {
            _activeViews.Remove(view);
        }

        /// <summary>
        /// Loops until a login and the navigation-bar session finish. Every return in it is true,
        /// and cancellation ends it only through ThrowIfCancellationRequested.
        /// </summary>
        public async Task<bool> StartLogin(bool tryAutoLogin, CancellationToken token)
        {
            // A log-in kept by "Remember me" (its saved token, which the frontend's start took
            // back) signs in again with that token.
            var savedUsername = _portalHelper.GetSavedUsername();
            // A saved sign-in needs both a saved username and a saved refresh token. Setting
            // _rememberMe makes TryLogin use ApiHelper.RefreshToken instead of the password
            // whenever that token is set, and a non-empty _password keeps the empty-field check
            // below from stopping the attempt.
            if (tryAutoLogin && !string.IsNullOrEmpty(savedUsername)
                && !string.IsNullOrEmpty(_portalHelper.GetSavedRefeshToken()))
            {
                _rememberMe = true;
                _username = savedUsername;
                _password = "Token";
                _autoLogin = true;
            }

            _isAnon = false;
            Show();

            while (true)
            {
                SetInteractableState(true);

                // Three triggers skip waiting for a press: the saved-token login (only on the
                // first pass, because tryAutoLogin is cleared below), ApiHelper.AllowAutoLogin,
                // and a deep link that has a valid login. The last two are not cleared here, so
                // while either holds, every pass tries again without a press.
                if ((tryAutoLogin && _autoLogin) 
                    || ApiHelper.AllowAutoLogin
                    || _sceneSettings.DeepLink.HasValidLogin())
                {
                    tryAutoLogin = false;

                    if (string.IsNullOrEmpty(_username)
                        || string.IsNullOrEmpty(_password))
                    {
                        SetStatusText("Username/Password cannot be empty", true);
                    }
                    else if (!await ValidateServer(token))
                    {
                        // Server validation failed: its message stays until the user presses
                        // log in, as after a failed log-in below.
                    }
                    else if (await ProcessLogin(token))
                    {
                        // A false result means the user logged out or went online from the
                        // navigation bar, so the loop starts over.
                        if (await LaunchNavigationBar(token))
                        {
                            return true;
                        }

                        continue;
                    }

                    // Reached after any failure in this branch. It waits for a log-in press or a
                    // field submit, then falls through to the shared validate-and-login steps
                    // after the if/else, so the user's retry runs there.
                    await _loginStream.First();
                    token.ThrowIfCancellationRequested();
                    SetInteractableState(false);
                }
                else
                {
                    // Shown again because a sub-flow chosen on an earlier pass may have hidden the
                    // views.
                    Show();
                    // Wait for user input
                    var accountRegistrationTask = _accountRegistrationStream.First().AsTask();
                    var serverSelectTask = _serverSelectStream.First().AsTask();
                    var loginTask = _loginStream.First().AsTask();
                    var passwordResetTask = _passwordResetStream.First().AsTask();
                    var qrTask = _qrStream.First().AsTask();

                    // Use whichever button was pressed to determine what to do
                    var result = await Task.WhenAny(
                        accountRegistrationTask,
                        serverSelectTask,
                        loginTask,
                        passwordResetTask,
                        qrTask);
                    token.ThrowIfCancellationRequested();
                    // The last message stays shown until the user's next press.
                    SetStatusText();

                    // Each sub-flow hides the form and disables input while it runs. The continue
                    // then returns to the top, which shows the form again through the else branch.
                    if (result == serverSelectTask)
                    {
                        Hide();
                        SetInteractableState(false);
                        await _serverSelectController.StartServerSelect(null, null, token);
                        SetInteractableState(true);
                        continue;
                    }

                    if (result == accountRegistrationTask)
                    {
                        Hide();
                        SetInteractableState(false);
                        await _accountRegistrationController.Start(token);
                        SetInteractableState(true);
                        continue;
                    }

                    if (result == passwordResetTask)
                    {
                        Hide();
                        SetInteractableState(false);
                        await _passwordResetController.Start(token);
                        SetInteractableState(true);
                        continue;
                    }

                    // The form stays visible while the camera is used, showing a status line in
                    // place of the hidden views.
                    if (result == qrTask)
                    {
                        SetInteractableState(false);
                        SetStatusText("Launching camera access...", false);
                        var code = await _qrController.GetQrCode(token);
                        token.ThrowIfCancellationRequested();
                        SetStatusText();

                        if (string.IsNullOrEmpty(code))
                        {
                            await _popupHandler.DisplayMessageAsync("Message", "Failed to load QR", "OK", token);
                            continue;
                        }

                        // The && short-circuits, so the navigation bar starts only after
                        // ProcessQrCode succeeds. Either step failing returns to the form.
                        if (await ProcessQrCode(code, token)
                            && await LaunchNavigationBar(token))
                        {
                            return true;
                        }

                        continue;
                    }

                    // A log-in press disables input and falls through to the shared steps below.
                    SetInteractableState(false);
                }

                // Shared by the pressed-login path and by a retry after an automatic attempt has
                // failed.
                if (!await ValidateServer(token))
                {
                    // Server validation failed 
                    continue;
                }

                if (!await ProcessLogin(token))
                {
                    continue;
                }

                if (await LaunchNavigationBar(token))
                {
                    return true;
                }
            }
        }

        /// <summary>
        /// The same loop with only Back and Continue. It never calls ProcessLogin, so it goes
        /// straight from the server check to LaunchNavigationBar without signing in an account. It
        /// returns false only for Back.
        /// </summary>
        public async Task<bool> StartAnonymousLogin(CancellationToken token)
        {
            _isAnon = true;
            Show();

            while (true)
            {
                SetInteractableState(true);

                var backTask = _backStream.First().AsTask();
                var loginTask = _loginStream.First().AsTask();
                var result = await Task.WhenAny(backTask, loginTask);
                token.ThrowIfCancellationRequested();
                // The last message stays shown until the user's next press.
                SetStatusText();

                if (result == backTask)
                {
                    return false;
                }

                SetInteractableState(false);

                if(!await ValidateServer(token))
                {
                    // Server validation failed 
                    continue;
                }

                if (await LaunchNavigationBar(token))
                {
                    return true;
                }
            }
        }

        /// <summary>
        /// Loads the profile and projects, fires the hide-loading signal and hides the form, then
        /// blocks in the navigation bar. The result is the inverse of StartNavigationBar: true when
        /// the navigation bar ended some other way, and false after Logout or GoOnline, when the
        /// form must come back.
        /// </summary>
        async Task<bool> LaunchNavigationBar(CancellationToken token)
        {
            SetStatusText("Getting user profile...", false);
            var user = await _portalHelper.GetUserProfile(ApiHelper.UserId);
            // Store user data that will be reused across scenes
            _userDataModel.UpdateProfile(user);

            // Local projects are refreshed before the online ones, and only the online refresh
            // takes the token.
            SetStatusText("Getting user projects...", false);
            _projectsHelper.Reset();
            _projectsHelper.RefreshLocalProjects();
            await _projectsHelper.RefreshOnlineProjects(token);
            SetStatusText("", false);

            _signalBus.Fire(ShowLoadingScreenSignal.HideLoading);

            Hide();

            if (!await StartNavigationBar(token))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Cached by URL. After a failed password attempt, for example, the next try for the same
        /// ApiHelper.ApiUrl returns true at once, with no request, and goes straight to
        /// ProcessLogin.
        /// </summary>
        async Task<bool> ValidateServer(CancellationToken token)
        {
            if (!string.IsNullOrEmpty(_verifiedServer)
                && _verifiedServer == ApiHelper.ApiUrl)
            {
                return true;
            }

            SetStatusText("Verifying server...", false);
            var serverResult = await _portalHelper.GetServerInfo(ApiHelper.ApiUrl);
            SetStatusText("", false);

            if (!serverResult.Succeeded)
            {
                // An unknown error opens server selection with the current URL and a hint, then
                // returns false so the caller loops. Any other error shows the server's message
                // and clears the cache.
                if (serverResult.ErrorType == ApiHelper.ApiErrorTypes.UnknownError)
                {
                    Hide();
                    SetInteractableState(false);
                    await _serverSelectController.StartServerSelect(
                        ApiHelper.ApiUrl,
                        "Enter a valid organization, check network connection and try again.",
                        token);
                    SetInteractableState(true);
                    Show();
                    return false;
                }

                SetStatusText(serverResult.ErrorMessage, true);
                _verifiedServer = string.Empty;
                return false;
            }

            SetStatusText("", false);
            _verifiedServer = ApiHelper.ApiUrl;

            var sceneData = _sceneSettings;

            // The Multiplayer flag is refreshed only when a server is newly validated; cached
            // passes keep the earlier value.
            sceneData.Features.Multiplayer = await _portalHelper.GetFeature("Multiplayer");

            return true;
        }

        /// <summary>
        /// Turns TryLogin's result into a bool that is true only when an access token comes back
        /// and the user can be fetched. A null result, or one without a token, clears both
        /// _password and ApiHelper.RefreshToken, so the next attempt falls to the password checks.
        /// A failed user fetch clears only _password, and an unconfirmed email clears neither.
        /// </summary>
        async Task<bool> ProcessLogin(CancellationToken token)
        {
            SetStatusText("Checking credentials...", false);
            bool loginSuccessful = false;
            var loginResult = await TryLogin(token);
            if (loginResult != null)
            {
                if (loginResult.IsErrorFromEmailNotConfirmed)
                {
                    SetStatusText("Waiting for email confirmation...", false);
                    // Popup shows a message telling user to click confirm email link
                    await _popupController.ShowAccountValidationPopup(_username);
                }
                else if (!string.IsNullOrEmpty(loginResult.AccessToken))
                {
                    SetStatusText("Credentials accepted. Fetching user data...", false);
                    var user = await _portalHelper.GetCurrentUser(loginResult.AccessToken, token);
                    if (user == null)
                    {
                        SetStatusText("Failed to get user data after credentials validation", true);
                        _password = string.Empty;
                    }
                    else
                    {
                        SetStatusText("", false);
                        loginSuccessful = true;
                        // A null QR session id leaves ApiHelper.RevokableSessionId null, so a
                        // later logout has no session to revoke.
                        SaveCredentials(user, loginResult, null);
                    }
                }
                else
                {
                    ApiHelper.RefreshToken = null;
                    _password = string.Empty;
                    SetStatusText(loginResult.ErrorMessage, true);
                }
            }
            else
            {
                ApiHelper.RefreshToken = null;
                _password = string.Empty;
            }

            return loginSuccessful;
        }
        
        /// <summary>
        /// Parses the scanned text as a flat JSON object of strings and posts its session code with
        /// the product and platform. It then polls every five seconds while the portal reports
        /// Waiting, and logs in once the wait ends.
        /// </summary>
        async Task<bool> ProcessQrCode(string code, CancellationToken token)
        {
            var sessionId = string.Empty;
            
            try
            {
                // Text that is not a JSON object of strings throws. JSON null gives a null
                // dictionary, which throws at ContainsKey. Both cases land in the catch.
                var parsedCode = JsonConvert.DeserializeObject<Dictionary<string, string>>(code);
                
                // Without a sessionCode key, sessionId stays empty and the post is still sent.
                if (parsedCode.ContainsKey("sessionCode"))
                {
                    sessionId = parsedCode["sessionCode"];
                }

                if (parsedCode.ContainsKey("apiUrl"))
                {
                    // Switches the server before the session is posted. _verifiedServer then no
                    // longer matches, so the next ValidateServer checks the new server.
                    ApiHelper.ApiUrl = parsedCode["apiUrl"];
                }
            }
            catch (Exception ex)
            {
                Log.Error($"Failed to parse QR code with value '{code}' and error '{ex.Message}'");
                
                await _popupHandler.DisplayMessageAsync(
                    "QR Code Scanned",
                    $"Code is not a valid login code",
                    "OK",
                    token);
                
                return false;
            }

            var sessionRef = await _portalHelper.PostQrCode(
                sessionId,
                _sceneSettings.ProductInfo.Product.ToString(),
                UnityPlatformHelper.CurrentPlatform.ToString());
            
            if (sessionRef == null)
            {
                Log.Error($"Failed to login with QR code. Likely it has expired.");
                
                await _popupHandler.DisplayMessageAsync(
                    "QR Code Scanned",
                    $"QR Code is no longer valid.",
                    "OK",
                    token);
                
                return false;
            }

            // displayCancellationSource lets this method close the wait popup.
            // waitingCancellationSource is cancelled by the popup's continuation; IsCompleted is
            // true for any finished task, so polling stops however the popup ends.
            var waitingCancellationSource = new CancellationTokenSource();
            var displayCancellationSource = new CancellationTokenSource();
            _ = _popupHandler
                .GetChoiceAsync(
                    "QR Code Scanned",
                    "Please wait for approval to login.",
                    displayCancellationSource.Token,
                    new[]
                    {
                        "Cancel"
                    }).ContinueWith((task) =>
                    {
                        if (task.IsCompleted)
                        {
                            waitingCancellationSource.Cancel();
                        }
                    });

            bool checkCode = true;
            // checkCode is reset on each pass and set again only while the portal reports Waiting.
            // A Cancel press during the five-second wait stops the loop before the next
            // CheckQrCode.
            while (checkCode && !waitingCancellationSource.IsCancellationRequested)
            {
                var check = await _portalHelper.CheckQrCode(sessionRef.SessionId);

                checkCode = false;
                // A null check closes the popup, and the loop ends with the false at the bottom.
                if (check == null)
                {
                    // Couldn't login with code
                    displayCancellationSource.Cancel();
                    continue;
                }
                
                if (check.Waiting)
                {
                    checkCode = true;
                    await Awaiters.Seconds(5f);
                    
                    continue;
                }
                
                displayCancellationSource.Cancel();
                
                // Logs in with both the scanned session code and the session id returned by
                // PostQrCode.
                var loginResult = await _portalHelper.LoginQr(sessionId, sessionRef.SessionId);

                if (loginResult == null)
                {
                    SetStatusText("Failed to validate QR credentials", true);
                    return false;
                }
                
                // Validate the access token and fetch the user
                var user = await _portalHelper.GetCurrentUser(loginResult.AccessToken, token);
                if (user == null)
                {
                    SetStatusText("Failed to get user data after credentials validation", true);

                    return false;
                }
                
                // The QR session id is stored so that logout can revoke it.
                SaveCredentials(user, loginResult, sessionRef.SessionId);

                return true;
            }

            return false;
        }
        
        /// <summary>
        /// Writes the user and tokens to both ProductSceneSettings.Server and ApiHelper. The
        /// details are persisted only when Remember me is on.
        /// </summary>
        void SaveCredentials(PortalHelper.User user, PortalHelper.LoginResult loginResult, string qrSessionId)
        {
            var sceneData = _sceneSettings;
            
            sceneData.Server.Username = user.Username;
            sceneData.Server.HasLoggedIn = true;
            sceneData.Server.UserId = user.Id;
            sceneData.Server.AccessToken = loginResult.AccessToken;

            ApiHelper.UserId = user.Id;
            ApiHelper.AccessToken = loginResult.AccessToken;
            ApiHelper.RefreshToken = loginResult.RefreshToken;
            ApiHelper.RevokableSessionId = qrSessionId;
                
            if (_rememberMe)
            {
                _portalHelper.SaveAccountDetails();
            }
        }

        /// <summary>
        /// Returns null after any empty-field message or a null portal reply, each of which leaves
        /// a status message set. An unconfirmed email shows the confirmation popup here and still
        /// returns the result.
        /// </summary>
        async Task<PortalHelper.LoginResult> TryLogin(CancellationToken token)
        {
            var deepLink = _sceneSettings.DeepLink;

            // The shared-link token comes from the deep link's options, and review links never
            // pass it.
            var sharedToken = deepLink.Options?.TryGetValue("sharedlink");
            
            if (deepLink.IsReviewLink)
            {
                sharedToken = null;
            }
                
            PortalHelper.LoginResult loginResult = null;
            // The token path skips the empty-field checks, so it runs even when _password is
            // empty.
            if (_rememberMe && !string.IsNullOrEmpty(ApiHelper.RefreshToken))
            {
                loginResult = await _portalHelper.LoginWithToken(_username, ApiHelper.RefreshToken, sharedToken);
            }
            else
            {
                // The combined check comes first, so empty username and password together give
                // "Username/Password cannot be empty" rather than the username message.
                if (string.IsNullOrEmpty(_username) && string.IsNullOrEmpty(_password))
                {
                    SetStatusText("Username/Password cannot be empty", true);
                    return null;
                }

                if (string.IsNullOrEmpty(_username))
                {
                    SetStatusText("Username cannot be empty", true);
                    return null;
                }

                if (string.IsNullOrEmpty(_password))
                {
                    SetStatusText("Password cannot be empty", true);
                    return null;
                }

                loginResult = await _portalHelper.Login(_username, _password, sharedToken);
            }
            
            token.ThrowIfCancellationRequested();

            if (loginResult != null
                && loginResult.IsErrorFromEmailNotConfirmed)
            {
                SetStatusText("Waiting for email confirmation...", false);
                // Popup shows a message telling user to click confirm email link
                await _popupController.ShowAccountValidationPopup(_username);
                token.ThrowIfCancellationRequested();
            }
            
            if (loginResult == null)
            {
                SetStatusText("Failed to login. Unknown Error", true);
            }
           
            return loginResult;
        }

        /// <summary>
        /// Returns true when the navigation bar ended with Logout or GoOnline, which means the form
        /// must be shown again, and false for any other result.
        /// </summary>
        async Task<bool> StartNavigationBar(CancellationToken token)
        {
            var result = await _navigationBarController.StartNavigationBar(token);

            if (result == NavigationBarController.Result.Logout)
            {
                // A QR session is revoked before the tokens are cleared.
                if (!string.IsNullOrEmpty(ApiHelper.RevokableSessionId))
                {
                    await _portalHelper.RevokeQrSession(ApiHelper.RevokableSessionId);
                    ApiHelper.RevokableSessionId = string.Empty;
                }
                
                // The tokens become empty strings, the saved account details are forgotten, and
                // the form fields and toggles are reset afterwards, so the form reopens empty.
                ApiHelper.UserId = string.Empty;
                ApiHelper.AccessToken = string.Empty;
                ApiHelper.RefreshToken = string.Empty;
                _sceneSettings.Server.HasLoggedIn = false;
                _portalHelper.ForgetSavedAccountDetails();

                if (_sceneSettings.Server.OfflineMode)
                {
                    await GoOnline();
                }

                _username = string.Empty;
                _password = string.Empty;
                _rememberMe = false;
                _showPassword = false;
            }
            else if (result == NavigationBarController.Result.GoOnline)
            {
                // With Remember me on, the saved username and refresh token are restored, so the
                // next attempt takes TryLogin's token path. Without it, the password and all
                // tokens are cleared.
                if (_rememberMe)
                {
                    _username = _portalHelper.GetSavedUsername();
                    _password = "Token";
                    _autoLogin = true;
                    ApiHelper.UserId = _username;
                    ApiHelper.AccessToken = string.Empty;
                    ApiHelper.RefreshToken = _portalHelper.GetSavedRefeshToken();
                }
                else
                {
                    _autoLogin = false;
                    _password = string.Empty;
                    ApiHelper.UserId = string.Empty;
                    ApiHelper.AccessToken = string.Empty;
                    ApiHelper.RefreshToken = string.Empty;
                }

                await GoOnline();
            }
            else
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Leaves offline mode in the scene settings, the saved setting and the projects, then
        /// returns any offline license it holds. error ends up true only when a license exists and
        /// ReturnLicense fails. Example: an empty License gives false and sends no request, while a
        /// set License whose return fails gives true and shows the message.
        /// </summary>
        async Task GoOnline()
        {
            _sceneSettings.Server.HasLoggedIn = false;
            _sceneSettings.Server.OfflineMode = false;
            _portalHelper.SaveOfflineMode(false);
            _projectsHelper.SetOfflineMode(false);
            bool error = !string.IsNullOrEmpty(_licenseHelper.License);

            if (error)
            {
                error = !await _licenseHelper.ReturnLicense(ApiHelper.ApiUrl, _licenseHelper.License);
            }

            if (error)
            {
                SetStatusText("Failed to return offline license", true);
            }

            var sceneData = _sceneSettings;
            sceneData.Features.Multiplayer = await _portalHelper.GetFeature("Multiplayer");
        }

        /// <summary>
        /// Besides showing the views, it reapplies the mode and the form state. In anonymous mode
        /// the server, Remember me, reset, register, QR and divider elements are hidden, Back is
        /// shown, and the login button reads "Continue".
        /// </summary>
        void Show()
        {
            foreach (var view in _activeViews)
            {
                view.Show();
                view.Panel.ChangeServerButton.gameObject.SetActive(!_isAnon);
                // The server image is also hidden on WebGL, even outside anonymous mode.
                view.Panel.CurrentApiUrlImage.gameObject.SetActive(!_isAnon && !UnityPlatformHelper.IsWebGL);
                view.Panel.CurrentApiUrlLabel.gameObject.SetActive(!_isAnon);
                view.Panel.RememberMeButton.gameObject.SetActive(!_isAnon);
                view.Panel.ForgotPasswordButton.gameObject.SetActive(!_isAnon);
                view.Panel.RegisterButton.gameObject.SetActive(!_isAnon);
                view.Panel.ScanQrButton.gameObject.SetActive(!_isAnon && _qrEnabled);
                view.Panel.Split.gameObject.SetActive(!_isAnon);
                view.Panel.Split2.gameObject.SetActive(!_isAnon);

                view.Panel.BackButton.gameObject.SetActive(_isAnon);
                view.Panel.LoginButton.GetComponentInChildren<IMgText>().Text = _isAnon ? "Continue" : "Log in";

                view.Panel.UsernameField.Text = _username;
                view.Panel.PasswordField.Text = _password;
                view.Panel.PasswordField.OverridePasswordTextAsVisible = _showPassword;
                view.Panel.PasswordShowIcon.gameObject.SetActive(!_showPassword);
                view.Panel.PasswordHideIcon.gameObject.SetActive(_showPassword);
                view.Panel.RememberMeCheckmark.gameObject.SetActive(_rememberMe);
            }
        }

        void Hide()
        {
            foreach (var view in _activeViews)
            {
                view.Hide();
            }
        }

        void OnUsernameValueChanged(LoginView sourceView)
        {
            // Because MinigUI InputField fires value change stream on external value updates when
            // caret is not visible, we need to check whether this is actually a user driven update
            if (!sourceView.Panel.UsernameField.IsModified)
            {
                return;
            }

            _username = sourceView.Panel.UsernameField.Text;

            // Sync value between other views
            foreach (var view in _activeViews)
            {
                if (view != sourceView)
                {
                    view.Panel.UsernameField.Text = _username;
                }
            }
        }

        void OnPasswordValueChanged(LoginView sourceView)
        {
            // Because MinigUI InputField fires value change stream on external value updates when
            // caret is not visible, we need to check whether this is actually a user driven update
            if (!sourceView.Panel.PasswordField.IsModified)
            {
                return;
            }

            _password = sourceView.Panel.PasswordField.Text;

            // Sync value between other views
            foreach (var view in _activeViews)
            {
                if (view != sourceView)
                {
                    view.Panel.PasswordField.Text = _password;
                }
            }
        }

        /// <summary>
        /// Picks the label text: the known server name first, then the server part split from the
        /// URL, then the raw URL. Example: a URL with no known name and no split server part shows
        /// the URL itself, and an empty URL gives an empty label.
        /// </summary>
        void OnApiUrlChanged(string apiUrl)
        {
            _serverName = string.Empty;
            
            if (!string.IsNullOrEmpty(apiUrl))
            {
                _serverName = ApiHelper.ServerAddressToName(apiUrl);

                if (string.IsNullOrEmpty(_serverName))
                {
                    UrlUtil.TrySplitUrl(apiUrl, out _, out var serverName, out _, out _);
                    _serverName = !string.IsNullOrEmpty(serverName)
                        ? serverName
                        : apiUrl;
                }
            }

            foreach (var view in _activeViews)
            {
                view.Panel.CurrentApiUrlLabel.SetTextWithEllipsis(_serverName);
            }
        }

        void OnForgotPasswordButtonPressed()
        {
            if (!_allowInput)
            {
                return;
            }

            _passwordResetStream.OnNext(Unit.Default);
        }

        void OnChangeServerButtonPressed()
        {
            // Change server is ignored on WebGL builds outside the editor. SetInteractableState
            // also disables the button on WebGL, the editor included.
            if (!_allowInput
                || (UnityPlatformHelper.IsWebGL && !UnityPlatformHelper.IsEditor))
            {
                return;
            }

            _serverSelectStream.OnNext(Unit.Default);
        }

        void OnRegisterButtonPressed()
        {
            if (!_allowInput)
            {
                return;
            }

            _accountRegistrationStream.OnNext(Unit.Default);
        }

        void OnQrScanButtonPressed()
        {
            // Also checks _qrEnabled, matching the button that Show hides.
            if (!_allowInput || !_qrEnabled)
            {
                return;
            }

            _qrStream.OnNext(Unit.Default);
        }

        void OnLoginButtonPressed()
        {
            if (!_allowInput)
            {
                return;
            }

            _loginStream.OnNext(Unit.Default);
        }

        void OnBackButtonPressed()
        {
            if (!_allowInput)
            {
                return;
            }

            _backStream.OnNext(Unit.Default);
        }

        void OnShowPasswordButtonPressed()
        {
            if (!_allowInput)
            {
                return;
            }

            // The toggle is shared, so every view switches between showing and hiding the password
            // together.
            _showPassword = !_showPassword;

            // Update show password icon
            foreach (var view in _activeViews)
            {
                view.Panel.PasswordField.OverridePasswordTextAsVisible = _showPassword;
                view.Panel.PasswordShowIcon.gameObject.SetActive(!_showPassword);
                view.Panel.PasswordHideIcon.gameObject.SetActive(_showPassword);
            }
        }

        void OnRememberMeButtonPressed()
        {
            if (!_allowInput)
            {
                return;
            }

            _rememberMe = !_rememberMe;

            // Update remember me checkmark
            foreach (var view in _activeViews)
            {
                view.Panel.RememberMeCheckmark.gameObject.SetActive(_rememberMe);
            }

            // Turning Remember me off forgets the saved details at once. Turning it on saves
            // nothing until SaveCredentials runs after a successful login.
            if (!_rememberMe)
            {
                _portalHelper.ForgetSavedAccountDetails();
            }
        }

        /// <summary>
        /// Stores the field text without the IsModified check. With an empty password it moves
        /// focus to the password field, caret at the end, instead of logging in; otherwise it
        /// raises the same stream as the log-in button.
        /// </summary>
        void OnUsernameSubmit(LoginView sourceView)
        {
            _username = sourceView.Panel.UsernameField.Text;

            if (string.IsNullOrEmpty(_password))
            {
                SetStatusText("Password cannot be empty", true);
                sourceView.Panel.PasswordField.ActivateInputField();
                sourceView.Panel.PasswordField.SelectionFocusPosition = sourceView.Panel.PasswordField.Text.Length;
                return;
            }

            _loginStream.OnNext(Unit.Default);
        }

        /// <summary>
        /// Mirrors OnUsernameSubmit, sending focus to the username field when the username is
        /// empty.
        /// </summary>
        void OnPasswordSubmit(LoginView sourceView)
        {
            _password = sourceView.Panel.PasswordField.Text;

            if (string.IsNullOrEmpty(_username))
            {
                SetStatusText("Username cannot be empty", true);
                sourceView.Panel.UsernameField.ActivateInputField();
                sourceView.Panel.UsernameField.SelectionFocusPosition = sourceView.Panel.UsernameField.Text.Length;
                return;
            }

            _loginStream.OnNext(Unit.Default);
        }

        /// <summary>
        /// A focus change in any one view turns the highlight on or off in every view.
        /// </summary>
        void OnUsernameFocusGained()
        {
            foreach (var view in _activeViews)
            {
                view.Panel.UsernameBackgroundFocus.gameObject.SetActive(true);
            }
        }

        void OnUsernameFocusLost()
        {
            foreach (var view in _activeViews)
            {
                view.Panel.UsernameBackgroundFocus.gameObject.SetActive(false);
            }
        }

        void OnPasswordFocusGained()
        {
            foreach (var view in _activeViews)
            {
                view.Panel.PasswordBackgroundFocus.gameObject.SetActive(true);
            }
        }

        void OnPasswordFocusLost()
        {
            foreach (var view in _activeViews)
            {
                view.Panel.PasswordBackgroundFocus.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Called with no arguments, it clears the line back to the default colour.
        /// </summary>
        void SetStatusText(string message = "", bool isError = false)
        {
            foreach (var view in _activeViews)
            {
                view.Panel.Status.Text = message;
                view.Panel.Status.Color = 
                    isError 
                    ? view.Panel.StatusErrorColor 
                    : view.Panel.StatusDefaultColor;
            }
        }

        /// <summary>
        /// _allowInput and the views' controls change together. Back, show-password and scan-QR are
        /// not touched here, so only _allowInput gates them, and change server stays
        /// non-interactable on WebGL.
        /// </summary>
        void SetInteractableState(bool state)
        {
            _allowInput = state;

            foreach (var view in _activeViews)
            {
                view.Panel.RememberMeButton.interactable = state;
                view.Panel.ForgotPasswordButton.interactable = state;
                view.Panel.ChangeServerButton.interactable = state && !UnityPlatformHelper.IsWebGL;
                view.Panel.LoginButton.interactable = state;
                view.Panel.RegisterButton.interactable = state;
                view.Panel.UsernameField.interactable = state;
                view.Panel.PasswordField.interactable = state;
            }
        }
    }
}
