/*
 * Builds the account registration window and turns its buttons, field focus changes and Tab key
 * presses into observable streams that other code subscribes to. The constructor only stores
 * dependencies; Zenject then calls Construct, which fills the tagged controls from a new UI
 * registry, picks a logo from the scene settings and wires every control event. All four buttons
 * are ignored until SetInteractableState(true) sets _allowInput. _showPassword holds the password
 * visibility toggle, and Show resets it to hidden each time.
 */
using System;
using ModestTree.Dalrelor;
using ModestTree.Util;
using ModestTree.DorriZa;
using UniRx;
using Zenject;
using UnityEngine;
using ModestTree.Common;
using ModestTree;

namespace ModestTree.Frontend
{
    public class AccountRegisterView : WindowBase
    {
        /// <summary>
        /// Each button subject emits Unit and is exposed read-only through its matching stream
        /// property, so subscribers can listen but cannot push events.
        /// </summary>
        private readonly Subject _registerSubject = new Subject();
        private readonly Subject _returnSubject = new Subject();
        private readonly Subject _showPolicySubject = new Subject();
        /// <summary>
        /// This subject is fed both by real focus changes and by OnKeyDown on Tab, which emits the
        /// next field's name rather than the field that had focus.
        /// </summary>
        private readonly Subject<AccountRegisterHandler.RegisterFieldNames> _focusGainedSubject = new Subject<AccountRegisterHandler.RegisterFieldNames>();
        private readonly Subject<AccountRegisterHandler.RegisterFieldNames> _focusLostSubject = new Subject<AccountRegisterHandler.RegisterFieldNames>();
        private readonly IUiFactory _uiFactory;
        private readonly ProductSceneSettings _sceneSettings;
        private IUiRegistry _uiRegistry;
        /// <summary>
        /// Starts false, so the button handlers below drop every press until
        /// SetInteractableState(true) runs; key-down and focus events are not gated by it.
        /// </summary>
        private bool _allowInput;
        private bool _showPassword;

        public IObservableRx<Unit> RegisterStream
        {
            get { return _registerSubject; }
        }

        public IObservableRx<Unit> ReturnStream
        {
            get { return _returnSubject; }
        }

        public IObservableRx<Unit> ShowPolicyStream
        {
            get { return _showPolicySubject; }
        }

        public IObservableRx<AccountRegisterHandler.RegisterFieldNames> FocusGainedStream
        {
            get { return _focusGainedSubject; }
        }

        public IObservableRx<AccountRegisterHandler.RegisterFieldNames> FocusLostStream
        {
            get { return _focusLostSubject; }
        }

        /// <summary>
        /// The tagged properties are assigned by PopulateView in Construct, so any member that
        /// touches them, such as MainPanel, Show or SetInteractableState, must not run before
        /// Construct.
        /// </summary>
        [UiTagRootAttribute]
        public IMgControl Root { get; private set; }

        [UiTag("Logo")]
        public IMgImage LogoImage { get; private set; }

        [UiTag("DefaultBorderColor")]
        public Color DefaultBorderColor { get; private set; }

        [UiTag("FocusedBorderColor")]
        public Color FocusedBorderColor { get; private set; }

        [UiTag("ErrorBorderColor")]
        public Color ErrorBorderColor { get; private set; }

        [UiTag("DefaultBgColor")]
        public Color DefaultBgColor { get; private set; }

        [UiTag("FocusedBgColor")]
        public Color FocusedBgColor { get; private set; }

        [UiTag("Status")]
        public IMgText Status { get; private set; }

        [UiTag("StatusDefaultColor")]
        public Color StatusDefaultColor { get; private set; }

        [UiTag("StatusErrorColor")]
        public Color StatusErrorColor { get; private set; }

        [UiTag("PrivacyPolicyButton")]
        public IMgButton PrivacyPolicyButton { get; private set; }

        [UiTag("RegisterButton")]
        public IMgButton RegisterButton { get; private set; }

        [UiTag("ReturnButton")]
        public IMgButton ReturnButton { get; private set; }

        [UiTag("ShowPasswordButton")]
        public IMgButton ShowPasswordButton { get; private set; }

        [UiTag("PasswordHideIcon")]
        public IMgImage PasswordHideIcon { get; private set; }

        [UiTag("PasswordShowIcon")]
        public IMgImage PasswordShowIcon { get; private set; }

        [UiTag("FieldsPanel")]
        public IMgControl FieldsPanel { get; private set; }

        [UiTag("FullName")]
        public IMgInputField FullNameField { get; private set; }

        [UiTag("FullNameFieldBorder")]
        public IMgImage FullNameFieldBorder { get; private set; }

        [UiTag("FullNameFieldBg")]
        public IMgImage FullNameFieldBg { get; private set; }

