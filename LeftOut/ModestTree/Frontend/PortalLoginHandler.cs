/*
 * Drives the portal login screen. CreateView must run first: it builds a hidden LoginView, wires
 * its button streams to handler methods, and every other member that touches the view depends on
 * it. A login attempt runs as a chain of awaited stages (server check, credentials, user fetch),
 * each of which can stop the chain. Results are written into the static ApiHelper state and
 * announced through OnLoginStream. Navigation to other screens goes through the inherited
 * ChangeScreen stream, and QR scanning goes through an optional popup factory.
 */
using System;
using System.Threading.Tasks;
using UniRx;
using UnityEngine;
using ModestTree.Common;
using ModestTree.Frontend;
using ModestTree.Mellevo;
using ModestTree.Dalrelor;
using ModestTree.Util;
using ModestTree.DorriZa;
using Zenject;

namespace ModestTree.Frontend
{
    //------------------------------------------------------------------------------
    // Creation/Destruction
    //------------------------------------------------------------------------------
    public class PortalLoginHandler : BaseFrontendScreenHandler
    {
        readonly LoginView.Factory _viewFactory;
    	readonly PortalHelper _portalHelper;
        readonly AsyncProcessor _asyncProcessor;
        readonly QrScannerPopup.Factory _qrScannerPopupFactory;
        readonly AccountValidationHelper _accountValidationHelper;
        readonly SavedSettingsHelper _savedSettingsHelper;
        readonly ProductSceneSettings _sceneSettings;
        /// <summary>
        /// Null until CreateView runs; EnableQrScan, Anonymous, Show and the status setters all
        /// dereference it.
        /// </summary>
        LoginView _view;

        public PortalLoginHandler(
            LoginView.Factory viewFactory,
            PortalHelper portalHelper,
            AsyncProcessor asyncProcessor,
            [Inject(Optional = true)] QrScannerPopup.Factory qrScannerPopupFactory,
            AccountValidationHelper accountValidationHelper,
            SavedSettingsHelper savedSettingsHelper,
            ProductSceneSettings sceneSettings)
        {
            _viewFactory = viewFactory;
            _portalHelper = portalHelper;
            _asyncProcessor = asyncProcessor;
            _qrScannerPopupFactory = qrScannerPopupFactory;
            _accountValidationHelper = accountValidationHelper;
            _savedSettingsHelper = savedSettingsHelper;
            _sceneSettings = sceneSettings;
        }
        #region Events
        public IObservableRx<string> QrCodeScanStream
        {
            get => _qrCodeScanSubject;
        }
        #endregion
        public IObservableRx<Unit> OnLoginStream
        {
            get => _onLoginSubject;
        }

        public IObservableRx<Unit> OnInvalidServerStream
        {
            get =>_onInvalidServerSubject;
        }
        #region set
		/// <summary>
		/// Writes to the view, so it must be called after CreateView. The value is also kept in
		/// _enableQr because the Anonymous setter uses it.
		/// </summary>
		public bool EnableQrScan
        {
            set
            {
                _view.ScanQrButton.gameObject.SetActive(value);
                _enableQr = value;
            }
        }
        /// <summary>
        /// True hides the server, remember-me, password, register and QR controls and shows only
        /// the back button. The API URL image also stays hidden on WebGL. The QR button reappears
        /// on false only if EnableQrScan last allowed it.
        /// </summary>
        public bool Anonymous
        {
            set
            {
                _view.ChangeServerButton.gameObject.SetActive(!value);
                _view.CurrentApiUrlImage.gameObject.SetActive(!value && !UnityPlatformHelper.IsWebGL);
                _view.CurrentApiUrlLabel.gameObject.SetActive(!value);
                _view.RememberMeButton.gameObject.SetActive(!value);
                _view.ForgotPasswordButton.gameObject.SetActive(!value);
                _view.RegisterButton.gameObject.SetActive(!value);
                _view.ScanQrButton.gameObject.SetActive(!value && _enableQr);
                _view.Split.gameObject.SetActive(!value);
                _view.Split2.gameObject.SetActive(!value);
                _view.BackButton.gameObject.SetActive(value);
                var loginButtonText = _view.LoginButton.GetComponentInChildren<IMgText>();
                if (value) { loginButtonText.Text = "Continue"; }
            }
        }
        #endregion
        //------------------------------------------------------------------------------
        // Interface implementation
        //------------------------------------------------------------------------------

