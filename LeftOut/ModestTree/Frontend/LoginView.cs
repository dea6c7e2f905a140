/*
 * Drives a login window. It turns its buttons, input fields and key events into Rx streams that
 * other code subscribes to, and it exposes the typed credentials and a remember-me flag. Zenject
 * builds it through the constructor, which only stores the factory, and then calls Construct.
 * Construct must run before anything else, because it fills the tagged UI members through the
 * registry. Each press handler checks the shared _allowInput flag, set by SetInteractableState,
 * before it emits. Calling SetRememberMe directly still emits whatever that flag is. Dispose
 * destroys the root object.
 */
using System;
using ModestTree.Dalrelor;
using ModestTree.DorriZa;
using ModestTree.Util;
using Galmelia.UiImporter.Core.Api;
using UniRx;
using UnityEngine;
using Zenject;

namespace ModestTree.Frontend
{
    public partial class LoginView : WindowBase
    {
        /// <summary>
        /// Each subject carries one user action out of the view. The public ...Stream properties
        /// hand out the same instance typed only as an observable, so the view alone decides when
        /// to emit.
        /// </summary>
        readonly Subject _attemptLoginSubject = new Subject();
        readonly Subject _backSubject = new Subject();
        readonly Subject _registerAccountSubject = new Subject();
        readonly Subject _forgotPasswordSubject = new Subject();
        readonly Subject _changeServerSubject = new Subject();
        readonly Subject _scanQrSubject = new Subject();
        /// <summary>
        /// Emits the remember-me value every time SetRememberMe runs, even when the value did not
        /// change.
        /// </summary>
        readonly Subject<bool> _rememberMeSubject = new Subject<bool>();

        readonly IUiFactory _uiFactory;
        /// <summary>
        /// Starts true, so buttons and Enter work before SetInteractableState is ever called. Every
        /// press handler except the Tab handlers returns early while it is false.
        /// </summary>
        bool _allowInput = true;
        /// <summary>
        /// Tracks whether the password is currently shown as plain text; Show resets it to false.
        /// </summary>
        bool _showPassword;
        /// <summary>
        /// Changed only by SetRememberMe and read by IsRememberMeOn.
        /// </summary>
        bool _rememberMe;
        /// <summary>
        /// Null until Construct runs. Creating it also fills the tagged UI properties, so none of
        /// them can be used earlier.
        /// </summary>
        IUiRegistry _uiRegistry;

        public class Factory : PlaceholderFactory<LoginView> { }

        public IObservableRx<Unit> AttemptLoginStream
        {
            get
            {
                return _attemptLoginSubject;
            }
        }

        public IObservableRx<Unit> BackStream
        {
            get
            {
                return _backSubject;
            }
        }

        public IObservableRx<Unit> RegisterAccountStream
        {
            get
            {
                return _registerAccountSubject;
            }
        }

        public IObservableRx<Unit> ForgotPasswordStream
        {
            get
            {
                return _forgotPasswordSubject;
            }
        }

        public IObservableRx<Unit> ChangeServerStream
        {
            get
            {
                return _changeServerSubject;
            }
        }

        public IObservableRx<Unit> ScanQrStream
        {
            get
            {
                return _scanQrSubject;
            }
        }

        public IObservableRx<bool> RememberMeStream
        {
            get
            {
                return _rememberMeSubject;
            }
        }

        /// <summary>
        /// Reads and writes the input field directly, so the value is whatever is currently typed.
        /// CleanUpCredentialsFields empties both this field and Password.
        /// </summary>
        public string Username
        {
            get
            {
                return UsernameField.Text;
            }
            set
            {
                UsernameField.Text = value;
            }
        }

        public string Password
        {
            get
            {
                return PasswordField.Text;
            }
            set
            {
                PasswordField.Text = value;
            }
        }

        public string DisplayedServerName
        {
            get { return CurrentApiUrlLabel.Text; }
            set { CurrentApiUrlLabel.SetTextWithEllipsis(value); }
        }

        public bool IsRememberMeOn
        {
            get
            {
                return _rememberMe;
            }
        }

        public override RectTransform MainPanel
        {
            get
            {
                return Root.RectTransform;
            }
        }

        public IUiRegistry UiRegistry
        {
            get
            {
                return _uiRegistry;
            }
        }