        [UiTag("FullNameErrorText")]
        public IMgText FullNameErrorText { get; private set; }

        [UiTag("Email")]
        public IMgInputField EmailField { get; private set; }

        [UiTag("EmailFieldBorder")]
        public IMgImage EmailFieldBorder { get; private set; }

        [UiTag("EmailFieldBg")]
        public IMgImage EmailFieldBg { get; private set; }

        [UiTag("EmailErrorText")]
        public IMgText EmailErrorText { get; private set; }

        [UiTag("Username")]
        public IMgInputField UsernameField { get; private set; }

        [UiTag("UsernameFieldBorder")]
        public IMgImage UsernameFieldBorder { get; private set; }

        [UiTag("UsernameFieldBg")]
        public IMgImage UsernameFieldBg { get; private set; }

        [UiTag("UsernameErrorText")]
        public IMgText UsernameErrorText { get; private set; }

        [UiTag("Password")]
        public IMgInputField PasswordField { get; private set; }

        [UiTag("PasswordFieldBorder")]
        public IMgImage PasswordFieldBorder { get; private set; }

        [UiTag("PasswordFieldBg")]
        public IMgImage PasswordFieldBg { get; private set; }

        [UiTag("PasswordErrorText")]
        public IMgText PasswordErrorText { get; private set; }

        [UiTag("FmodLogo")]
        public IMgImage FmodLogo { get; private set; }

        /// <summary>
        /// Root is null until Construct has populated the view, so reading this earlier throws a
        /// NullReferenceException.
        /// </summary>
        public override RectTransform MainPanel
        {
            get { return Root.RectTransform; }
        }

        public AccountRegisterView(
            IUiFactory uiFactory,
            ProductSceneSettings sceneSettings)
        {
            _uiFactory = uiFactory;
            _sceneSettings = sceneSettings;
        }

        [Inject]
        public void Construct()
        {
            // The registry is kept in a field because it is needed again for the logo sprites
            // below.
            _uiRegistry = _uiFactory.Create();
            _uiRegistry.PopulateView(this);

            Root.RectTransform.FillToParent();

            // The field starts masked; ShowPassword switches only OverridePasswordTextAsVisible
            // and never changes this content type.
            PasswordField.ContentType = MgInputFieldTypes.ContentType.Password;

            FmodLogo.gameObject.SetActive(false);

            // Only the first matching flag wins; if none is set, LogoImage keeps the sprite it
            // already had.
            if (_sceneSettings.IsXplorer)
            {
                LogoImage.Sprite = _uiRegistry.Get<Sprite>("XplorerLogo");
            }
            else if (_sceneSettings.IsTalsalio)
            {
                LogoImage.Sprite = _uiRegistry.Get<Sprite>("EditorLogo");
            }
            else if (_sceneSettings.IsTechCompanion)
            {
                LogoImage.Sprite = _uiRegistry.Get<Sprite>("TechCompanionLogo");
            }
            else if (_sceneSettings.IsBarc)
            {
                LogoImage.Sprite = _uiRegistry.Get<Sprite>("BarcLogo");
            }

            // AddTo(this) hands each subscription to the view, so subscriptions from different
            // view instances are not kept in one shared list.
            RegisterButton.Events.ControlPress.Subscribe(RegisterButtonPressed).AddTo(this);
            ReturnButton.Events.ControlPress.Subscribe(ReturnButtonPressed).AddTo(this);
            ShowPasswordButton.Events.ControlPress.Subscribe(OnShowPasswordPressed).AddTo(this);
            PrivacyPolicyButton.Events.ControlPress.Subscribe(OnPrivacyPolicyPressed).AddTo(this);

            FullNameField.Events.FocusGained.Subscribe(() => _focusGainedSubject.OnNext(AccountRegisterHandler.RegisterFieldNames.Name)).AddTo(this);
            EmailField.Events.FocusGained.Subscribe(() => _focusGainedSubject.OnNext(AccountRegisterHandler.RegisterFieldNames.Email)).AddTo(this);
            UsernameField.Events.FocusGained.Subscribe(() => _focusGainedSubject.OnNext(AccountRegisterHandler.RegisterFieldNames.Username)).AddTo(this);
            PasswordField.Events.FocusGained.Subscribe(() => _focusGainedSubject.OnNext(AccountRegisterHandler.RegisterFieldNames.Password)).AddTo(this);

            FullNameField.Events.FocusLost.Subscribe(() => _focusLostSubject.OnNext(AccountRegisterHandler.RegisterFieldNames.Name)).AddTo(this);
            EmailField.Events.FocusLost.Subscribe(() => _focusLostSubject.OnNext(AccountRegisterHandler.RegisterFieldNames.Email)).AddTo(this);
            UsernameField.Events.FocusLost.Subscribe(() => _focusLostSubject.OnNext(AccountRegisterHandler.RegisterFieldNames.Username)).AddTo(this);
            PasswordField.Events.FocusLost.Subscribe(() => _focusLostSubject.OnNext(AccountRegisterHandler.RegisterFieldNames.Password)).AddTo(this);

            // Each field passes the name of the field after it, giving the cycle Name, Email,
            // Username, Password and back to Name; for example, Tab in Email emits Username.
            FullNameField.Events.KeyDown.Subscribe(args => OnKeyDown(args, AccountRegisterHandler.RegisterFieldNames.Email)).AddTo(this);
            EmailField.Events.KeyDown.Subscribe(args => OnKeyDown(args, AccountRegisterHandler.RegisterFieldNames.Username)).AddTo(this);
            UsernameField.Events.KeyDown.Subscribe(args => OnKeyDown(args, AccountRegisterHandler.RegisterFieldNames.Password)).AddTo(this);
            PasswordField.Events.KeyDown.Subscribe(args => OnKeyDown(args, AccountRegisterHandler.RegisterFieldNames.Name)).AddTo(this);
        }

