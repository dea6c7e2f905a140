/*
 * Drives a login screen: it builds its UI under a given root, keeps the username, password, status
 * line and remember-me mark, and turns clicks and key presses into signals on public subjects. It
 * does no network work itself; a login attempt is only announced through AttemptLoginSubject, and
 * subscribers decide what follows. Construct must run before any other member, since all of them
 * read _view, which Construct creates and wires to the handlers. SetInteractableState sets both
 * the controls' interactable state and the _allowInput flag that most click handlers check before
 * acting. Show and Hide toggle the root, and Dispose destroys it.
 */
using ModestTree.Dalrelor;
using ModestTree.Mellevo;
using ModestTree.Util;
using UnityEngine;
using Zenject;
using ModestTree.ZenUtil;
using UniRx;
using ModestTree;
using System.Linq;
using Newtonsoft.Json;

namespace ModestTree.Frontend
{
    public class LoginHandler : DisposableCollectorBase
    {
        /// <summary>
        /// Zenject factory; its RectTransform argument is the parent that Construct builds the
        /// screen under.
        /// </summary>
        public class Factory : PlaceholderFactory<RectTransform, LoginHandler> {}

        /// <summary>
        /// Each UiTag names the UI element or value that fills the property; the two status colors
        /// also come from tags, so the colors are set in the UI asset rather than in code.
        /// </summary>
        public class View
        {
            [UiTagRoot]
            public MgMonoControl Root
            {
                get; private set;
            }

            [UiTag("Status")]
            public MgText Status
            {
                get; private set;
            }

            [UiTag("StatusDefaultColor")]
            public Color StatusDefaultColor
            {
                get; private set;
            }

            [UiTag("StatusErrorColor")]
            public Color StatusErrorColor
            {
                get; private set;
            }

            [UiTag("Logo")]
            public MgImage Logo
            {
                get; private set;
            }

            [UiTag("RememberMeButton")]
            public MgButton RememberMeButton
            {
                get; private set;
            }

            [UiTag("RememberMeCheck")]
            public MgMonoControl RememberMeCheck
            {
                get; private set;
            }

            [UiTag("RegisterButton")]
            public MgButton RegisterButton
            {
                get; private set;
            }

            [UiTag("ForgotPasswordButton")]
            public MgButton ForgotPasswordButton
            {
                get; private set;
            }

            [UiTag("Username")]
            public MgInputField UsernameField
            {
                get; private set;
            }

            [UiTag("Password")]
            public MgInputField PasswordField
            {
                get; private set;
            }

            [UiTag("LoginButton")]
            public MgButton LoginButton
            {
                get; private set;
            }

            [UiTag("OfflineButton")]
            public MgButton OfflineButton
            {
                get; private set;
            }

            [UiTag("QuitButton")]
            public MgButton QuitButton
            {
                get; private set;
            }

            [UiTag("CurrentApiUrlButton")]
            public MgButton CurrentApiUrlButton
            {
                get; private set;
            }

            [UiTag("CurrentApiUrlLabel")]
            public MgText CurrentApiUrlLabel
            {
                get; private set;
            }

            [UiTag("ShowPasswordButton")]
            public MgButton ShowPasswordButton
            {
                get; private set;
            }

            [UiTag("PasswordHideIcon")]
            public MgImage PasswordHideIcon
            {
                get; private set;
            }


            [UiTag("PasswordShowIcon")]
            public MgImage PasswordShowIcon
            {
                get; private set;
            }
        }

        public struct LoginParams
        {
            public string Username;
            public string UserId;
            public string Token;
        }

        //models to get info from web response
        class LoginResponse
        {
            public string access_token { get; set; }
        }

        class LoginErrorResonse
        {
            public string Error;
            public string Error_description;
        }

        class LoginCredentials
        {
            public string grant_type { get; set; }
            public string username { get; set; }
            public string password { get; set; }
        }

        readonly IUiFactory _loginScreenFactory;
        readonly Sprite _logoOverride;
        readonly PortalHelper _portalHelper;
        readonly AsyncProcessor _asyncProcessor;

        public string UsernameField
        {
            get { return _view.UsernameField.text; }
            set { _view.UsernameField.text = value; }
        }

        public string PasswordField
        {
            get { return _view.PasswordField.text; }
            set { _view.PasswordField.text = value; }
        }

        public string DisplayedServerName
        {
            get
            {
                return _view.CurrentApiUrlLabel.text;
            }
            set
            {
                _view.CurrentApiUrlLabel.text = value;
            }
        }

        /// <summary>
        /// The checked state lives only in whether the check mark object is active. The getter
        /// reads activeInHierarchy, so it also returns false whenever an ancestor such as Root is
        /// inactive.
        /// </summary>
        public bool RememberMeCheck
        {
            get
            {
                return _view.RememberMeCheck.gameObject.activeInHierarchy;
            }
            set
            {
                _view.RememberMeCheck.gameObject.SetActive(value);
            }
        }

        public bool ShowOnFailedLogin { get; set; }

