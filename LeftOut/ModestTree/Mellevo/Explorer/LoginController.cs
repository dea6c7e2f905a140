/*
 * Runs a login screen that may be shown on several views at once, keeping the username, password,
 * show-password and remember-me state here and copying it to every registered view. Buttons and
 * field submits only push into one of six Subject streams; StartLogin loops, awaiting whichever
 * fires first and branching to server select, registration, password reset, QR login or credential
 * login. A successful login stores tokens in scene settings and the static ApiHelper, loads
 * profile and projects, then runs the navigation bar, whose result decides whether to return or
 * show the form again. Initialize sets QR availability and the server label, so it runs before
 * views are shown.
 */
namespace ModestTree.Mellevo.Explorer
{
    using System;
    using System.Collections.Generic;
    using System.Threading;
    using System.Threading.Tasks;
    using ModestTree.Dalrelor;
    using Newtonsoft.Json;
    using UniRx;
    using Zenject;

    /// <summary>
    /// Subscriptions added with AddTo(this) live as long as this controller, while per-view
    /// subscriptions use AddTo(view) and end with their view.
    /// </summary>
    public class LoginController : DisposableCollectorBase, IInitializable
    {
        private readonly AccountRegistrationController _accountRegistrationController;
        private readonly NavigationBarController _navigationBarController;
        private readonly PasswordResetController _passwordResetController;
        private readonly ServerSelectController _serverSelectController;
        private readonly Common.ProductSceneSettings _sceneSettings;
        private readonly Util.SavedSettingsHelper _savedSettingsHelper;
        private readonly PopupController _popupController;
        private readonly ProjectsHelper _projectsHelper;
        private readonly UserDataModel _userDataModel;
        private readonly Common.LicenseHelper _licenseHelper;
        private readonly QrController _qrController;
        private readonly SignalBus _signalBus;
        private readonly Common.PortalHelper _portalHelper;

        /// <summary>
        /// Every view currently showing the login UI. Show, Hide, status text and field updates all
        /// fan out over this list, so every view always displays the same state.
        /// </summary>
        private readonly List<LoginView> _activeViews = new List<LoginView>();

        /// <summary>
        /// Each Subject carries one user intent. StartLogin races them with TaskUtil.WhenAny and
        /// compares the winning stream by reference to pick a branch. Button handlers push only
        /// while _allowInput is true; field submits push _loginStream directly.
        /// </summary>
        private readonly Subject<Unit> _accountRegistrationStream = new Subject<Unit>();
        private readonly Subject<Unit> _passwordResetStream = new Subject<Unit>();
        private readonly Subject<Unit> _serverSelectStream = new Subject<Unit>();
        private readonly Subject<Unit> _qrStream = new Subject<Unit>();
        private readonly Subject<Unit> _loginStream = new Subject<Unit>();
        private readonly Subject<Unit> _backStream = new Subject<Unit>();

        private bool _showPassword;
        /// <summary>
        /// Gate checked by every button handler. It is true while StartLogin or StartAnonymousLogin
        /// waits on the streams, false while an action runs, and SetInteractableState also writes
        /// it.
        /// </summary>
        private bool _allowInput;
        private bool _rememberMe;
        /// <summary>
        /// Set when saved details were loaded, so the loop keeps the pre-filled ApiHelper tokens
        /// instead of wiping them at the top of each pass.
        /// </summary>
        private bool _autoLogin;
        private bool _qrEnabled;
        /// <summary>
        /// Anonymous mode; Show uses it to hide server, account and QR controls and to show Back.
        /// </summary>
        private bool _isAnon;
        private string _username;
        private string _password;
        private string _serverName;
        /// <summary>
        /// Last API URL that passed ValidateServer, used to skip repeat checks; emptied when the
        /// server reports an error.
        /// </summary>
        private string _verifiedServer;

        public LoginController(
            AccountRegistrationController accountRegistrationController,
            NavigationBarController navigationBarController,
            PasswordResetController passwordResetController,
            ServerSelectController serverSelectController,
            Common.ProductSceneSettings sceneSettings,
            Util.SavedSettingsHelper savedSettingsHelper,
            PopupController popupController,
            ProjectsHelper projectsHelper,
            UserDataModel userDataModel,
            Common.LicenseHelper licenseHelper,
            Common.PortalHelper portalHelper,
            QrController qrController,
            SignalBus signalBus)
        {
            _accountRegistrationController = accountRegistrationController;
            _navigationBarController = navigationBarController;
            _passwordResetController = passwordResetController;
            _serverSelectController = serverSelectController;
            _sceneSettings = sceneSettings;
            _savedSettingsHelper = savedSettingsHelper;
            _popupController = popupController;
            _projectsHelper = projectsHelper;
            _userDataModel = userDataModel;
            _licenseHelper = licenseHelper;
            _portalHelper = portalHelper;
            _qrController = qrController;
            _signalBus = signalBus;
        }