        public override void Dispose()
        {
            // The checks let Dispose run on a view whose Root was never populated or whose
            // GameObject has already been destroyed, which Unity's overloaded null comparison
            // reports as null.
            if (Root != null && Root.gameObject != null)
            {
                GameObject.Destroy(Root.gameObject);
            }

            base.Dispose();
        }

        /// <summary>
        /// Every call, including Show(false), sets the password back to masked, so reopening the
        /// window never shows a password left visible earlier.
        /// </summary>
        public void Show(bool show = true)
        {
            Root.gameObject.SetActive(show);

            ShowPassword(false);
        }

        /// <summary>
        /// Both the control flags and _allowInput are set because the handlers check _allowInput
        /// themselves; ShowPasswordButton is not made non-interactable here, but its handler still
        /// ignores presses while input is off.
        /// </summary>
        public void SetInteractableState(bool allowInput)
        {
            _allowInput = allowInput;
            PrivacyPolicyButton.interactable = _allowInput;
            RegisterButton.interactable = _allowInput;
            ReturnButton.interactable = _allowInput;
            FullNameField.interactable = _allowInput;
            EmailField.interactable = _allowInput;
            UsernameField.interactable = _allowInput;
            PasswordField.interactable = _allowInput;
        }

        /// <summary>
        /// Returns early without emitting when input is disallowed, so a press that still reaches
        /// the button causes no registration.
        /// </summary>
        private void RegisterButtonPressed()
        {
            if (!_allowInput)
            {
                return;
            }

            _registerSubject.OnNext(Unit.Default);
        }

        private void ReturnButtonPressed()
        {
            if (!_allowInput)
            {
                return;
            }

            _returnSubject.OnNext(Unit.Default);
        }

        private void OnShowPasswordPressed()
        {
            if (!_allowInput)
            {
                return;
            }

            // Flips the current state; for example, two presses in a row leave the password masked
            // again.
            ShowPassword(!_showPassword);
        }

        private void OnPrivacyPolicyPressed()
        {
            if (!_allowInput)
            {
                return;
            }

            _showPolicySubject.OnNext(Unit.Default);
        }

        /// <summary>
        /// The icons are inverted on purpose: while the password is visible the hide icon shows,
        /// and while it is masked the show icon shows, so each icon names the action a press will
        /// take.
        /// </summary>
        private void ShowPassword(bool show = true)
        {
            _showPassword = show;

            PasswordField.OverridePasswordTextAsVisible = _showPassword;
            PasswordShowIcon.gameObject.SetActive(!_showPassword);
            PasswordHideIcon.gameObject.SetActive(_showPassword);
        }

        /// <summary>
        /// Handles Tab only; any other key, or an event another handler already consumed, is left
        /// untouched.
        /// </summary>
        private void OnKeyDown(IMgKeyDownArgs args, AccountRegisterHandler.RegisterFieldNames fieldName)
        {
            if (args.IsUsed)
            {
                return;
            }

            if (args.KeyCode == MgKeys.Tab)
            {
                // Marking the event used stops later key-down handlers from treating the same Tab
                // press again.
                args.Use();

                // Only the field name is emitted here; moving focus to that field is left to
                // whatever subscribes to FocusGainedStream.
                _focusGainedSubject.OnNext(fieldName);
            }
        }

        /// <summary>
        /// A Zenject placeholder factory, so the container builds each view with its injected
        /// constructor arguments and then calls Construct.
        /// </summary>
        public class Factory : PlaceholderFactory<AccountRegisterView>
        {
        }
    }
}