        private readonly Subject<string> _qrCodeScanSubject = new Subject<string>();
        private readonly Subject _onLoginSubject = new Subject();
        private readonly Subject _onInvalidServerSubject = new Subject();
        /// <summary>
        /// Starts true, so the QR button follows the anonymous state alone until EnableQrScan is
        /// set.
        /// </summary>
        private bool _enableQr = true;
        Func<string, bool> _qrScanValidate;
        Func<string, string> _qrScanTransform;

        public override IWindow UiWindow
        {
            get { return _view; }
        }

        public override void Dispose()
        {
            // Both checks are needed, so Dispose works before CreateView and after the root object
            // has already been destroyed.
            if (_view != null && _view.Root != null)
            {
                UnityEngine.Object.Destroy(_view.Root.gameObject);
            }
            base.Dispose();
        }

        /// <summary>
        /// AddTo(this) ties every subscription below to this handler, so they end when the handler
        /// is disposed rather than staying alive with the view.
        /// </summary>
        public void CreateView()
        {
            _view = _viewFactory.Create();

            // Starts hidden. Show(false) also disables input and clears any status text.
            Show(false);

            _view.SetRememberMe(_savedSettingsHelper.RememberMe);

            _view.AttemptLoginStream.Subscribe(_ => AttemptLogin()).AddTo(this);
            _view.BackStream.Subscribe(_ => BackToAnonymousLogin()).AddTo(this);
            _view.RegisterAccountStream.Subscribe(_ => RegisterButtonPressed()).AddTo(this);
            _view.ForgotPasswordStream.Subscribe(_ => ForgotPassword()).AddTo(this);
            _view.RememberMeStream.Subscribe(OnRememberMeToggled).AddTo(this);
            _view.ChangeServerStream.Subscribe(_ => ChangeServer()).AddTo(this);
            _view.ScanQrStream.Subscribe(_ => ShowQrScannerPopup()).AddTo(this);

            // Keeps the displayed server name current whenever the global API URL changes, for
            // example after the server select screen.
            ApiHelper.ApiUrlStream.Subscribe(OnServerApiUrlChanged).AddTo(this);
        }

        /// <summary>
        /// Visibility and interactability change together. Hiding also blanks the status, so an old
        /// error does not reappear when the screen is shown again.
        /// </summary>
        public void Show(bool show = true)
        {
            _view.Show(show);
            _view.SetInteractableState(show);

            if (!show)
            {
                SetStatusText("", false);
            }
        }

        /// <summary>
        /// Stores one delegate and replaces any earlier one. It is read only when the scanner popup
        /// opens, so a change takes effect on the next scan.
        /// </summary>
        public void AddQrScanValidation(Func<string, bool> valid)
        {
            _qrScanValidate = valid;
        }

        public void AddQrScanTransform(Func<string, string> transform)
        {
            _qrScanTransform = transform;
        }

        /// <summary>
        /// Loads the saved user id, refresh token and session id into ApiHelper and then runs the
        /// normal login flow. Once a refresh token has been loaded, TryLogin uses the token path
        /// whenever RememberMe is on.
        /// </summary>
        public void AttemptAutoLogin()
        {
            ApiHelper.UserId = _portalHelper.GetSavedUsername();
            ApiHelper.RefreshToken = _portalHelper.GetSavedRefeshToken();
            ApiHelper.RevokableSessionId = _portalHelper.GetSavedRevokableSessionId();
            _asyncProcessor.Process(AttemptLoginAsync());
        }