        /// <summary>
        /// Only stores the factory. The UI does not exist yet, so the tagged members stay unset
        /// until Zenject calls Construct.
        /// </summary>
        public LoginView(IUiFactory uiFactory)
        {
            _uiFactory = uiFactory;
        }

        [Inject]
        public void Construct()
        {
            // Creates a fresh registry for this view, and PopulateView assigns the tagged
            // properties. Every line below relies on them, so these two calls must stay first.
            _uiRegistry = _uiFactory.Create();
            _uiRegistry.PopulateView(this);

            Root.RectTransform.FillToParent();

            // Masks the password text from the start. ShowPassword later reveals it through an
            // override flag and leaves this content type unchanged.
            PasswordField.ContentType = MgInputFieldTypes.ContentType.Password;

            // Each press goes to a private handler rather than straight to a subject, so each
            // action's _allowInput check lives in one place. AddTo registers every subscription
            // with this view.
            LoginButton.Events
                .ControlPress
                .Subscribe(_ => LoginButtonPressed())
                .AddTo(this);

            BackButton.Events
                .ControlPress
                .Subscribe(_ => BackButtonPressed())
                .AddTo(this);

            RegisterButton.Events
                .ControlPress
                .Subscribe(_ => RegisterButtonPressed())
                .AddTo(this);

            ForgotPasswordButton.Events
                .ControlPress
                .Subscribe(_ => ForgotPasswordButtonPressed())
                .AddTo(this);

            RememberMeButton.Events
                .ControlPress
                .Subscribe(_ => RememberMeButtonPressed())
                .AddTo(this);

            ChangeServerButton.Events
                .ControlPress
                .Subscribe(_ => ChangeServerButtonPressed())
                .AddTo(this);

            ShowPasswordButton.Events
                .ControlPress
                .Subscribe(_ => ShowPasswordButtonPressed())
                .AddTo(this);

            ScanQrButton.Events
                .ControlPress
                .Subscribe(_ => ScanQrButtonPressed())
                .AddTo(this);

            Clickblocker.Events
                .ControlPress
                .Subscribe(_ => this.OnClickblockerMouseClick())
                .AddTo(this);

            // Submitting either field, for example with Enter, goes through OnFieldSubmit, which
            // emits the same login attempt as the login button.
            UsernameField.SubmitStream
                .Subscribe(_ => this.OnFieldSubmit())
                .AddTo(this);

            PasswordField.SubmitStream
                .Subscribe(_ => this.OnFieldSubmit())
                .AddTo(this);

            // Tab in one field moves focus to the other, so focus cycles between the two fields.
            UsernameField.Events.KeyDown
                .Subscribe(this.UsernameTab)
                .AddTo(this);

            PasswordField.Events.KeyDown
                .Subscribe(this.PasswordTab)
                .AddTo(this);

            // Forces the login label to white only when a text child is found; a button without
            // one is left as it is.
            var buttonText = LoginButton.GetComponentInChildren<IMgText>(false);
            if (buttonText != null)
            {
                buttonText.Color = Color.white;
            }

            //disable forcibly the clickblocker
            this.Clickblocker.gameObject.SetActive(false);
        }

        /// <summary>
        /// Destroys the root game object before the base dispose runs. Unity's Destroy takes effect
        /// at the end of the frame, not immediately.
        /// </summary>
        public override void Dispose()
        {
            if (Root != null)
            {
                UnityEngine.Object.Destroy(Root.gameObject);
            }

            base.Dispose();
        }

        /// <summary>
        /// Masks the password again whether showing or hiding, so a revealed password does not
        /// survive a hide and show.
        /// </summary>
        public void Show(bool show = true)
        {
            this.Root.gameObject.SetActive(show);
            this.ShowPassword(false);
        }

        public void ShowRegisterButton(bool show = true)
        {
            this.RegisterButton.gameObject.SetActive(show);
        }

        public void ShowForgotPasswordButton(bool show = true)
        {
            this.ForgotPasswordButton.gameObject.SetActive(show);
        }

        /// <summary>
        /// Sets interactable on only six controls. Back, Change Server, Show Password and Scan QR
        /// stay clickable, but their handlers still drop presses while _allowInput is false.
        /// </summary>
        public void SetInteractableState(bool allowInput)
        {
            _allowInput = allowInput;

            RememberMeButton.interactable = _allowInput;
            ForgotPasswordButton.interactable = _allowInput;
            LoginButton.interactable = _allowInput;
            RegisterButton.interactable = _allowInput;
            UsernameField.interactable = _allowInput;
            PasswordField.interactable = _allowInput;
        }