        /// <summary>
        /// The subscription catches later URL changes, and the direct call fills _serverName from
        /// the current URL whether or not the stream has emitted yet.
        /// </summary>
        public void Initialize()
        {
            if (Util.UnityPlatformHelper.IsOculusQuest)
            {
                _qrEnabled = false;
            }
            else
            {
                _qrEnabled = true;
            }

            Common.ApiHelper.ApiUrlStream.Subscribe(OnApiUrlChanged).AddTo(this);
            OnApiUrlChanged(Common.ApiHelper.ApiUrl);
        }

        /// <summary>
        /// Adds a view and routes its controls to the shared handlers. Subscriptions are tied to
        /// the view through AddTo(view), so UnregisterView only has to drop it from the fan-out
        /// list.
        /// </summary>
        public void RegisterView(LoginView view)
        {
            _activeViews.Add(view);

            // Forgot password
            view.Panel.ForgotPasswordButton.Events.ControlPress.Subscribe(OnForgotPasswordButtonPressed)
                .AddTo(view);

            // Change server
            view.Panel.ChangeServerButton.Events.ControlPress.Subscribe(OnChangeServerButtonPressed)
                .AddTo(view);

            // Register
            view.Panel.RegisterButton.Events.ControlPress.Subscribe(OnRegisterButtonPressed)
                .AddTo(view);

            // Qr Scan
            view.Panel.ScanQrButton.Events.ControlPress.Subscribe(OnQrScanButtonPressed)
                    .AddTo(view);

            // login
            view.Panel.LoginButton.Events.ControlPress.Subscribe(OnLoginButtonPressed)
                .AddTo(view);

            // back
            view.Panel.BackButton.Events.ControlPress.Subscribe(OnBackButtonPressed)
                .AddTo(view);

            // show password
            view.Panel.ShowPasswordButton.Events.ControlPress.Subscribe(OnShowPasswordButtonPressed)
                .AddTo(view);

            // remember me
            view.Panel.RememberMeButton.Events.ControlPress.Subscribe(OnRememberMeButtonPressed)
                .AddTo(view);

            // Username
            view.Panel.UsernameField.ValueChangeStream
                .Subscribe(_ => OnUsernameValueChanged(view)).AddTo(view);

            // Tab in the username field jumps to the password field; the password field below
            // passes Fields.Username, so Tab toggles between the two.
            view.Panel.UsernameField.Events.KeyDown
                .Subscribe(args => OnKeyDown(args, view, Fields.Password)).AddTo(view);

            // Enter in a field submits through OnUsernameSubmit or OnPasswordSubmit, which can
            // start a login without the button.
            view.Panel.UsernameField.SubmitStream.Subscribe(_ => OnUsernameSubmit(view)).AddTo(view);
            view.Panel.UsernameField.Events.FocusGained.Subscribe(OnUsernameFocusGained).AddTo(view);
            view.Panel.UsernameField.Events.FocusLost.Subscribe(OnUsernameFocusLost).AddTo(view);

            // Password
            view.Panel.PasswordField.ValueChangeStream
                .Subscribe(_ => OnPasswordValueChanged(view)).AddTo(view);

            view.Panel.PasswordField.Events.KeyDown
                .Subscribe(args => OnKeyDown(args, view, Fields.Username)).AddTo(view);

            view.Panel.PasswordField.SubmitStream.Subscribe(_ => OnPasswordSubmit(view)).AddTo(view);
            view.Panel.PasswordField.Events.FocusGained.Subscribe(OnPasswordFocusGained).AddTo(view);
            view.Panel.PasswordField.Events.FocusLost.Subscribe(OnPasswordFocusLost).AddTo(view);

            // Initial state
            view.Panel.Status.Text = string.Empty;
            // Copies the current controller state so a view added mid-session matches the views
            // already showing.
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
        /// Its subscriptions stay tied to the view itself through AddTo(view); this only stops
        /// state updates reaching it.
        /// </summary>
        public void UnregisterView(LoginView view)
        {
            _activeViews.Remove(view);
        }

        /// <summary>
        /// Shows the form and loops until Back, a successful QR login, or a credential login whose
        /// navigation bar ends with Continue; every return gives true, and cancellation throws.
        /// With tryAutoLogin and a saved API URL, the saved username and refresh token are loaded
        /// and remember-me is set, so when the user presses Log in TryLogin takes its refresh-token
        /// branch; the form still waits for that press.
        /// </summary>
        public async Task<bool> StartLogin(bool tryAutoLogin, CancellationToken token)
        {
            if (tryAutoLogin && _savedSettingsHelper.HasApiUrl)
            {
                Log.Info("Auto login using saved info");

                Common.ApiHelper.ApiUrl = _savedSettingsHelper.ApiUrl;
                _rememberMe = true;

                _username = _portalHelper.GetSavedUsername();
                // Placeholder shown in the password field; TryLogin sends the refresh token, not
                // this text, because _rememberMe is now true.
                _password = "Token";
                _autoLogin = true;

                Common.ApiHelper.UserId = _username;
                // The access token starts empty; TryLogin obtains a new one by exchanging the
                // refresh token.
                Common.ApiHelper.AccessToken = string.Empty;
                Common.ApiHelper.RefreshToken = _portalHelper.GetSavedRefeshToken();
            }
            else
            {
                _password = string.Empty;
                _autoLogin = false;
            }

            // Clearing this means a later Logout only revokes a QR session created during this
            // login.
            Common.ApiHelper.RevokableSessionId = string.Empty;
            _isAnon = false;

            while (true)
            {
                token.ThrowIfCancellationRequested();

                // Wait for the username / password / buttons
                SetStatusText();
                Show();

                _allowInput = true;

                // Clean up tokens from last time if we failed
                if (!_autoLogin)
                {
                    Common.ApiHelper.UserId = string.Empty;
                    Common.ApiHelper.AccessToken = string.Empty;
                    Common.ApiHelper.RefreshToken = string.Empty;
                }

                // Races the six intent streams; the result is whichever Subject fired first,
                // compared by reference below.
                var waitTask = TaskUtil.WhenAny(_backStream, _serverSelectStream, _qrStream, _loginStream, _accountRegistrationStream, _passwordResetStream);

                // Wait for the user to press either the login, change server or register buttons
                // (We wait in a special way so that any errors in these observable streams are handled)
                var signalId = await waitTask.AsAsyncTask(token);
                token.ThrowIfCancellationRequested();

                // Button handlers return early from here until the next pass, so presses made
                // while an action runs are dropped.
                _allowInput = false;

                if (signalId == _backStream)
                {
                    return true;
                }

                // A null code means the reader ended without a result; a null, unparsable or
                // unapproved code falls through to another pass of the form.
                if (signalId == _qrStream)
                {
                    var code = await _qrController.StartReader(token);
                    token.ThrowIfCancellationRequested();

                    if (code != null)
                    {
                        var successful = await ProcessQrCode(code, token);
                        token.ThrowIfCancellationRequested();

                        if (successful)
                        {
                            // Placeholder field values; ProcessQrCode has already stored the real
                            // identity and tokens through SaveCredentials.
                            _username = "ScannedLogin";
                            _password = "Token";

                            return true;
                        }
                    }
                }
                else if (signalId == _serverSelectStream)
                {
                    // Server select takes over the screen, with the form's controls disabled until
                    // it returns.
                    Hide();

                    SetInteractableState(false);
                    await _serverSelectController.StartServerSelect(Common.ApiHelper.ApiUrl, null, token);
                    SetInteractableState(true);

                    // Just show immediately to make it look like nothing happened
                    Show();
                }
                else if (signalId == _accountRegistrationStream)
                {
                    Hide();

                    SetInteractableState(false);
                    await _accountRegistrationController.StartAccountRegistration(token);
                    SetInteractableState(true);

                    // Registration can outlast this controller; views are re-shown only if it has
                    // not been disposed meanwhile.
                    if (!IsDisposed)
                    {
                        Show();
                    }
                }
                else if (signalId == _passwordResetStream)
                {
                    Hide();

                    SetInteractableState(false);
                    // The reset flow receives whatever refresh token ApiHelper currently holds,
                    // which may be empty.
                    await _passwordResetController.StartPasswordReset(Common.ApiHelper.RefreshToken, token);
                    SetInteractableState(true);

                    if (!IsDisposed)
                    {
                        Show();
                    }
                }
                else
                {
                    // Only the login stream is left once the other five are ruled out.
                    Assert.That(signalId == _loginStream);

                    // A failed check has already shown an error status or run server select, so
                    // the loop simply shows the form again.
                    if (!await ValidateServer(token))
                    {
                        continue;
                    }

                    var finishedLogin = await ProcessLogin(token);
                    token.ThrowIfCancellationRequested();
                    // Cleared after the first credential attempt, so a failed auto login falls
                    // back to manual entry with tokens wiped on the next pass.
                    _autoLogin = false;

                    // The && short-circuits, so LaunchNavigationBar runs only after a successful
                    // login. It is true only when the navigation bar ends with Continue; Logout or
                    // GoOnline give false and the form comes back.
                    if (finishedLogin && await LaunchNavigationBar(token))
                    {
                        return true;
                    }
                }
            }
        }

        /// <summary>
        /// Shows the anonymous form with placeholder credentials and no server or credential
        /// checks. Either Back or Continue leads straight to LaunchNavigationBar, using whatever
        /// user id and tokens ApiHelper already holds, and its result is returned.
        /// </summary>
        public async Task<bool> StartAnonymousLogin(CancellationToken token)
        {
            SetStatusText();
            _username = "AnonymousLogin";
            _password = "Token";
            _isAnon = true;

            Show();

            _allowInput = true;
            // Both streams end the wait in the same way; which one fired is not checked.
            await TaskUtil.WhenAny(_backStream, _loginStream).AsAsyncTask(token);
            _allowInput = false;

            Hide();

            token.ThrowIfCancellationRequested();

            SetStatusText();
            return await LaunchNavigationBar(token);
        }

        /// <summary>
        /// Loads the profile for ApiHelper.UserId and the local and online project lists, hides the
        /// loading screen and the views, then runs the navigation bar. Returns true when it ends
        /// with Continue and false when it ends with Logout or GoOnline, which tells the caller to
        /// show the login form again.
        /// </summary>
        private async Task<bool> LaunchNavigationBar(CancellationToken token)
        {
            // Get User Profile
            SetStatusText("Getting user profile...");
            // Requires ApiHelper.UserId to be set already, by SaveCredentials or by the caller's
            // existing state in anonymous mode.
            var profile = await _portalHelper.GetUserProfile(Common.ApiHelper.UserId);
            _userDataModel.UpdateProfile(profile);

            // Fetch online projects
            SetStatusText("Getting user projects...");
            _projectsHelper.Reset();
            _projectsHelper.RefreshLocalProjects();
            await _projectsHelper.RefreshOnlineProjects(token);

            // Done. Hide load screen and start navigation bar
            SetStatusText();
            // The loading screen is hidden only after profile and projects have finished loading.
            _signalBus.Fire(ShowLoadingScreenSignal.HideLoading);
            Hide();

            if (!await StartNavigationBar(token))
            {
                // 'Continue' was pressed
                return true;
            }

            return false;
        }

        /// <summary>
        /// Skips the network call when the current URL already passed. For example, two logins
        /// against the same URL make only one GetServerInfo request. A network error opens server
        /// select with a hint and returns false; other failures show the server's message and clear
        /// the cache. Success caches the URL and reads the Multiplayer feature into scene settings.
        /// </summary>
        private async Task<bool> ValidateServer(CancellationToken token)
        {
            if (!string.IsNullOrEmpty(_verifiedServer) && _verifiedServer == Common.ApiHelper.ApiUrl)
            {
                return true;
            }

            SetStatusText("Verifying server...");
            var result = await _portalHelper.GetServerInfo(Common.ApiHelper.ApiUrl);

            SetStatusText();

            if (!result.Succeeded)
            {
                // A network error sends the user to server select to correct the address instead
                // of leaving only a status line.
                if (result.ErrorType == Common.ApiHelper.ApiErrorTypes.NetworkError)
                {
                    Hide();

                    SetInteractableState(false);
                    await _serverSelectController.StartServerSelect(
                        Common.ApiHelper.ApiUrl, "Enter a valid organization, check network connection and try again.", token);
                    SetInteractableState(true);

                    Show();
                    return false;
                }

                // If we simply can't find the API then show the server message
                SetStatusText(result.ErrorMessage, true);
                _verifiedServer = string.Empty;
                return false;
            }

            SetStatusText();

            // Cached only after success, so a different URL chosen later is always checked again.
            _verifiedServer = Common.ApiHelper.ApiUrl;
            _sceneSettings.Features.Multiplayer = await _portalHelper.GetFeature("Multiplayer");
            return true;
        }

        /// <summary>
        /// True only when TryLogin returns an access token and the current user can then be
        /// fetched; SaveCredentials stores the result with no QR session. An unconfirmed email
        /// shows the validation popup and gives false. Every other failure drops the refresh token
        /// and clears the password so the next attempt needs fresh input.
        /// </summary>
        private async Task<bool> ProcessLogin(CancellationToken token)
        {
            SetStatusText("Checking credentials...");
            var loginSuccessful = false;

            var loginResult = await TryLogin(token);

            if (loginResult != null)
            {
                if (loginResult.IsErrorFromEmailNotConfirmed)
                {
                    // login not accessible bc of email confirmation
                    SetStatusText("Waiting for email confirmation...");
                    await _popupController.ShowAccountValidationPopup(_username);
                }
                else if (!string.IsNullOrEmpty(loginResult.AccessToken))
                {
                    // login was successful!
                    SetStatusText("Credentials accepted. Fetching user data...");

                    // The fresh access token is passed explicitly because ApiHelper.AccessToken is
                    // not set until SaveCredentials.
                    var user = await _portalHelper.GetCurrentUser(loginResult.AccessToken, token);
                    if (user == null)
                    {
                        SetStatusText("Failed to get user data after credentials validation", true);
                        // Clearing the password makes TryLogin reject a retry until a password is
                        // typed again.
                        _password = string.Empty;
                    }
                    else
                    {
                        SetStatusText();
                        loginSuccessful = true;
                        SaveCredentials(user, loginResult, null);
                    }
                }
                else
                {
                    // login failed
                    Common.ApiHelper.RefreshToken = null;
                    // With the refresh token dropped just above, TryLogin's next call takes the
                    // typed-credentials branch even when remember-me is on.
                    _password = string.Empty;
                    SetStatusText(loginResult.ErrorMessage, true);
                }
            }
            else
            {
                // login failed
                Common.ApiHelper.RefreshToken = null;
                _password = string.Empty;
            }

            return loginSuccessful;
        }

        private async Task<bool> ProcessQrCode(string code, CancellationToken token)
        {
            var sessionId = string.Empty;

            try
            {
                // Text that cannot be read as a JSON object of strings throws and is handled in
                // the catch.
                var json = JsonConvert.DeserializeObject<Dictionary<string, string>>(code);

                if (json.ContainsKey("sessionCode"))
                {
                    sessionId = json["sessionCode"];
                }

                if (json.ContainsKey("apiUrl"))
                {
                    Common.ApiHelper.ApiUrl = json["apiUrl"];
                }
            }
            catch (Exception e)
            {
                Log.Error($"Failed to parse QR code with value '{code}' and error '{e.Message}'");

                // assume its not a json object, and we just dont know what this is
                await _popupController.ShowPopupOneButton("QR Code Scanned", $"Code is not a valid login code", "OK", token);

                return false;
            }

            var reference 
                = await _portalHelper.PostQrCode(sessionId, _sceneSettings.ProductInfo.Product.ToString(), Util.UnityPlatformHelper.CurrentPlatform.ToString());

            // A null reference ends the attempt with a popup before any polling starts.
            if (reference == null)
            {
                Log.Error("Failed to login with QR code. Likely it has expired.");
                await _popupController.ShowPopupOneButton("QR Code Scanned", "QR Code is no longer valid.", "OK", token);
                return false;
            }
            
            // The dummy token is handed to the popup and cancelled once polling has an answer.
            // When the popup task finishes for any reason, including the Cancel choice, the
            // continuation cancels waitingCancellationSource, which stops the loop below. The
            // popup task is not awaited.
            var waitingCancellationSource = new CancellationTokenSource();
            var dummyCancellationSource = new CancellationTokenSource();

            _popupController.GetChoiceAsync(
                        "QR Code Scanned",
                        "Please wait for approval to login.",
                        dummyCancellationSource.Token,
                        new [] { "Cancel" }).ContinueWith(
                            task =>
                            {
                                if (task.IsCompleted)
                                {
                                    waitingCancellationSource.Cancel();
                                }
                            });

            var waiting = true;
            // Each pass first sets waiting to false, so only a Waiting reply keeps the loop
            // running. For example, three Waiting replies followed by approval add about 15
            // seconds of delay. A null reply cancels the popup and exits the loop, so the method
            // returns false.
            while (waiting && !waitingCancellationSource.IsCancellationRequested)
            {
                // process check call to api to see if we can login with this qr code id
                var waitResult = await _portalHelper.CheckQrCode(reference.SessionId);

                waiting = false;

                if (waitResult == null)
                {
                    dummyCancellationSource.Cancel();
                    continue;
                }

                if (waitResult.Waiting)
                {
                    waiting = true;

                    // delay between checks for server approval
                    await Awaiters.Seconds(5);
                    continue;
                }

                // Once the server answers without Waiting, the popup is closed and both ids are
                // exchanged for tokens.
                dummyCancellationSource.Cancel();

                var loginResult = await _portalHelper.LoginQr(sessionId, reference.SessionId);

                if (loginResult == null)
                {
                    SetStatusText("Failed to validate QR credentials", true);
                    return false;
                }

                // get user data
                var user = await _portalHelper.GetCurrentUser(loginResult.AccessToken, token);
                if (user == null)
                {
                    SetStatusText("Failed to get user data after credentials validation", true);
                    return false;
                }

                // Successful authentication
                SaveCredentials(user, loginResult, reference.SessionId);

                return true;
            }

            // Reached after a null check reply or when the popup ended the wait before approval.
            return false;
        }

        /// <summary>
        /// Writes the login into scene settings and into the static ApiHelper that later calls
        /// read. For credential logins qrSessionId is null, which clears RevokableSessionId so
        /// Logout has nothing to revoke. Account details are persisted only while remember-me is
        /// on.
        /// </summary>
        private void SaveCredentials(Common.PortalHelper.User user, Common.PortalHelper.LoginResult loginResult, string qrSessionId)
        {
            _sceneSettings.Server.Username = user.Username;
            _sceneSettings.Server.HasLoggedIn = true;
            _sceneSettings.Server.UserId = user.Id;
            _sceneSettings.Server.AccessToken = loginResult.AccessToken;
            _sceneSettings.Server.RefreshToken = loginResult.RefreshToken;

            Common.ApiHelper.UserId = user.Id;
            Common.ApiHelper.AccessToken = loginResult.AccessToken;
            Common.ApiHelper.RefreshToken = loginResult.RefreshToken;
            Common.ApiHelper.RevokableSessionId = qrSessionId;

            if (_rememberMe)
            {
                _portalHelper.SaveAccountDetails();
            }
        }

        /// <summary>
        /// Uses refresh-token login when remember-me is on and a refresh token exists; otherwise it
        /// checks the typed fields and sends them. Empty fields return null before the generic
        /// Unknown Error line, so their field-specific status stays visible. For example, an empty
        /// username with password "x" shows "Username cannot be empty".
        /// </summary>
        private async Task<Common.PortalHelper.LoginResult> TryLogin(CancellationToken token)
        {
            // Options may be null, which leaves result null. Review links never pass the
            // "sharedlink" value to either login call.
            var result = _sceneSettings.DeepLink.Options?.TryGetValue("sharedlink");

            if (_sceneSettings.DeepLink.IsReviewLink)
            {
                result = null;
            }

            Common.PortalHelper.LoginResult loginResult = null;

            // If we are auto logging in then username SHOULD be hardcoded and password should be "Token"
            // in this situation we validate login with an exchange for a valid access token
            if (_rememberMe && !string.IsNullOrEmpty(Common.ApiHelper.RefreshToken))
            {
                loginResult = await _portalHelper.LoginWithToken(_username, Common.ApiHelper.RefreshToken, result);
                token.ThrowIfCancellationRequested();
            }
            else
            {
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

                // This will return a result, including error message if it failed
                loginResult = await _portalHelper.Login(_username, _password, result);
                token.ThrowIfCancellationRequested();
            }

            // An unconfirmed email shows the validation popup here, before ProcessLogin sees the
            // result.
            if (loginResult != null
                && loginResult.IsErrorFromEmailNotConfirmed)
            {
                SetStatusText("Waiting for email confirmation...");
                await _popupController.ShowAccountValidationPopup(_username);
                token.ThrowIfCancellationRequested();
            }

            // Only a null from the portal call reaches this line, since the field checks have
            // already returned.
            if (loginResult == null)
            {
                SetStatusText("Failed to login. Unknown Error", true);
            }

            return loginResult;
        }

        /// <summary>
        /// Returns true when the login form must be shown again (Logout or GoOnline) and false for
        /// Continue. LaunchNavigationBar inverts this value for its own caller.
        /// </summary>
        private async Task<bool> StartNavigationBar(CancellationToken token)
        {
            var result = await _navigationBarController.StartNavigationBar(token);

            if (result == NavigationBarController.Result.Logout)
            {
                // tell the api to revoke the qr session that was used to get into this session
                if (!string.IsNullOrEmpty(Common.ApiHelper.RevokableSessionId))
                {
                    // Only sessions opened by a QR login are revoked; credential logins leave this
                    // id empty.
                    await _portalHelper.RevokeQrSession(Common.ApiHelper.RevokableSessionId);
                    Common.ApiHelper.RevokableSessionId = string.Empty;
                }

                // Wipe these out so that login view will know to use username / password fields instead of starting with
                // auto login
                Common.ApiHelper.UserId = string.Empty;
                Common.ApiHelper.AccessToken = string.Empty;
                Common.ApiHelper.RefreshToken = string.Empty;

                // Logout clears HasLoggedIn and the saved account details as well as the tokens
                // above.
                _sceneSettings.Server.HasLoggedIn = false;

                _portalHelper.ForgetSavedAccountDetails();

                // Logging out while offline also leaves offline mode through the same steps
                // GoOnline uses.
                if (_sceneSettings.Server.OfflineMode)
                {
                    await GoOnline();
                }

                // Clears the form state so the next pass of StartLogin's loop shows an empty form
                // with remember-me unticked.
                _username = string.Empty;
                _password = string.Empty;
                _rememberMe = false;
                _showPassword = false;

                // Go back to the login screen
                return true;
            }

            if (result == NavigationBarController.Result.GoOnline)
            {
                // With remember-me on, the saved username and refresh token are reloaded,
                // mirroring StartLogin's auto-login setup, so the next Log in press exchanges the
                // token. Otherwise the password and tokens are wiped for manual entry.
                if (_rememberMe)
                {
                    _username = _portalHelper.GetSavedUsername();
                    _password = "Token";
                    _autoLogin = true;

                    Common.ApiHelper.UserId = _username;
                    Common.ApiHelper.AccessToken = string.Empty;
                    Common.ApiHelper.RefreshToken = _portalHelper.GetSavedRefeshToken();
                }
                else
                {
                    _autoLogin = false;

                    _password = string.Empty;
                    Common.ApiHelper.UserId = string.Empty;
                    Common.ApiHelper.AccessToken = string.Empty;
                    Common.ApiHelper.RefreshToken = string.Empty;
                }

                await GoOnline();

                // Launch double login again
                return true;
            }

            // Continue is the only other result, and it keeps the user in the navigation bar flow.
            Assert.That(result == NavigationBarController.Result.Continue);
            return false;
        }

        /// <summary>
        /// Turns off offline mode in scene settings, saved settings and the projects helper, and
        /// clears HasLoggedIn. When an offline license is held, ReturnLicense is called with it.
        /// The Multiplayer feature is then read again into scene settings.
        /// </summary>
        private async Task GoOnline()
        {
            _sceneSettings.Server.HasLoggedIn = false;
            _sceneSettings.Server.OfflineMode = false;
            _portalHelper.SaveOfflineMode(false);
            _projectsHelper.SetOfflineMode(false);

            var success = !string.IsNullOrEmpty(_licenseHelper.License);

            if (success)
            {
                // Return offline license when going online
                success = !await _licenseHelper.ReturnLicense(Common.ApiHelper.ApiUrl, _licenseHelper.License);
            }

            if (success)
            {
                SetStatusText("Failed to return offline license", true);
            }

            _sceneSettings.Features.Multiplayer = await _portalHelper.GetFeature("Multiplayer");
        }

        /// <summary>
        /// Re-applies the full controller state to every view. In anonymous mode the server,
        /// remember-me, reset, register and QR controls are hidden, Back is shown and the login
        /// button reads Continue. The QR button also needs _qrEnabled, and the URL image is hidden
        /// on WebGL.
        /// </summary>
        private void Show()
        {
            foreach (var view in _activeViews)
            {
                view.Show();

                view.Panel.ChangeServerButton.gameObject.SetActive(!_isAnon);
                view.Panel.CurrentApiUrlImage.gameObject.SetActive(!_isAnon && !Util.UnityPlatformHelper.IsWebGL);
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

        private void Hide()
        {
            foreach (var view in _activeViews)
            {
                view.Hide();
            }
        }

        /// <summary>
        /// Takes the text only when the source field reports IsModified, then writes it into every
        /// other view so all views stay identical.
        /// </summary>
        private void OnUsernameValueChanged(LoginView sourceView)
        {
            if (!sourceView.Panel.UsernameField.IsModified)
            {
                return;
            }

            _username = sourceView.Panel.UsernameField.Text;

            // Also update any other views
            foreach (var view in _activeViews)
            {
                if (view == sourceView)
                {
                    continue;
                }

                view.Panel.UsernameField.Text = _username;
            }
        }

        private void OnPasswordValueChanged(LoginView sourceView)
        {
            if (!sourceView.Panel.PasswordField.IsModified)
            {
                return;
            }

            _password = sourceView.Panel.PasswordField.Text;

            // Also update any other views
            foreach (var view in _activeViews)
            {
                if (view == sourceView)
                {
                    continue;
                }

                view.Panel.PasswordField.Text = _password;
            }
        }

        /// <summary>
        /// Prefers a known name from ServerAddressToName. Failing that, it shows the subdomain
        /// found by TrySplitUrl, or the whole URL when none is found, whether or not the split
        /// succeeds. An empty or null URL gives an empty label.
        /// </summary>
        private void OnApiUrlChanged(string apiUrl)
        {
            _serverName = string.Empty;

            if (!string.IsNullOrEmpty(apiUrl))
            {
                _serverName = Common.ApiHelper.ServerAddressToName(apiUrl);

                if (string.IsNullOrEmpty(_serverName))
                {
                    // Try to strip away the server part so it's more readable,
                    // but if it doesn't match the format then just display the whole thing
                    string domain, subDomain;
                    int? port;
                    string remainder;
                    Util.UrlUtil.TrySplitUrl(apiUrl, out domain, out subDomain, out port, out remainder);

                    _serverName = !string.IsNullOrEmpty(subDomain) ? subDomain : apiUrl;
                }
            }

            foreach (var view in _activeViews)
            {
                view.Panel.CurrentApiUrlLabel.SetTextWithEllipsis(_serverName);
            }
        }

        private void OnForgotPasswordButtonPressed()
        {
            if (!_allowInput)
            {
                return;
            }

            _passwordResetStream.OnNext(Unit.Default);
        }

        /// <summary>
        /// Ignored in WebGL builds unless running in the editor; SetInteractableState also keeps
        /// this button disabled on WebGL.
        /// </summary>
        private void OnChangeServerButtonPressed()
        {
            if (!_allowInput
                || (Util.UnityPlatformHelper.IsWebGL && !Util.UnityPlatformHelper.IsEditor))
            {
                return;
            }

            _serverSelectStream.OnNext(Unit.Default);
        }

        private void OnRegisterButtonPressed()
        {
            if (!_allowInput)
            {
                return;
            }

            _accountRegistrationStream.OnNext(Unit.Default);
        }

        /// <summary>
        /// Also checks _qrEnabled, matching Show, which hides the button when QR is disabled.
        /// </summary>
        private void OnQrScanButtonPressed()
        {
            if (!_allowInput || !_qrEnabled)
            {
                return;
            }

            _qrStream.OnNext(Unit.Default);
        }

        private void OnLoginButtonPressed()
        {
            if (!_allowInput)
            {
                return;
            }

            _loginStream.OnNext(Unit.Default);
        }

        private void OnBackButtonPressed()
        {
            if (!_allowInput)
            {
                return;
            }

            _backStream.OnNext(Unit.Default);
        }

        private void OnShowPasswordButtonPressed()
        {
            if (!_allowInput)
            {
                return;
            }

            _showPassword = !_showPassword;

            foreach (var view in _activeViews)
            {
                view.Panel.PasswordField.OverridePasswordTextAsVisible = _showPassword;
                view.Panel.PasswordShowIcon.gameObject.SetActive(!_showPassword);
                view.Panel.PasswordHideIcon.gameObject.SetActive(_showPassword);
            }
        }

        /// <summary>
        /// Unticking forgets the saved details immediately, not at logout. Ticking saves nothing
        /// until SaveCredentials runs after a successful login.
        /// </summary>
        private void OnRememberMeButtonPressed()
        {
            if (!_allowInput)
            {
                return;
            }

            _rememberMe = !_rememberMe;

            foreach (var view in _activeViews)
            {
                view.Panel.RememberMeCheckmark.gameObject.SetActive(_rememberMe);
            }

            if (!_rememberMe)
            {
                _portalHelper.ForgetSavedAccountDetails();
            }
        }

        /// <summary>
        /// Tab moves focus to the named field with the caret at the end of its text. Use marks the
        /// event handled, and events already used elsewhere are ignored.
        /// </summary>
        private void OnKeyDown(IMgKeyDownArgs args, LoginView view, Fields fieldName)
        {
            if (args.IsUsed)
            {
                return;
            }

            if (args.KeyCode == MgKeys.Tab)
            {
                args.Use();

                switch (fieldName)
                {
                    case Fields.Username:
                    {
                        view.Panel.UsernameField.ActivateInputField();
                        view.Panel.UsernameField.SelectionFocusPosition = view.Panel.UsernameField.Text.Length;
                        break;
                    }
                    case Fields.Password:
                    {
                        view.Panel.PasswordField.ActivateInputField();
                        view.Panel.PasswordField.SelectionFocusPosition = view.Panel.PasswordField.Text.Length;
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Reads the field text directly and, if the password is still empty, moves focus to the
        /// password field instead of starting a login.
        /// </summary>
        private void OnUsernameSubmit(LoginView sourceView)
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
        /// Same as OnUsernameSubmit with the roles of the two fields swapped.
        /// </summary>
        private void OnPasswordSubmit(LoginView sourceView)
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
        /// Focus highlights are toggled on every view, not only the one that has focus.
        /// </summary>
        private void OnUsernameFocusGained()
        {
            foreach (var view in _activeViews)
            {
                view.Panel.UsernameBackgroundFocus.gameObject.SetActive(true);
            }
        }

        private void OnUsernameFocusLost()
        {
            foreach (var view in _activeViews)
            {
                view.Panel.UsernameBackgroundFocus.gameObject.SetActive(false);
            }
        }

        private void OnPasswordFocusGained()
        {
            foreach (var view in _activeViews)
            {
                view.Panel.PasswordBackgroundFocus.gameObject.SetActive(true);
            }
        }

        private void OnPasswordFocusLost()
        {
            foreach (var view in _activeViews)
            {
                view.Panel.PasswordBackgroundFocus.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Calling with no arguments clears the message and restores the default color.
        /// </summary>
        private void SetStatusText(string message = "", bool isError = false)
        {
            foreach (var view in _activeViews)
            {
                view.Panel.Status.Text = message;
                view.Panel.Status.Color = isError
                    ? view.Panel.StatusErrorColor : view.Panel.StatusDefaultColor;
            }
        }

        /// <summary>
        /// Also writes _allowInput, so the handlers' gate follows the enabled state of the
        /// controls. The change-server button stays disabled on WebGL.
        /// </summary>
        private void SetInteractableState(bool state)
        {
            _allowInput = state;

            foreach (var view in _activeViews)
            {
                view.Panel.RememberMeButton.interactable = state;
                view.Panel.ForgotPasswordButton.interactable = state;
                view.Panel.ChangeServerButton.interactable = state && !Util.UnityPlatformHelper.IsWebGL;
                view.Panel.LoginButton.interactable = state;
                view.Panel.RegisterButton.interactable = state;
                view.Panel.UsernameField.interactable = state;
                view.Panel.PasswordField.interactable = state;
            }
        }

        /// <summary>
        /// Target field for Tab navigation in OnKeyDown.
        /// </summary>
        private enum Fields
        {
            Username,
            Password
        }
    }
}