        public void SetStatusText(string text, bool isError = false)
        {
            _view.Status.Text = text;
            _view.Status.Color = isError
                ? _view.StatusErrorColor
                : _view.StatusDefaultColor;
        }

        public void SetUsernameField(string username)
        {
            _view.Username = username;
        }

        //------------------------------------------------------------------------------
        // Requst Button Listeners                       
        //------------------------------------------------------------------------------
        void ShowQrScannerPopup()
        {
            _asyncProcessor.Process(ShowQrScannerPopupAsync());
        }

		/// <summary>
		/// Does nothing when no popup factory was injected, since the factory is optional.
		/// </summary>
		async Task ShowQrScannerPopupAsync()
		{
            if (_qrScannerPopupFactory != null)
            {
                QrScannerPopup popup = _qrScannerPopupFactory.Create();
                popup.ScanValidate = _qrScanValidate;
                popup.ScanTransform = _qrScanTransform;
                // Each scan result is also forwarded to QrCodeScanStream. Tying the subscription
                // to the popup ends it when the popup is disposed.
                popup.ResultStream.Subscribe(OnQrPopupResult).AddTo(popup);

                popup.WindowSize = new Vector2(600, 400);
                popup.MaximumSize = new Vector2Int(1920, 1080);
                popup.CloseOnBlockedClick = true;
                popup.Show();

                var closedTask = popup.ClosedStream.AsTask();
                var resultTask = popup.ResultStream.AsTask();

                // Continues when either the popup is closed or a result arrives, whichever comes
                // first. The result is handled only in the second case, and the popup is then
                // closed in both.
                await Task.WhenAny(closedTask, resultTask);

                if (resultTask.IsCompleted)
                {
                    await QrTokenWorkflow(resultTask.Result);
                }

                popup.Close(withAnimation: true);
            }
		}
		private async Task QrTokenWorkflow(string result)
		{ 
			await Task.CompletedTask;
		}
        void OnQrPopupResult(string value)
        {
            _qrCodeScanSubject.OnNext(value);
        }

        private void BackToAnonymousLogin()
        {
            ChangeScreen.OnNext(FrontendSceneEnum.FrontendScreen.AnonymousLogin);
        }

