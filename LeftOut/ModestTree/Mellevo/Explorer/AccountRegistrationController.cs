/*
 * Drives one or more account registration views that mirror each other. Each edit to a field is
 * stored in the controller's strings and copied into the same field of every other registered
 * view, a change of focus recolors that field in all views, and the buttons toggle a shared
 * password visibility or open the privacy policy popup. StartAccountRegistration waits for the
 * first value on a close stream. The return button sends null on it, and a successful registration
 * sends the email after the validation popup has been awaited. Pressing register locks input in
 * all views, sends the four stored strings to the portal, and writes any field errors back onto
 * every view.
 */
using UniRx;
using ModestTree.Common;
using ModestTree.Dalrelor;
using ModestTree.Util;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;

using Assert = ModestTree.Assert;

namespace ModestTree.Mellevo.Explorer
{
    /// <summary>
    /// Button subscriptions are added to this controller through AddTo(this), so they last as long
    /// as the controller does and not as long as a view.
    /// </summary>
    public class AccountRegistrationController : DisposableCollectorBase
    {
        /// <summary>
        /// Every handler loops over this list, so a change reaches all views registered at that
        /// moment. RegisterView adds without checking, so registering the same view twice adds it
        /// twice and subscribes its events twice.
        /// </summary>
        private readonly List<AccountRegistrationView> _activeViews = new List<AccountRegistrationView>();
        /// <summary>
        /// Feeds StartAccountRegistration. The return button sends null and a successful
        /// registration sends the registered email.
        /// </summary>
        private readonly Subject<string> _closeStream = new Subject<string>();

        private readonly PopupController _popupController;
        private readonly AsyncProcessor _asyncProcessor;
        private readonly PortalHelper _portalHelper;

        /// <summary>
        /// Each string stays null until its field in some view reports a user edit, and
        /// RegisterUser sends these values as they are.
        /// </summary>
        private string _fullName;
        private string _email;
        private string _username;
        private string _password;
        /// <summary>
        /// Checked first by every button handler, so presses during a register request are ignored
        /// even if a control still reacts.
        /// </summary>
        private bool _allowInput = true;
        /// <summary>
        /// Shared by all views, so one press flips password visibility everywhere.
        /// </summary>
        private bool _showPassword;

        /// <summary>
        /// Starts with _allowInput true; every button handler returns early while a register
        /// request runs, and only the register flow's completion callback calls SetInteractable(true).
        /// </summary>
        public AccountRegistrationController(
            PopupController popupController,
            AsyncProcessor asyncProcessor,
            PortalHelper portalHelper)
        {
            _popupController = popupController;
            _asyncProcessor = asyncProcessor;
            _portalHelper = portalHelper;
        }

        /// <summary>
        /// Button presses are bound to the controller's lifetime, while focus, key and value
        /// subscriptions are bound to the view through AddTo(view). UnregisterView only removes the
        /// view from the list and does not end any of these subscriptions.
        /// </summary>
        public void RegisterView(AccountRegistrationView view)
        {
            _activeViews.Add(view);

            view.Panel.RegisterButton.Events.ControlPress.Subscribe(_ => OnRegisterButtonPressed()).AddTo(this);
            view.Panel.ReturnButton.Events.ControlPress.Subscribe(_ => OnReturnButtonPressed()).AddTo(this);
            view.Panel.ShowPasswordButton.Events.ControlPress.Subscribe(_ => OnShowPasswordPressed()).AddTo(this);
            view.Panel.PrivacyPolicyButton.Events.ControlPress.Subscribe(_ => OnPrivacyPolicyPressed()).AddTo(this);

            view.FullNameField.InputField.Events.FocusGained.Subscribe(_ => OnFullNameFocusGained()).AddTo(view);
            view.EmailField.InputField.Events.FocusGained.Subscribe(_ => OnEmailFocusGained()).AddTo(view);
            view.UsernameField.InputField.Events.FocusGained.Subscribe(_ => OnUsernameFocusGained()).AddTo(view);
            view.PasswordField.InputField.Events.FocusGained.Subscribe(_ => OnPasswordFocusGained()).AddTo(view);

            view.FullNameField.InputField.Events.FocusLost.Subscribe(_ => OnFullNameFocusLost()).AddTo(view);
            view.EmailField.InputField.Events.FocusLost.Subscribe(_ => OnEmailFocusLost()).AddTo(view);
            view.UsernameField.InputField.Events.FocusLost.Subscribe(_ => OnUsernameFocusLost()).AddTo(view);
            view.PasswordField.InputField.Events.FocusLost.Subscribe(_ => OnPasswordFocusLost()).AddTo(view);

            // The last argument is the field Tab moves to, not the field the key came from. The
            // order is name, email, username, password, and then back to name.
            view.FullNameField.InputField.Events.KeyDown.Subscribe(args => OnKeyDown(args, view, Fields.Email)).AddTo(view);
            view.EmailField.InputField.Events.KeyDown.Subscribe(args => OnKeyDown(args, view, Fields.Username)).AddTo(view);
            view.UsernameField.InputField.Events.KeyDown.Subscribe(args => OnKeyDown(args, view, Fields.Password)).AddTo(view);
            view.PasswordField.InputField.Events.KeyDown.Subscribe(args => OnKeyDown(args, view, Fields.Name)).AddTo(view);

            // The handler receives the view that raised the change so it can skip that view when
            // copying the new text to the others.
            view.FullNameField.InputField.ValueChangeStream.Subscribe(_ => OnFullNameValueChanged(view)).AddTo(view);
            view.EmailField.InputField.ValueChangeStream.Subscribe(_ => OnEmailValueChanged(view)).AddTo(view);
            view.UsernameField.InputField.ValueChangeStream.Subscribe(_ => OnUsernameValueChanged(view)).AddTo(view);
            view.PasswordField.InputField.ValueChangeStream.Subscribe(_ => OnPasswordValueChanged(view)).AddTo(view);
        }