        /// <summary>
        /// Updates the flag, the checkmark and the stream in that order, so a subscriber that reads
        /// IsRememberMeOn during the emission sees the new value.
        /// </summary>
        public void SetRememberMe(bool rememberMe)
        {
            _rememberMe = rememberMe;
            RememberMeCheckmark.gameObject.SetActive(_rememberMe);

            _rememberMeSubject.OnNext(_rememberMe);
        }

        /// <summary>
        /// Clears the text of both fields but leaves remember-me and password visibility as they
        /// are.
        /// </summary>
        public void CleanUpCredentialsFields()
        {
            this.UsernameField.Text = string.Empty;
            this.PasswordField.Text = string.Empty;
        }

        /// <summary>
        /// Makes the same emission as OnFieldSubmit, so a subscriber cannot tell whether the button
        /// or Enter started the login.
        /// </summary>
        void LoginButtonPressed()
        {
            if (!_allowInput)
            {
                return;
            }

            _attemptLoginSubject.OnNext(Unit.Default);
        }

        void OnClickblockerMouseClick()
        {
            //do nothing, just block all clicks when the clickblocker is active
        }

        void BackButtonPressed()
        {
            if (!_allowInput)
            {
                return;
            }

            _backSubject.OnNext(Unit.Default);
        }

        void RegisterButtonPressed()
        {
            if (!_allowInput)
            {
                return;
            }

            _registerAccountSubject.OnNext(Unit.Default);
        }

        void ForgotPasswordButtonPressed()
        {
            if (!_allowInput)
            {
                return;
            }

            _forgotPasswordSubject.OnNext(Unit.Default);
        }

        void RememberMeButtonPressed()
        {
            if (!_allowInput)
            {
                return;
            }

            // Toggles the flag. When it is false, this calls SetRememberMe(true), which shows the
            // checkmark and emits true; a second press emits false.
            this.SetRememberMe(!_rememberMe);
        }

        void ChangeServerButtonPressed()
        {
            if (!_allowInput)
            {
                return;
            }

            _changeServerSubject.OnNext(Unit.Default);
        }

        void ShowPasswordButtonPressed()
        {
            if (!_allowInput)
            {
                return;
            }

            this.ShowPassword(!_showPassword);
        }

        void ScanQrButtonPressed()
        {
            if (!_allowInput)
            {
                return;
            }

            _scanQrSubject.OnNext(Unit.Default);
        }

        /// <summary>
        /// Ignores a key event that is already marked used. On Tab it marks the event used so
        /// nothing else acts on it, then activates the password field with its text selected, so
        /// typing replaces that text.
        /// </summary>
        void UsernameTab(IMgKeyDownArgs args)
        {
            if (args.IsUsed)
            {
                return;
            }

            if (args.KeyCode == MgKeys.Tab)
            {
                args.Use();
                PasswordField.ActivateInputField();
                PasswordField.SelectAll();
            }
        }

        /// <summary>
        /// Mirrors UsernameTab: Tab here sends focus back to the username field with its text
        /// selected.
        /// </summary>
        void PasswordTab(IMgKeyDownArgs args)
        {
            if (args.IsUsed)
            {
                return;
            }

            if (args.KeyCode == MgKeys.Tab)
            {
                args.Use();
                UsernameField.ActivateInputField();
                UsernameField.SelectAll();
            }
        }

        void OnFieldSubmit()
        {
            if (!_allowInput)
            {
                return;
            }

            _attemptLoginSubject.OnNext(Unit.Default);
        }

        /// <summary>
        /// True shows plain text. The two icons are set to opposite states: with the password
        /// hidden the show icon is visible and the hide icon is not, so exactly one of them is
        /// visible at a time.
        /// </summary>
        void ShowPassword(bool show = true)
        {
            _showPassword = show;

            this.PasswordField.OverridePasswordTextAsVisible = _showPassword;
            this.PasswordShowIcon.gameObject.SetActive(!_showPassword);
            this.PasswordHideIcon.gameObject.SetActive(_showPassword);
        }
    }
}