        /// <summary>
        /// Outbound signals that this class only raises; what a login, skip, register,
        /// forgot-password, settings or quit request means is left to subscribers.
        /// </summary>
        public readonly Subject AttemptLoginSubject = new Subject();
        public readonly Subject SkipLoginSubject = new Subject();
        public readonly Subject RegisterButtonPressedSubject = new Subject();
        public readonly Subject ForgotPasswordButtonPressedSubject = new Subject();
        public readonly Subject GoToSettings = new Subject();
        public readonly Subject QuitButtonPressedSubject = new Subject();

        string _productLogoUiKey;

        View _view;

        /// <summary>
        /// Written only by SetInteractableState; most click handlers return early while it is
        /// false.
        /// </summary>
        bool _allowInput;

        string _userId;

        string _token;

        bool _showPassword;

        UiObjectRegistry _uiRegistry;

        /// <summary>
        /// The setter runs ShowPasswordChanged even when the value does not change, so assigning
        /// false in Show still re-syncs the field type and both icons.
        /// </summary>
        private bool ShowPassword
        {
            get => _showPassword;

            set
            {
                _showPassword = value;
                ShowPasswordChanged();
            }
        }

        /// <summary>
        /// Parameters marked InjectOptional receive null when nothing is bound under their id.
        /// </summary>
        public LoginHandler(
            IUiFactory loginScreenFactory,
            [InjectOptional(Id = "ProductLogoUiKey")]
            string productLogoUiKey,
            [InjectOptional(Id = "LogoOverride")]
            Sprite logoOverride,
            PortalHelper portalHelper,
            AsyncProcessor asyncProcessor)
        {
            _loginScreenFactory = loginScreenFactory;
            _productLogoUiKey = productLogoUiKey;
            _logoOverride = logoOverride;
            _portalHelper = portalHelper;
            _asyncProcessor = asyncProcessor;
        }

        /// <summary>
        /// Runs after the constructor through Zenject method injection. The view has to be created
        /// before anything else here, because SetStatusText and RememberMeCheck both read it. The
        /// field starts in Password mode, so typed text is masked.
        /// </summary>
        [Inject]
        public void Construct(RectTransform root)
        {
            _uiRegistry = _loginScreenFactory.Create(root.transform);
            _view = _uiRegistry.CreateView<View>();

            _view.Root.RectTransform.FillToParent();
            _view.Logo.sprite = _uiRegistry.Get<Sprite>(_productLogoUiKey);
            _view.PasswordField.inputType = MgInputField.InputType.Password;

            // Opens with an empty, non-error status line and the remember-me mark cleared.
            SetStatusText("", false);
            RememberMeCheck = false;

            _view.LoginButton.MouseClickStream.Use().Subscribe(LoginButtonPressed).AddTo(this);
            _view.OfflineButton.MouseClickStream.Use().Subscribe(UserlessLogin).AddTo(this);
            _view.RegisterButton.MouseClickStream.Use().Subscribe(RegisterButtonPressed).AddTo(this);
            _view.ForgotPasswordButton.MouseClickStream.Use().Subscribe(ForgotPassword).AddTo(this);
            _view.RememberMeButton.MouseClickStream.Use().Subscribe(ToggleRememberMe).AddTo(this);
            _view.CurrentApiUrlButton.MouseClickStream.Use().Subscribe(ClickedCurrentServerButton).AddTo(this);
            _view.QuitButton.MouseClickStream.Use().Subscribe(QuitButtonPressed).AddTo(this);
            _view.ShowPasswordButton.MouseClickStream.Use().Subscribe(OnShowPasswordPressed).AddTo(this);

            // Submitting either field raises the login signal straight through AttemptLogin,
            // without the mouse-button and _allowInput checks that LoginButtonPressed applies.
            _view.UsernameField.SubmitStream.Subscribe(() => AttemptLogin()).AddTo(this);
            _view.PasswordField.SubmitStream.Subscribe(() => AttemptLogin()).AddTo(this);

            // Tab in either field moves focus to the other one; see UsernameTab and PasswordTab.
            _view.UsernameField.KeyDownStream.Subscribe(UsernameTab).AddTo(this);
            _view.PasswordField.KeyDownStream.Subscribe(PasswordTab).AddTo(this);
        }

        /// <summary>
        /// Re-enables input and re-masks the password before the root is activated, so a reopened
        /// screen never keeps a password that was revealed on an earlier visit.
        /// </summary>
        public void Show()
        {
            SetInteractableState(true);

            //by default password should be hidden
            ShowPassword = false;

            _view.Root.gameObject.SetActive(true);
        }

        /// <summary>
        /// Clearing the status here keeps an old error from appearing the next time the screen is
        /// shown.
        /// </summary>
        public void Hide()
        {
            SetStatusText("", false);
            _view.Root.gameObject.SetActive(false);
        }

        /// <summary>
        /// The null checks cover a Construct that never ran; Unity's overloaded equality also
        /// treats an already destroyed object as null, so Destroy is not called on it twice.
        /// </summary>
        public override void Dispose()
        {
            if (_view != null && _view.Root != null)
            {
                Object.Destroy(_view.Root.gameObject);
            }

            base.Dispose();
        }

