/*
 * Drives a registration form that can appear in several views at once, keeping their field text,
 * focus colours, password visibility and enabled state the same across all of them. Views are
 * registered first. Start shows them, enables input and waits for the first value on a close
 * stream, then disables and hides them again. Register sends the field values held in the
 * controller to the portal helper through the async processor. On success the e-mail is pushed to
 * the close stream; on failure per-field errors or a status message are shown. Return pushes null,
 * and the _allowInput flag, changed only by SetInteractable, gates every button handler.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using ModestTree.Common;
using ModestTree.Dalrelor;
using ModestTree.Util;
using UniRx;
using UnityEngine;
using Zenject;

namespace ModestTree.Mellevo.Explorer
{
    public class AccountRegistrationController : DisposableCollectorBase
    {
        private readonly PopupController _popupController;
        private readonly AsyncProcessor _asyncProcessor;
        private readonly PortalHelper _portalHelper;

        /// <summary>
        /// Every handler broadcasts to all views in this list. A view registered while the form is
        /// already open is not shown, and is not given the current interactable state, until the
        /// next Start or SetInteractable call.
        /// </summary>
        private readonly List<AccountRegistrationView> _activeViews = new List<AccountRegistrationView>();
        /// <summary>
        /// Start takes the first value pushed after it subscribes: null means Return, anything else
        /// is the registered e-mail. A Subject does not replay, so a value pushed while no Start is
        /// waiting is lost.
        /// </summary>
        private readonly Subject<string> _closeStream = new Subject<string>();

        /// <summary>
        /// Shared copies of the field text, written only from a view whose field reports IsModified
        /// and read by RegisterUser. A field the user never edited leaves its value null.
        /// </summary>
        private string _fullName;
        private string _email;
        private string _username;
        private string _password;
        /// <summary>
        /// Button handlers return early while this is false, so presses made during a request or
        /// while the form is closed do nothing.
        /// </summary>
        private bool _allowInput;
        /// <summary>
        /// One toggle shared by all views, so pressing the button in any view reveals or masks the
        /// password in every view.
        /// </summary>
        private bool _showPassword;

        public AccountRegistrationController(PopupController popupController, AsyncProcessor asyncProcessor,
            PortalHelper portalHelper)
        {
            _popupController = popupController;
            _asyncProcessor = asyncProcessor;
            _portalHelper = portalHelper;
        }

        public void RegisterView(AccountRegistrationView view)
        {
            _activeViews.Add(view);
            // Button subscriptions are tied to the view, as the field subscriptions below are, so
            // they end when the view is disposed.
            view.Panel.RegisterButton.Events.ControlPress.Subscribe(OnRegisterButtonPressed).AddTo(view);
            view.Panel.ReturnButton.Events.ControlPress.Subscribe(OnReturnButtonPressed).AddTo(view);
            view.Panel.ShowPasswordButton.Events.ControlPress.Subscribe(OnShowPasswordPressed).AddTo(view);
            view.Panel.PrivacyPolicyButton.Events.ControlPress.Subscribe(OnPrivacyPolicyPressed).AddTo(view);

            view.FullNameField.InputField.Events.FocusGained.Subscribe(OnFullNameFocusGained).AddTo(view);
            view.EmailField.InputField.Events.FocusGained.Subscribe(OnEmailFocusGained).AddTo(view);
            view.UsernameField.InputField.Events.FocusGained.Subscribe(OnUsernameFocusGained).AddTo(view);
            view.PasswordField.InputField.Events.FocusGained.Subscribe(OnPasswordFocusGained).AddTo(view);

            view.FullNameField.InputField.Events.FocusLost.Subscribe(OnFullNameFocusLost).AddTo(view);
            view.EmailField.InputField.Events.FocusLost.Subscribe(OnEmailFocusLost).AddTo(view);
            view.UsernameField.InputField.Events.FocusLost.Subscribe(OnUsernameFocusLost).AddTo(view);
            view.PasswordField.InputField.Events.FocusLost.Subscribe(OnPasswordFocusLost).AddTo(view);

            // Tab moves focus forward through the fields: name to e-mail, e-mail to username,
            // username to password, and password back to name. The enum passed here is the field
            // to activate, not the field the key was pressed in.
            view.FullNameField.InputField.Events.KeyDown.Subscribe(args =>
                OnKeyDown(args, view, Fields.Email)).AddTo(view);
            view.EmailField.InputField.Events.KeyDown.Subscribe(args => OnKeyDown(args, view, Fields.Username))
                .AddTo(view);
            view.UsernameField.InputField.Events.KeyDown.Subscribe(args =>
                OnKeyDown(args, view, Fields.Password)).AddTo(view);
            view.PasswordField.InputField.Events.KeyDown.Subscribe(args => OnKeyDown(args, view, Fields.Name))
                .AddTo(view);

            // Each lambda captures its own view, so the handler knows which view the edit came
            // from and copies the text only to the others.
            view.FullNameField.InputField.ValueChangeStream.Subscribe(_ => OnFullNameValueChanged(view)).AddTo(view);
            view.EmailField.InputField.ValueChangeStream.Subscribe(_ => OnEmailValueChanged(view)).AddTo(view);
            view.UsernameField.InputField.ValueChangeStream.Subscribe(_ => OnUsernameValueChanged(view)).AddTo(view);
            view.PasswordField.InputField.ValueChangeStream.Subscribe(_ => OnPasswordValueChanged(view)).AddTo(view);
        }

        public void UnregisterView(AccountRegistrationView view)
        {
            // Only removes the view from broadcasts; its subscriptions end when the view itself is
            // disposed, through AddTo.
            _activeViews.Remove(view);
        }

        /// <summary>
        /// Shows the form until the user registers or returns; completes with the registered
        /// e-mail, or null on Return.
        /// </summary>
        public async Task<string> Start(CancellationToken token)
        {
            foreach (var view in _activeViews)
            {
                view.Show();
            }

            // With no arguments this clears the status to an empty string in the default colour.
            SetStatusText();
            SetInteractable(true);

            try
            {
                // Take(1) ends the subscription after the first close value. The finally block
                // disables input and hides the views whether the await returns or throws because
                // the token was cancelled.
                return await _closeStream.Take(1).ToTask(token);
            }
            finally
            {
                SetInteractable(false);
                foreach (var view in _activeViews)
                {
                    view.Hide();
                }
            }
        }

        private void OnRegisterButtonPressed()
        {
            if (!_allowInput)
            {
                return;
            }

            // Input is disabled before the request starts so a second press cannot send a second
            // registration while the first is in flight.
            SetInteractable(false);

            foreach (var view in _activeViews)
            {
                // Errors from an earlier attempt are cleared first, so only the errors from this
                // attempt are left showing.
                view.ClearErrors();
            }

            SetStatusText();
            // The completion handler enables the form again for another attempt once the processor
            // reports that RegisterUser has finished.
            _asyncProcessor.Process(RegisterUser(), completedHandler: _ =>
            {
                SetInteractable(true);
            });
        }

        private void OnReturnButtonPressed()
        {
            if (!_allowInput)
            {
                return;
            }
            // Null tells the awaiting Start that the user left without registering.
            _closeStream.OnNext(null);
        }

        private void OnShowPasswordPressed()
        {
            if (!_allowInput)
            {
                return;
            }

            _showPassword = !_showPassword;
            foreach (var view in _activeViews)
            {
                view.PasswordField.InputField.OverridePasswordTextAsVisible = _showPassword;
                // The show icon and the hide icon are always set to opposite states: while the
                // password is visible only the hide icon is active.
                view.Panel.PasswordShowIcon.gameObject.SetActive(!_showPassword);
                view.Panel.PasswordHideIcon.gameObject.SetActive(_showPassword);
            }
        }

        private void OnPrivacyPolicyPressed()
        {
            if (!_allowInput)
            {
                return;
            }
            // The popup runs through the processor, and this handler does not wait for it to
            // close.
            _asyncProcessor.Process(_popupController.ShowPrivacyPolicyPopup());
        }

        private void OnFullNameFocusGained()
        {
            foreach (var view in _activeViews)
            {
                // Focus handlers recolour the field in every view, not only in the view that
                // gained focus, so all copies of the form look alike.
                view.FullNameField.FieldBorder.Color = AccountRegistrationView.RegisterField.FocusBorderColor;
                view.FullNameField.FieldBackground.Color = AccountRegistrationView.RegisterField.FocusBackgroundColor;
            }
        }

        private void OnFullNameFocusLost()
        {
            foreach (var view in _activeViews)
            {
                view.FullNameField.FieldBorder.Color = AccountRegistrationView.RegisterField.DefaultBorderColor;
                view.FullNameField.FieldBackground.Color =
                    AccountRegistrationView.RegisterField.DefaultBackgroundColor;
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
                view.UsernameField.FieldBackground.Color =
                    AccountRegistrationView.RegisterField.DefaultBackgroundColor;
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

        // Handle keys that Unity does not handle by default
        private void OnKeyDown(IMgKeyDownArgs args, AccountRegistrationView view, Fields fieldName)
        {
            // A key event already marked used by another handler is ignored.
            if (args.IsUsed)
            {
                return;
            }
            if (args.KeyCode == MgKeys.Tab)
            {
                // The Tab event is marked used before focus moves to the target field.
                args.Use();
                switch (fieldName)
                {
                    case Fields.Name:
                        view.FullNameField.InputField.ActivateInputField();
                        // The caret is placed at the end of the existing text. For a field holding
                        // "abc" the position is 3, just after the c.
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
                }
            }
        }

        private void OnFullNameValueChanged(AccountRegistrationView sourceView)
        {
            // Only an edit that the source field marks as modified is stored and broadcast.
            if (!sourceView.FullNameField.InputField.IsModified)
            {
                return;
            }

            _fullName = sourceView.FullNameField.InputField.Text;
            foreach (var view in _activeViews)
            {
                // The source view is skipped because it already holds the new text.
                if (view != sourceView)
                {
                    view.FullNameField.InputField.Text = _fullName;
                }
            }
        }

        private void OnEmailValueChanged(AccountRegistrationView sourceView)
        {
            if (!sourceView.EmailField.InputField.IsModified)
            {
                return;
            }

            _email = sourceView.EmailField.InputField.Text;
            foreach (var view in _activeViews)
            {
                if (view != sourceView)
                {
                    view.EmailField.InputField.Text = _email;
                }
            }
        }

        private void OnUsernameValueChanged(AccountRegistrationView sourceView)
        {
            if (!sourceView.UsernameField.InputField.IsModified)
            {
                return;
            }

            _username = sourceView.UsernameField.InputField.Text;
            foreach (var view in _activeViews)
            {
                if (view != sourceView)
                {
                    view.UsernameField.InputField.Text = _username;
                }
            }
        }

        private void OnPasswordValueChanged(AccountRegistrationView sourceView)
        {
            if (!sourceView.PasswordField.InputField.IsModified)
            {
                return;
            }

            _password = sourceView.PasswordField.InputField.Text;
            foreach (var view in _activeViews)
            {
                if (view != sourceView)
                {
                    view.PasswordField.InputField.Text = _password;
                }
            }
        }

        /// <summary>
        /// Sets the gating flag and turns the four buttons and four input fields on or off together
        /// in every view.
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
        /// The defaults give an empty message in the normal colour, which is how callers clear the
        /// status.
        /// </summary>
        private void SetStatusText(string message = "", bool isError = false)
        {
            foreach (var view in _activeViews)
            {
                view.Panel.Status.Text = message;
                view.Panel.Status.Color = isError ? AccountRegistrationView.StatusErrorColor : AccountRegistrationView.StatusDefaultColor;
            }
        }

        private async Task RegisterUser()
        {
            // ConfirmPassword is filled from the same password, because the form has only one
            // password field.
            var model = new PortalHelper.ApiRegisterModel()
            {
                Name = _fullName,
                Email = _email,
                Username = _username,
                Password = _password,
                ConfirmPassword = _password,
            };
            var result = await _portalHelper.Register(model);

            // There are three outcomes: success, a parsed error response that is shown per field,
            // and any other failure, whose plain error message goes to the status line.
            if (result.Succeeded)
            {
                SetStatusText("Registered account");
                // The e-mail is pushed only after the validation popup has been awaited, so Start
                // does not complete until that popup is done.
                await _popupController.ShowAccountValidationPopup(model.Email);
                _closeStream.OnNext(model.Email);
            }
            else if (result.ParsedErrorResponse != null)
            {
                OnRegisterFailed(result.ParsedErrorResponse);
            }
            else
            {
                SetStatusText(result.ErrorMessage, true);
            }
        }

        private void OnRegisterFailed(PortalHelper.ApiRegisterErrorResponse errorData)
        {
            // Each field that has errors shows only the first message (index 0) in every view. A
            // field whose list is null keeps the cleared state set before the request.
            if (errorData.Errors?.Name != null)
            {
                foreach (var view in _activeViews)
                {
                    view.FullNameField.IsInvalid = true;
                    view.FullNameField.ErrorText.Text = errorData.Errors.Name[0];
                }
            }

            if (errorData.Errors?.Email != null)
            {
                foreach (var view in _activeViews)
                {
                    view.EmailField.IsInvalid = true;
                    view.EmailField.ErrorText.Text = errorData.Errors.Email[0];
                }
            }

            if (errorData.Errors?.Username != null)
            {
                foreach (var view in _activeViews)
                {
                    view.UsernameField.IsInvalid = true;
                    view.UsernameField.ErrorText.Text = errorData.Errors.Username[0];
                }
            }

            if (errorData.Errors?.Password != null)
            {
                foreach (var view in _activeViews)
                {
                    view.PasswordField.IsInvalid = true;
                    view.PasswordField.ErrorText.Text = errorData.Errors.Password[0];
                }
            }

            // The response title is preferred for the status line, and a fixed message is used
            // when the title is absent.
            if (errorData.Title != null)
            {
                SetStatusText(errorData.Title, true);
            }
            else
            {
                SetStatusText("Failed to register a new account", true);
            }
        }

        /// <summary>
        /// Tab targets used by OnKeyDown, in the order the fields are visited.
        /// </summary>
        private enum Fields
        {
            Name,
            Email,
            Username,
            Password,
        }
    }
}