        public void UnregisterView(AccountRegistrationView view)
        {
            _activeViews.Remove(view);
        }

        /// <summary>
        /// FirstOrDefault takes only the first value sent after this call, so each call waits for
        /// one return or one successful registration. The result is null after the return button
        /// and the email after success.
        /// </summary>
        public async Task<string> StartAccountRegistration(CancellationToken token)
        {
            return await _closeStream.FirstOrDefault().ToTask(token);
        }

        /// <summary>
        /// Input is locked before anything else so that repeated presses return early. Field errors
        /// and the status line from the previous attempt are cleared before the request starts.
        /// </summary>
        private void OnRegisterButtonPressed()
        {
            if (!_allowInput)
                return;

            SetInteractable(false);
            _activeViews.ForEach(x => x.ClearErrors());
            // With its default arguments this sets an empty message in the default color, which
            // clears any earlier error.
            SetStatusText();

            // The final callback is what sets _allowInput and all controls back to true. It is the
            // only place where SetInteractable(true) is called.
            _asyncProcessor
                .Process(RegisterUser(), default(AsyncBlockModes), null, null, _ => SetInteractable(true));
        }

        private void OnReturnButtonPressed()
        {
            if (!_allowInput)
                return;

            // Completes a pending StartAccountRegistration with null. If no call is waiting, the
            // value is lost because the subject does not replay.
            _closeStream.OnNext(null);
        }

        /// <summary>
        /// Starting from false, the first press sets _showPassword to true. The password text then
        /// shows as plain text, the show icon is hidden and the hide icon is shown in every view. A
        /// second press reverses all three.
        /// </summary>
        private void OnShowPasswordPressed()
        {
            if (!_allowInput)
                return;

            _showPassword = !_showPassword;
            foreach (var view in _activeViews)
            {
                view.PasswordField.InputField.OverridePasswordTextAsVisible = _showPassword;
                view.Panel.PasswordShowIcon.gameObject.SetActive(!_showPassword);
                view.Panel.PasswordHideIcon.gameObject.SetActive(_showPassword);
            }
        }

        private void OnPrivacyPolicyPressed()
        {
            if (!_allowInput)
                return;

            // The popup task is given to the async processor and not awaited, so this handler
            // returns at once.
            _asyncProcessor.Process(
                _popupController.ShowPrivacyPolicyPopup());
        }

        #region Register field events

        /// <summary>
        /// Focus in one view colors the same field in every registered view. The focus-lost handler
        /// below restores the default colors the same way.
        /// </summary>
        private void OnFullNameFocusGained()
        {
            foreach (var view in _activeViews)
            {
                view.FullNameField.FieldBorder.Color = AccountRegistrationView.RegisterField.FocusBorderColor;
                view.FullNameField.FieldBackground.Color = AccountRegistrationView.RegisterField.FocusBackgroundColor;
            }
        }

        private void OnFullNameFocusLost()
        {
            foreach (var view in _activeViews)
            {
                view.FullNameField.FieldBorder.Color = AccountRegistrationView.RegisterField.DefaultBorderColor;
                view.FullNameField.FieldBackground.Color = AccountRegistrationView.RegisterField.DefaultBackgroundColor;
            }
        }