        /// <summary>
        /// Clears the status, the remember-me mark and both fields, but leaves the show-password
        /// state as it is.
        /// </summary>
        public void ResetFields()
        {
            SetStatusText("", false);
            RememberMeCheck = false;
            UsernameField = "";
            PasswordField = "";
        }

        /// <summary>
        /// The color follows the flag: SetStatusText("Bad", true) shows "Bad" in StatusErrorColor,
        /// while the default false uses StatusDefaultColor.
        /// </summary>
        public void SetStatusText(string text, bool isError = false)
        {
            _view.Status.text = text;
            _view.Status.color = isError ?
                _view.StatusErrorColor : _view.StatusDefaultColor;
        }

        void LoginButtonPressed(MgMouseClickArgs args)
        {
            // Only left clicks count, and only while input is allowed.
            if (args.Button != MouseButtons.Left || !_allowInput)
            {
                return;
            }

            AttemptLogin();
        }

        public void AttemptLogin()
        {
            AttemptLoginSubject.OnNext();
        }

        /// <summary>
        /// This handler checks only the mouse button and not _allowInput; the button is still
        /// disabled through its interactable state.
        /// </summary>
        void UserlessLogin(MgMouseClickArgs args)
        {
            if (args.Button != MouseButtons.Left)
            {
                return;
            }

            // Fields are cleared before the signal, so subscribers never see credentials that were
            // typed in.
            ResetFields();
            SkipLoginSubject.OnNext();
        }

        //called at the beginning of each operation and after an operation
        //finishes, toggles the interactable state of various fields to prevent
        //the user from pressing them while the webclient is busy
        public void SetInteractableState(bool state)
        {            
            // ShowPasswordButton, QuitButton and CurrentApiUrlButton keep their interactable
            // state, but their handlers still do nothing while _allowInput is false.
            _allowInput = state;

            _view.RememberMeButton.interactable = state;
            _view.ForgotPasswordButton.interactable = state;
            _view.LoginButton.interactable = state;           
            _view.RegisterButton.interactable = state;
            _view.UsernameField.interactable = state;
            _view.PasswordField.interactable = state;
            _view.OfflineButton.interactable = state;
        }

        void ToggleRememberMe(MgMouseClickArgs args)
        {
            if (!_allowInput || args.Button != MouseButtons.Left)
            {
                return;
            }

            // Unchecking also asks PortalHelper to forget the saved account details; checking
            // saves nothing here.
            RememberMeCheck = !RememberMeCheck;
            if (!RememberMeCheck)
                _portalHelper.ForgetSavedAccountDetails();
        }

        void RegisterButtonPressed(MgMouseClickArgs args)
        {
            if (!_allowInput || args.Button != MouseButtons.Left)
            {
                return;
            }

            ResetFields();
            RegisterButtonPressedSubject.OnNext();
        }

        void ForgotPassword(MgMouseClickArgs args)
        {
            if (!_allowInput || args.Button != MouseButtons.Left)
            {
                return;
            }

            ForgotPasswordButtonPressedSubject.OnNext();
        }

        void QuitButtonPressed(MgMouseClickArgs args)
        {
            if (!_allowInput || args.Button != MouseButtons.Left)
            {
                return;
            }

            QuitButtonPressedSubject.OnNext();
        }

        void ClickedCurrentServerButton(MgMouseClickArgs args)
        {
            if (!_allowInput || args.Button != MouseButtons.Left)
            {
                return;
            }

            GoToSettings.OnNext();
        }

        void UsernameTab(MgKeyDownArgs args)
        {
            // A key that another handler has already used is ignored, and Use marks this one as
            // handled so that later handlers skip it.
            if (args.IsUsed)
            {
                return;
            }

            if (args.KeyCode == KeyCode.Tab)
            {
                args.Use();

                // The password field gets focus with the caret after its last character; for
                // example, a password of 8 characters places the caret at position 8.
                _view.PasswordField.ActivateInputField();
                _view.PasswordField.SelectionFocusPosition = PasswordField.Length;
            }
        }

        void PasswordTab(MgKeyDownArgs args)
        {
            if (args.IsUsed)
            {
                return;
            }

            if (args.KeyCode == KeyCode.Tab)
            {
                args.Use();

                // Selecting the whole username means the next typed text replaces it.
                _view.UsernameField.ActivateInputField();
                _view.UsernameField.SelectAll();
            }
        }

        void OnShowPasswordPressed(MgMouseClickArgs args)
        {
            if (!_allowInput || args.Button != MouseButtons.Left)
            {
                return;
            }

            ShowPassword = !ShowPassword;
        }

        /// <summary>
        /// A visible password uses the Standard input type and shows the hide icon; a masked one
        /// shows the show icon. The visible icon therefore always offers the opposite of the
        /// current state.
        /// </summary>
        void ShowPasswordChanged()
        {
            _view.PasswordField.inputType = ShowPassword ?
                MgInputField.InputType.Standard : MgInputField.InputType.Password;

            _view.PasswordShowIcon.gameObject.SetActive(!ShowPassword);
            _view.PasswordHideIcon.gameObject.SetActive(ShowPassword);
        }
    }
}