        private void AttemptLogin()
        {
            _asyncProcessor.Process(AttemptLoginAsync());
		}
		/// <summary>
		/// Input is disabled for the whole attempt. Every early return re-enables it, so a failed
		/// stage leaves the form usable again.
		/// </summary>
		private async Task AttemptLoginAsync()
		{
            _view.SetInteractableState(false);

			SetStatusText("Verifying server...");
            var info_result = await _portalHelper.GetServerInfo(ApiHelper.ApiUrl);
            if (info_result.Succeeded == false)
            {
                // A request-level failure means the server could not be reached or the
                // organization is wrong. Listeners on OnInvalidServerStream are told so they can
                // react, while any other error shows the server's own message.
                if (info_result.ErrorType == ApiHelper.ApiErrorTypes.Request)
                {
                    SetStatusText("Enter a valid Organization, check network connection and try again.", true);
                    _onInvalidServerSubject.OnNext();
                }
                else
                {
                    SetStatusText(info_result.ErrorMessage, true);
                }
                _view.SetInteractableState(true);
                return;
            }

			SetStatusText("Checking credentials...");
            var loginResult = await TryLogin();

            // Covers both a null result and a result without an access token. A null result means
            // TryLogin rejected empty fields and has already set its own message, so no further
            // text is shown here.
            if (string.IsNullOrEmpty(loginResult?.AccessToken))
            {
                // Clearing the refresh token makes the next attempt use the typed password. For
                // example, with RememberMe on and an expired token, the first try fails here and
                // the second goes through Login instead of LoginWithToken.
                ApiHelper.RefreshToken = null;
                _view.Password = "";
                if (loginResult != null)
                {
                    SetStatusText(loginResult.ErrorMessage, true);
                }
                _view.SetInteractableState(true);
                return;
            }

			SetStatusText("Credentials accepted. Fetching user data...");
            var userResult = await _portalHelper.GetCurrentUser(loginResult.AccessToken);
            if (userResult == null)
            {
                _view.Password = "";
                SetStatusText("Failed to get user data after credentials validation", true);
                _view.SetInteractableState(true);
                return;
            }

            // These global values are set only after all three stages succeed, so a failed attempt
            // never leaves a half-updated session.
            _sceneSettings.Server.Username = userResult.username;
            ApiHelper.UserId = userResult.id;
            ApiHelper.AccessToken = loginResult.AccessToken;
            ApiHelper.RefreshToken = loginResult.RefreshToken;

            // Account details are saved only on a successful login while the toggle is on. Turning
            // the toggle on by itself saves nothing.
            if (_view.IsRememberMeOn)
            {
                _portalHelper.SaveAccountDetails();
            }
			_onLoginSubject.OnNext();
            _view.SetInteractableState(true);
            return;
		}
        /// <summary>
        /// Returns null when username or password validation fails before any request is made. The
        /// shared-link id from the deep-link options is passed only on the refresh-token path.
        /// </summary>
        async Task<PortalHelper.LoginResult> TryLogin()
        {
            var dlOptions = _sceneSettings.DeepLink.Options;
            var sharedLinkId = dlOptions?.TryGetValue("sharedlink");

            var username = _view.Username;
            var password = _view.Password;

            PortalHelper.LoginResult loginResult = null;
            // The refresh-token path skips field validation, so the username is sent as it stands,
            // even if empty.
            if (_savedSettingsHelper.RememberMe && !String.IsNullOrEmpty(ApiHelper.RefreshToken))
            {
                loginResult = await _portalHelper.LoginWithToken(username, ApiHelper.RefreshToken, sharedLinkId, isCache: false);
            }
            else
            {
                if (string.IsNullOrEmpty(username)
                    && string.IsNullOrEmpty(password))
                {
                    SetStatusText("Username/Password cannot be empty", true);
                }
                else if (string.IsNullOrEmpty(username))
                {
                    SetStatusText("Username cannot be empty", true);
                }
                else if (string.IsNullOrEmpty(password))
                {
                    SetStatusText("Password cannot be empty", true);
                }
                else
                {
                    loginResult = await _portalHelper.Login(username, password, null, isCache: false);
                }
            }

            // If the server reports an unconfirmed email, the flow waits for the account
            // validation prompt to finish. The original result is still returned afterwards.
            if (loginResult?.IsErrorFromEmailNotConfirmed == true)
            {
                SetStatusText("Waiting for email confirmation...");
                await _accountValidationHelper.PromptForAccountValidation(username);
            }
            return loginResult;
        }
        void OnRememberMeToggled(bool rememberMe)
        {
            // Turning the toggle off clears saved details at once. Turning it on waits for the
            // next successful login.
            if (rememberMe == false)
            {
                _portalHelper.ForgetSavedAccountDetails();
            }
        }

        void RegisterButtonPressed()
        {
            ChangeScreen.OnNext(FrontendSceneEnum.FrontendScreen.AccountRegister);
        }

        void ForgotPassword()
        {
            ChangeScreen.OnNext(FrontendSceneEnum.FrontendScreen.PasswordReset);
        }

        void ChangeServer()
        {
            // In a WebGL build the server cannot be changed, except when running in the editor.
            if (UnityPlatformHelper.IsWebGL && !UnityPlatformHelper.IsEditor) { return; }
            ChangeScreen.OnNext(FrontendSceneEnum.FrontendScreen.ServerSelect);
        }

        void OnServerApiUrlChanged(string apiUrl)
        {
            // Reads the current ApiHelper.ApiUrl rather than the value pushed by the stream.
            _view.DisplayedServerName = ApiHelper.ServerAddressToName(ApiHelper.ApiUrl);
        }
    }
}