        private void OnEmailFocusGained()
        {
            foreach (var view in _activeViews)
            {
                view.EmailField.FieldBorder.Color = AccountRegistrationView.RegisterField.FocusBorderColor;
                view.EmailField.FieldBackground.Color = AccountRegistrationView.RegisterField.FocusBackgroundColor;
            }
        }

        private void OnEmailFocusLost()
        {
            foreach (var view in _activeViews)
            {
                view.EmailField.FieldBorder.Color = AccountRegistrationView.RegisterField.DefaultBorderColor;
                view.EmailField.FieldBackground.Color = AccountRegistrationView.RegisterField.DefaultBackgroundColor;
            }
        }

        private void OnUsernameFocusGained()
        {
            foreach (var view in _activeViews)
            {
                view.UsernameField.FieldBorder.Color = AccountRegistrationView.RegisterField.FocusBorderColor;
                view.UsernameField.FieldBackground.Color = AccountRegistrationView.RegisterField.FocusBackgroundColor;
            }
        }

        private void OnUsernameFocusLost()
        {
            foreach (var view in _activeViews)
            {
                view.UsernameField.FieldBorder.Color = AccountRegistrationView.RegisterField.DefaultBorderColor;
                view.UsernameField.FieldBackground.Color = AccountRegistrationView.RegisterField.DefaultBackgroundColor;
            }
        }

        private void OnPasswordFocusGained()
        {
            foreach (var view in _activeViews)
            {
                view.PasswordField.FieldBorder.Color = AccountRegistrationView.RegisterField.FocusBorderColor;
                view.PasswordField.FieldBackground.Color = AccountRegistrationView.RegisterField.FocusBackgroundColor;
            }
        }

        private void OnPasswordFocusLost()
        {
            foreach (var view in _activeViews)
            {
                view.PasswordField.FieldBorder.Color = AccountRegistrationView.RegisterField.DefaultBorderColor;
                view.PasswordField.FieldBackground.Color = AccountRegistrationView.RegisterField.DefaultBackgroundColor;
            }
        }

        /// <summary>
        /// An event that another handler has already marked as used is ignored. Tab is marked used
        /// before the focus moves so that later handlers skip it. Any other key passes through
        /// untouched.
        /// </summary>
        private void OnKeyDown(IMgKeyDownArgs args, AccountRegistrationView view, Fields fieldName)
        {
            if (args.IsUsed)
                return;

            if (args.KeyCode == MgKeys.Tab)
            {
                args.Use();
                switch (fieldName)
                {
                    case Fields.Name:
                        view.FullNameField.InputField.ActivateInputField();
                        // Puts the cursor at the end of the text. For "abc" the position becomes
                        // 3.
                        view.FullNameField.InputField.SelectionFocusPosition = view.FullNameField.InputField.Text.Length;
                        break;
                    case Fields.Email:
                        view.EmailField.InputField.ActivateInputField();
                        view.EmailField.InputField.SelectionFocusPosition = view.EmailField.InputField.Text.Length;
                        break;
                    case Fields.Username:
                        view.UsernameField.InputField.ActivateInputField();
                        view.UsernameField.InputField.SelectionFocusPosition = view.UsernameField.InputField.Text.Length;
                        break;
                    case Fields.Password:
                        view.PasswordField.InputField.ActivateInputField();
                        view.PasswordField.InputField.SelectionFocusPosition = view.PasswordField.InputField.Text.Length;
                        break;
                    default:
                        break;
                }
            }
        }

        /// <summary>
        /// The guard returns unless the source field reports IsModified. The copy loop below writes
        /// Text into the other views, which raises their own ValueChangeStream, and those handlers
        /// pass the same guard for their own field.
        /// </summary>
        private void OnFullNameValueChanged(AccountRegistrationView sourceView)
        {
            if (!sourceView.FullNameField.InputField.IsModified)
                return;

            _fullName = sourceView.FullNameField.InputField.Text;
            _activeViews.ForEach(x =>
            {
                if (x != sourceView)
                    x.FullNameField.InputField.Text = _fullName;
            });
        }

        private void OnEmailValueChanged(AccountRegistrationView sourceView)
        {
            if (!sourceView.EmailField.InputField.IsModified)
                return;

            _email = sourceView.EmailField.InputField.Text;
            _activeViews.ForEach(x =>
            {
                if (x != sourceView)
                    x.EmailField.InputField.Text = _email;
            });
        }

