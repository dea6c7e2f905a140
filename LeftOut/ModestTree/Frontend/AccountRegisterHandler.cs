/*
 * Drives the account registration screen: CreateView builds the view, wires its button and focus
 * streams to handler methods, and maps each RegisterFieldNames value to a RegisterField that wraps
 * its input, border, background and error text. Whenever ApiHelper.ApiUrlStream emits, each
 * field's enabled and required state is refreshed, either from the portal's field list or back to
 * all-required when the URL is empty. Registering reads the enabled fields into an
 * ApiRegisterModel and sends it through PortalHelper. On success it publishes the email on
 * SuccessfulRegisterStream and prompts for email validation; on failure it marks the failing
 * fields with the server's messages. CreateView must run before Show or any stream event, since
 * both use _view and the field dictionary.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Threading.Tasks;
using ModestTree.Common;
using ModestTree.Dalrelor;
using ModestTree.DorriZa;
using ModestTree.Util;
using UniRx;
using UnityEngine;
using FrontendSceneEnum;

namespace ModestTree.Frontend
{
    public class AccountRegisterHandler : BaseFrontendScreenHandler
    {
        // Parent class to hold shared states of all registry fields
        private abstract class RegisterField
        {
            /// <summary>
            /// Shared by every field instance and assigned from the view in
            /// PopulateRegistryFieldsDictionary; the IsInvalid setter reads them, so they must be
            /// set before any field is marked valid or invalid.
            /// </summary>
            public static Color ErrorBorderColor;
            public static Color DefaultBorderColor;
            public static Color DefaultBackgroundColor;

            private readonly RegisterFieldNames _field;
            private string _errorMessage;
            private bool _isInvalid;
            private bool _isEnabled;
            private bool _isRequired;

            /// <summary>
            /// These UI references are assigned after construction; the ErrorMessage and IsInvalid
            /// setters dereference ErrorText and FieldBorder without a null check, while IsEnabled
            /// and IsRequired skip FieldPanel and OptionalLabel when null and only store the flag.
            /// </summary>
            public IMgControl FieldPanel;
            public IMgImage FieldBorder;
            public IMgImage FieldBackground;
            public IMgText ErrorText;
            public IMgText OptionalLabel;

            public RegisterField(RegisterFieldNames field)
            {
                _field = field;
            }

            /// <summary>
            /// Value is the text used for the register model; ClearValue empties it when the screen
            /// is shown or hidden.
            /// </summary>
            public abstract string Value { get; }
            public abstract void ClearValue();

            public RegisterFieldNames Field
            {
                get
                {
                    return _field;
                }
            }

            public string ErrorMessage
            {
                get
                {
                    return _errorMessage;
                }
                set
                {
                    _errorMessage = value;
                    ErrorText.Text = _errorMessage;
                }
            }

            public bool IsInvalid
            {
                get
                {
                    return _isInvalid;
                }
                set
                {
                    _isInvalid = value;
                    FieldBorder.Color = _isInvalid ? ErrorBorderColor : DefaultBorderColor;
                }
            }

            public bool IsRequired
            {
                get
                {
                    return _isRequired;
                }
                set
                {
                    _isRequired = value;
                    if(OptionalLabel != null)
                    {
                        // The optional label is visible exactly when the field is not required.
                        OptionalLabel.gameObject.SetActive(!_isRequired);
                    }
                }
            }

            /// <summary>
            /// Besides the panel's visibility, this flag decides whether
            /// PopulateUserRegisterModelFromFields copies the field's value into the register
            /// model.
            /// </summary>
            public bool IsEnabled
            {
                get
                {
                    return _isEnabled;
                }
                set
                {
                    _isEnabled = value;
                    if(FieldPanel != null)
                    {
                        FieldPanel.gameObject.SetActive(_isEnabled);
                    }
                }
            }
        }

        // Child class to hold UI of text input fields
        private class TextInputField : RegisterField
        {
            private readonly IMgInputField _inputField;

            public TextInputField(RegisterFieldNames field, IMgInputField inputField) : base(field)
            {
                _inputField = inputField;
            }
            
            public override string Value
            {
                get
                {
                    return _inputField.Text;
                }
            }

            public IMgInputField InputField
            {
                get
                {
                    return _inputField;
                }
            }

            public override void ClearValue()
            {
                _inputField.Text = "";
            }
        }

        /// <summary>
        /// Each member needs an entry in _registryFields, because UpdateFieldState and the focus
        /// handlers assert the mapping; server field names are matched against these member names
        /// in UpdateOptionalFieldsState.
        /// </summary>
        public enum RegisterFieldNames
        {
            Name,
            Email,
            Username,
            Password,
        }

        private readonly AccountValidationHelper _accountValidationHelper;
        private readonly AccountRegisterView.Factory _viewFactory;
        private readonly PortalHelper _portalHelper;
        private readonly AsyncProcessor _asyncProcessor;
        private readonly PrivacyPolicyHelper _privacyPolicyHelper;

        /// <summary>
        /// Emits the registered email after each successful registration and is exposed read-only
        /// through SuccessfulRegisterStream.
        /// </summary>
        private readonly Subject<string> _successfulRegisterSubject = new Subject<string>();
        /// <summary>
        /// Filled once by PopulateRegistryFieldsDictionary; Dictionary.Add throws on a duplicate
        /// key, so calling CreateView a second time fails there.
        /// </summary>
        private readonly Dictionary<RegisterFieldNames, RegisterField> _registryFields = new Dictionary<RegisterFieldNames, RegisterField>();

        private bool _showPassword;

        private AccountRegisterView _view;

        public AccountRegisterHandler(
            AccountValidationHelper accountValidationHelper,
            AccountRegisterView.Factory viewFactory,
            PortalHelper portalHelper,
            AsyncProcessor asyncProcessor,
            PrivacyPolicyHelper privacyPolicyHelper)
        {
            _accountValidationHelper = accountValidationHelper;
            _viewFactory = viewFactory;
            _portalHelper = portalHelper;
            _asyncProcessor = asyncProcessor;
            _privacyPolicyHelper = privacyPolicyHelper;
        }

        public IObservableRx<string> SuccessfulRegisterStream { get { return _successfulRegisterSubject; } }

        public override IWindow UiWindow { get { return _view; } }

        public override void Dispose()
        {
            // The view is disposed before the base class; clearing _view makes UiWindow return
            // null afterwards.
            _view?.Dispose();
            _view = null;

            base.Dispose();
        }

        public void CreateView()
        {
            _view = _viewFactory.Create();

            _view.RegisterStream.Subscribe(_ => RegisterAccount()).AddTo(this);
            _view.ReturnStream.Subscribe(_ => Return()).AddTo(this);
            _view.ShowPolicyStream.Subscribe(_ => ShowPolicy()).AddTo(this);
            _view.FocusGainedStream.Subscribe(OnFocusGainedStream).AddTo(this);
            _view.FocusLostStream.Subscribe(OnFocusLostStream).AddTo(this);

            // Runs after the view exists, since it reads colors and UI references from _view.
            PopulateRegistryFieldsDictionary();

            // Bind a method to update register UI when ApiHelper.ApiUrl changes
            ApiHelper.ApiUrlStream.Subscribe(UpdateRegisterFields).AddTo(this);
        }

        public void Show(bool show = true)
        {
            _view.Show(show);

            _view.SetInteractableState(show);

            // Showing and hiding both mask the password and clear every field's text, error
            // message and invalid flag, so the screen always reopens empty; the status line is
            // cleared only when hiding.
            ShowPassword(false);

            foreach (var field in _registryFields.Values)
            {
                field.ClearValue();
                field.ErrorMessage = "";
                field.IsInvalid = false;
            }

            if(!show)
            {
                SetStatusText("");
            }            
        }

        private void PopulateRegistryFieldsDictionary()
        {
            // The static colors are set before any field is built, because the IsInvalid setter
            // reads them.
            RegisterField.DefaultBorderColor = _view.DefaultBorderColor;
            RegisterField.ErrorBorderColor = _view.ErrorBorderColor;
            RegisterField.DefaultBackgroundColor = _view.DefaultBgColor;

            TextInputField nameField = new TextInputField(RegisterFieldNames.Name, _view.FullNameField)
                { FieldBorder = _view.FullNameFieldBorder, FieldBackground = _view.FullNameFieldBg, ErrorText = _view.FullNameErrorText };
            // Each background starts in the default color; the focus handlers switch it to the
            // focused color and back.
            nameField.FieldBackground.Color = _view.DefaultBgColor;

            TextInputField emailField = new TextInputField(RegisterFieldNames.Email, _view.EmailField)
                { FieldBorder = _view.EmailFieldBorder, FieldBackground = _view.EmailFieldBg, ErrorText = _view.EmailErrorText };
            emailField.FieldBackground.Color = _view.DefaultBgColor;

            TextInputField usernameField = new TextInputField(RegisterFieldNames.Username, _view.UsernameField)
                { FieldBorder = _view.UsernameFieldBorder, FieldBackground = _view.UsernameFieldBg, ErrorText = _view.UsernameErrorText };
            usernameField.FieldBackground.Color = _view.DefaultBgColor;

            TextInputField passwordField = new TextInputField(RegisterFieldNames.Password, _view.PasswordField)
                { FieldBorder = _view.PasswordFieldBorder, FieldBackground = _view.PasswordFieldBg, ErrorText = _view.PasswordErrorText };
            passwordField.FieldBackground.Color = _view.DefaultBgColor;
            
            // Keys come from each field's own Field value, so a key always matches the field it
            // maps to.
            _registryFields.Add(nameField.Field, nameField);
            _registryFields.Add(emailField.Field, emailField);
            _registryFields.Add(usernameField.Field, usernameField);
            _registryFields.Add(passwordField.Field, passwordField);
        }

        private void UpdateRegisterFields(string apiUrl)
        {
            // A null or empty URL leaves no portal to ask, so every base field is reset to enabled
            // and required without a request.
            if (string.IsNullOrEmpty(apiUrl))
            {
                ResetFieldsState();
                return;
            }

            _asyncProcessor.Process(AsyncUpdateRegisterFields());
        }

        private async Task AsyncUpdateRegisterFields()
        {
            var result = await _portalHelper.GetRegisterFields();
            // A failed request only sets the status text; the field update below still runs, and
            // with null Fields it amounts to ResetFieldsState.
            if (!result.Succeeded)
            {
                if(result.ErrorType == ApiHelper.ApiErrorTypes.NoResponse)
                {
                    SetStatusText("Failed to get required registration fields", true);
                }
                else
                {
                    SetStatusText(result.ErrorMessage, true);
                }
            }

            UpdateOptionalFieldsState(result.Fields);
        }

        private void UpdateOptionalFieldsState(PortalHelper.ApiProfileField[] optionalFields)
        {
            // Resetting first means any field the server omits keeps the enabled and required
            // default.
            ResetFieldsState();

            if(optionalFields != null)
            {
                foreach(var field in optionalFields)
                {
                    RegisterFieldNames fieldName;
                    // Enum.TryParse without ignoreCase matches case-sensitively, so "Email" maps
                    // to RegisterFieldNames.Email, while "email" is logged as a warning and
                    // skipped.
                    if(Enum.TryParse(field.Name, out fieldName))
                    {
                        UpdateFieldState(fieldName, field.IsEnabled, field.IsRequired);
                    }
                    else
                    {
                        Log.Warn("Failed to parse '{0}' as a valid register field name when populating the optional register fields", field.Name);
                    }
                }
            }
        }

        private void ResetFieldsState()
        {
            // Base fields become enabled and required, and the default empty errorMessage clears
            // their error text; IsInvalid is left unchanged.
            UpdateFieldState(RegisterFieldNames.Name, true, true);
            UpdateFieldState(RegisterFieldNames.Email, true, true);
            UpdateFieldState(RegisterFieldNames.Username, true, true);
            UpdateFieldState(RegisterFieldNames.Password, true, true);

            DisableAllOptionalFields();
        }

        private void UpdateFieldState(RegisterFieldNames field, bool isEnabled, bool isRequired, string errorMessage = "")
        {
            Assert.That(_registryFields.ContainsKey(field), $"Registry field '{field}' is not mapped to it's UI");

            var registryField = _registryFields[field];
            registryField.IsEnabled = isEnabled;
            registryField.IsRequired = isRequired;
            registryField.ErrorMessage = errorMessage;
        }

        private void DisableAllOptionalFields()
        {
            // Starts from every RegisterFieldNames member and removes the four base fields, so
            // only members beyond those four are disabled and made optional; with the enum's
            // current four members the list ends empty.
            List<RegisterFieldNames> fieldsToDisable = new List<RegisterFieldNames>(((RegisterFieldNames[]) Enum.GetValues(typeof(RegisterFieldNames))).Cast<RegisterFieldNames>());
            fieldsToDisable.Remove(RegisterFieldNames.Name);
            fieldsToDisable.Remove(RegisterFieldNames.Email);
            fieldsToDisable.Remove(RegisterFieldNames.Username);
            fieldsToDisable.Remove(RegisterFieldNames.Password);

            foreach(var field in fieldsToDisable)
            {
                UpdateFieldState(field, false, false);
            }
        }

        private void SetStatusText(string text, bool isError = false)
        {
            _view.Status.Text = text;
            // Errors use the view's error color; any other text uses the default color.
            _view.Status.Color = isError ? _view.StatusErrorColor : _view.StatusDefaultColor;
        }

        private void RegisterAccount()
        {
            // The model is built before interaction is disabled, from the values present when the
            // register button fired.
            PortalHelper.ApiRegisterModel registerModel = PopulateUserRegisterModelFromFields(_registryFields.Values);

            _view.SetInteractableState(false);

            // Interaction stays off while the request runs and is turned back on by the completed
            // callback.
            _asyncProcessor.Process(RegisterUser(registerModel), completed: _ => _view.SetInteractableState(true));
        }

        private async Task RegisterUser(PortalHelper.ApiRegisterModel registerModel)
        {
            // Errors from a previous attempt are cleared before the new request, so only this
            // attempt's failures are shown.
            foreach (var field in _registryFields.Values)
            {
                field.ErrorMessage = "";
                field.IsInvalid = false;
            }
            SetStatusText("");

            var result = await _portalHelper.Register(registerModel);
            if (result.Succeeded)
            {
                SetStatusText("Registered account");
                // Subscribers get the email before the validation prompt is started.
                _successfulRegisterSubject.OnNext(registerModel.Email);

                PromptToValidateEmail(registerModel.Email);
            }
            else
            {
                // The password is cleared on every failure, while the other fields keep their text
                // for another try.
                _view.PasswordField.Text = "";

                // Per-field messages are used when the error body was parsed; otherwise only the
                // general error message is shown.
                if (result.ParsedErrorResponse != null)
                {
                    UpdateUiFromFailedRegister(result.ParsedErrorResponse);
                }
                else
                {
                    SetStatusText(result.ErrorMessage, true);
                }
            }

        }

        private void UpdateUiFromFailedRegister(PortalHelper.ApiRegisterErrorResponse errorData)
        {
            // When Errors is null, every field is skipped and only the status line reports the
            // failure.
            UpdateUiFromFailedRegister(errorData.Errors?.Name, RegisterFieldNames.Name);
            UpdateUiFromFailedRegister(errorData.Errors?.Email, RegisterFieldNames.Email);
            UpdateUiFromFailedRegister(errorData.Errors?.Username, RegisterFieldNames.Username);
            UpdateUiFromFailedRegister(errorData.Errors?.Password, RegisterFieldNames.Password);

            SetStatusText("Failed to register a new account", true);
        }

        private void UpdateUiFromFailedRegister(string[] errors, RegisterFieldNames fieldId)
        {
            // Only the first message is shown, so a non-null array must hold at least one entry; a
            // field without errors keeps the cleared state set in RegisterUser.
            if (errors != null && _registryFields.ContainsKey(fieldId))
            {
                var field = _registryFields[fieldId];
                field.IsInvalid = true;
                field.ErrorMessage = errors[0];
            }
        }

        private void PromptToValidateEmail(string email)
        {
            _asyncProcessor.Process(_accountValidationHelper.PromptForAccountValidation(email));
        }

        private void Return()
        {
            // Requests the login screen through the base class's ChangeScreen subject.
            ChangeScreen.OnNext(FrontendScreen.Login);
        }

        private void ShowPolicy()
        {
            // Loads the policy text from a Resources asset named PrivacyPolicy and hands the
            // display task to AsyncProcessor.
            _asyncProcessor.Process(_privacyPolicyHelper.ShowPrivacyPolicy(Resources.Load<TextAsset>("PrivacyPolicy")));
        }

        private void ShowPassword(bool show = true)
        {
            _showPassword = show;

            // Exactly one icon is active: the show icon while the password is masked, the hide
            // icon while it is visible.
            _view.PasswordField.OverridePasswordTextAsVisible = _showPassword;
            _view.PasswordShowIcon.gameObject.SetActive(!_showPassword);
            _view.PasswordHideIcon.gameObject.SetActive(_showPassword);
        }

        private PortalHelper.ApiRegisterModel PopulateUserRegisterModelFromFields(IEnumerable<RegisterField> fields)
        {
            PortalHelper.ApiRegisterModel registerModel = new PortalHelper.ApiRegisterModel();

            foreach(var field in fields)
            {
                // Disabled fields are skipped, leaving their model property at its default.
                if(!field.IsEnabled)
                {
                    continue;
                }

                switch (field.Field)
                {
                    case RegisterFieldNames.Name:
                        registerModel.Name = field.Value;
                        break;
                    case RegisterFieldNames.Email:
                        registerModel.Email = field.Value;
                        break;
                    case RegisterFieldNames.Username:
                        registerModel.Username = field.Value;
                        break;
                    case RegisterFieldNames.Password:
                        registerModel.Password = field.Value;
                        break;
                }
            }

            // The form has a single password entry, so its value is copied into ConfirmPassword.
            registerModel.ConfirmPassword = registerModel.Password;

            return registerModel;
        }

        private void OnFocusGainedStream(RegisterFieldNames inputField)
        {
            Assert.That(_registryFields.ContainsKey(inputField), $"Registry field '{inputField}' is not mapped to its UI");

            var registryField = _registryFields[inputField];
            // The focus colors overwrite the border even on a field marked invalid.
            registryField.FieldBorder.Color = _view.FocusedBorderColor;
            registryField.FieldBackground.Color = _view.FocusedBgColor;
            // Only text inputs are activated for typing.
            if (registryField is TextInputField)
            {
                var textInputField = (registryField as TextInputField).InputField;
                textInputField.ActivateInputField();
                textInputField.SelectionFocusPosition = textInputField.Text.Length; // Place the cursor at the end of the text
            }
        }

        private void OnFocusLostStream(RegisterFieldNames inputField)
        {
            Assert.That(_registryFields.ContainsKey(inputField), $"Registry field '{inputField}' is not mapped to its UI");

            var registryField = _registryFields[inputField];
            // Restores the default border and background without checking IsInvalid, so an invalid
            // field shows the default border after a focus cycle while IsInvalid stays true.
            registryField.FieldBorder.Color = _view.DefaultBorderColor;
            registryField.FieldBackground.Color = _view.DefaultBgColor;
        }
    }
}