        private void OnUsernameValueChanged(AccountRegistrationView sourceView)
        {
            if (!sourceView.UsernameField.InputField.IsModified)
                return;

            _username = sourceView.UsernameField.InputField.Text;
            _activeViews.ForEach(x =>
            {
                if (x != sourceView)
                    x.UsernameField.InputField.Text = _username;
            });
        }

        private void OnPasswordValueChanged(AccountRegistrationView sourceView)
        {
            if (!sourceView.PasswordField.InputField.IsModified)
                return;

            _password = sourceView.PasswordField.InputField.Text;
            _activeViews.ForEach(x =>
            {
                if (x != sourceView)
                    x.PasswordField.InputField.Text = _password;
            });
        }
        #endregion

        /// <summary>
        /// Updates the flag and eight controls in each view: four buttons and four input fields. A
        /// view registered later keeps its own state until the next call.
        /// </summary>
        private void SetInteractable(bool value)
        {
            _allowInput = value;
            foreach (var view in _activeViews)
            {
                view.Panel.PrivacyPolicyButton.interactable = value;
                view.Panel.RegisterButton.interactable = value;
                view.Panel.ShowPasswordButton.interactable = value;
                view.Panel.ReturnButton.interactable = value;

                view.FullNameField.InputField.interactable = value;
                view.EmailField.InputField.interactable = value;
                view.UsernameField.InputField.interactable = value;
                view.PasswordField.InputField.interactable = value;
            }
        }

        /// <summary>
        /// Both parameters are optional. A call with no arguments sets empty text in the default
        /// color.
        /// </summary>
        private void SetStatusText(string message = "", bool isError = false)
        {
            foreach (var view in _activeViews)
            {
                view.Panel.Status.Text = message;
                view.Panel.Status.Color = isError
                    ? AccountRegistrationView.StatusErrorColor
                    : AccountRegistrationView.StatusDefaultColor;
            }
        }

        /// <summary>
        /// The form has a single password field, so the same value is sent as ConfirmPassword.
        /// There are three outcomes. On success the status is set, the validation popup is awaited
        /// and only then is the email sent on the close stream. A parsed error response goes to
        /// OnRegisterFailed. Otherwise the raw error message is shown in the error color.
        /// </summary>
        private async Task RegisterUser()
        {
            var model = new PortalHelper.ApiRegisterModel
            {
                Name = _fullName,
                Email = _email,
                Username = _username,
                Password = _password,
                ConfirmPassword = _password
            };

            var result = await _portalHelper.Register(model);
            if (result.Succeeded)
            {
                SetStatusText("Registered account");
                await _popupController.ShowAccountValidationPopup(model.Email);
                // Because this comes after the awaited popup, StartAccountRegistration returns
                // only once the validation popup has finished.
                _closeStream.OnNext(model.Email);
            }
            else if (result.ParsedErrorResponse != null)
                OnRegisterFailed(result.ParsedErrorResponse);
            else
                SetStatusText(result.ErrorMessage, true);
        }

        /// <summary>
        /// For each field whose error list is not null, every view marks that field invalid and
        /// shows the first message in the list. If Errors itself is null, the ?. checks skip all
        /// four fields and only the status line changes.
        /// </summary>
        private void OnRegisterFailed(PortalHelper.ApiRegisterErrorResponse errorData)
        {
            if (errorData.Errors?.Name != null)
            {
                _activeViews.ForEach(x => { x.FullNameField.IsInvalid = true;
                    x.FullNameField.ErrorText.Text = errorData.Errors.Name[0];});
            }
            if (errorData.Errors?.Email != null)
            {
                _activeViews.ForEach(x => { x.EmailField.IsInvalid = true;
                    x.EmailField.ErrorText.Text = errorData.Errors.Email[0];});
            }
            if (errorData.Errors?.Username != null)
            {
                _activeViews.ForEach(x => { x.UsernameField.IsInvalid = true;
                    x.UsernameField.ErrorText.Text = errorData.Errors.Username[0];});
            }
            if (errorData.Errors?.Password != null)
            {
                _activeViews.ForEach(x => { x.PasswordField.IsInvalid = true;
                    x.PasswordField.ErrorText.Text = errorData.Errors.Password[0];});
            }

            // The response title is preferred for the status line. If there is none, a fixed
            // failure message is shown.
            if(errorData.Title != null)
                SetStatusText(errorData.Title, true);
            else
                SetStatusText("Failed to register a new account", true);
        }

        /// <summary>
        /// Used only as the target of Tab navigation in OnKeyDown.
        /// </summary>
        private enum Fields
        {
            Name,
            Email,
            Username,
            Password
        }
    }
}
