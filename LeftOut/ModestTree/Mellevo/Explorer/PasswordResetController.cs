/*
 * Drives one password-reset screen shown at once in any number of registered views, keeping them
 * all in step. Each view's button, focus and text events feed handlers that update every view, and
 * text typed in one view is copied to the others and kept in _email. StartPasswordReset shows the
 * views, turns input on, then waits for the first Return or Reset press, each passed through its
 * own subject and dropped while _allowInput is false. On Reset it hides the views, turns input off
 * and sends the request through PortalHelper, writing the success or error text into every view.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using ModestTree.Common;
using ModestTree.UiImporter.Core;
using ModestTree.Util;
using ModestTree.Dalrelor;
using UniRx;

namespace ModestTree.Mellevo.Explorer
{
    public class PasswordResetController : DisposableCollectorBase
    {
        /// <summary>
        /// Shape of a BadRequest response body; only the first entry of Email is ever shown as the
        /// status.
        /// </summary>
        public class ForgotPasswordModelErrorResponse
        {
            public string[] Email;
        }

        readonly PortalHelper _portalHelper;
        readonly List<PasswordResetView> _activeViews = new List<PasswordResetView>();

        /// <summary>
        /// Each subject carries a button press to StartPasswordReset, which takes only the first
        /// press per run.
        /// </summary>
        readonly Subject _resetPasswordStream = new Subject();
        readonly Subject _returnStream = new Subject();

        string _email;
        /// <summary>
        /// Changed only by SetInteractableState; while false, both press handlers return without
        /// pushing to their subject.
        /// </summary>
        bool _allowInput;

        public PasswordResetController(PortalHelper portalHelper)
        {
            _portalHelper = portalHelper;
        }

        public void RegisterView(PasswordResetView view)
        {
            _activeViews.Add(view);

            // Button and focus subscriptions are added to the controller's collection, so they
            // last as long as the controller, not the view.
            view.Panel.ResetPasswordButton.Events.ControlPress
                .Subscribe(OnResetPasswordButtonPressed)
                .AddTo(this);

            view.Panel.ReturnButton.Events.ControlPress
                .Subscribe(OnReturnButtonPressed)
                .AddTo(this);

            view.Panel.EmailField.Events.FocusGained
                .Subscribe(OnEmailFieldGainedFocus)
                .AddTo(this);

            view.Panel.EmailField.Events.FocusLost
                .Subscribe(OnEmailFieldLostFocus)
                .AddTo(this);

            // The lambda captures the view so the handler knows which view was edited; this
            // subscription is disposed together with the view.
            view.Panel.EmailField.ValueChangeStream
                .Subscribe(
                    _ => {
                        OnEmailFieldValueChanged(view);
                    })
                .AddTo(view);
        }

        public void UnregisterView(PasswordResetView view)
        {
            _activeViews.Remove(view);
        }

        public async Task StartPasswordReset(CancellationToken token)
        {
            Show();
            SetInteractableState(true);

            var returnToken = _returnStream.Take(1).ToTask(token);
            var resetPasswordToken = _resetPasswordStream.Take(1).RunAsync(token);

            // WhenAny yields whichever task finished first, and the second await rethrows its
            // fault or cancellation, so a cancelled token ends the method here and Hide is
            // skipped.
            await await Task.WhenAny(returnToken, resetPasswordToken);

            // When the screen is left by Return, runs after the reset task ends to re-enable input
            // and clear the status, so the screen is usable the next time it is shown.
            if (!resetPasswordToken.IsCompleted)
            {
                // The continuation runs on the synchronization context current when
                // StartPasswordReset was called, so the views are updated from that context.
                resetPasswordToken
                    .AsCancellableTask(new CancellationTokenSource())
                    .ContinueWith(
                        _ => {
                            SetInteractableState(true);
                            SetStatusText();
                        }, TaskScheduler.FromCurrentSynchronizationContext()).Ignore();
            }

            Hide();

            // True when Reset won the race; input stays off while sending and is only turned back
            // on by the next StartPasswordReset call.
            if (resetPasswordToken.IsCompleted)
            {
                SetInteractableState(false);
                // _email is the last modified text from any view, or null when nothing was edited
                // since Show cleared it.
                await SendPasswordReset(_email);
            }
        }

        void Show()
        {
            // Cleared so an address typed during an earlier run is not sent again.
            _email = null;
            SetStatusText();
            foreach (var view in _activeViews)
            {
                view.Panel.Root.gameObject.SetActive(true);
                view.Panel.EmailField.Text = string.Empty;
                view.Panel.EmailSentText.gameObject.SetActive(false);
                view.Panel.EmailFieldPanel.gameObject.SetActive(true);
                view.Panel.ResetPasswordButton.gameObject.SetActive(true);
            }
        }

        void Hide()
        {
            foreach (var view in _activeViews)
            {
                view.Panel.Root.gameObject.SetActive(false);
                view.Panel.EmailField.Text = string.Empty;
            }
        }

        async Task SendPasswordReset(string email)
        {
            try
            {
                await _portalHelper.SendForgotPasswordEmail(email);
                Log.Trace("ResetPassword Success");

                var message = $"Request sent to {email}.\nPlease check your email to set new password.";

                // On success the status is cleared, the email field and Reset button are hidden,
                // and only the sent message and Return stay visible.
                SetStatusText();
                foreach (var view in _activeViews)
                {
                    view.Panel.EmailSentText.Text = message;
                    view.Panel.EmailField.Text = string.Empty;
                    view.Panel.EmailSentText.gameObject.SetActive(true);
                    view.Panel.EmailFieldPanel.gameObject.SetActive(false);
                    view.Panel.ResetPasswordButton.gameObject.SetActive(false);
                }
            }
            catch (JsonWebServiceException exception)
            {
                // Each branch below sets exactly one message, which is shown in red style through
                // SetStatusText.
                var statusMessage = string.Empty;
                switch (exception.ErrorCode)
                {
                    // SeeOther and NotFound share the generic failure text.
                    case HttpStatusCode.SeeOther:
                    case HttpStatusCode.NotFound:
                        statusMessage = "Failed to send a forgot password request";
                        break;
                    // The body is read as ForgotPasswordModelErrorResponse; for example Email
                    // ["Invalid address"] shows "Invalid address", while a null or empty array
                    // shows the generic text.
                    case HttpStatusCode.BadRequest:
                        try
                        {
                            var errors = JsonSerializerHelper.Deserialize<ForgotPasswordModelErrorResponse>(exception.Response);
                            statusMessage = errors.Email?.Length > 0 ? errors.Email[0] : "Failed to send a forgot password request";
                        }
                        catch
                        {
                            Log.Error($"Cannot deserialize the response from a failed forgot password attempt. Response: '{exception.Response}'");
                            statusMessage = "Failed to send a forgot password request";
                        }

                        break;
                    // A code of 0 is treated as no response, per the message below.
                    case 0:
                        statusMessage = "Cannot reach the server";
                        break;
                    default:
                        Log.Error($"Unknown error code: {exception.ErrorCode}");
                        statusMessage = $"Unknown error code: {exception.ErrorCode}";
                        break;
                }

                SetStatusText(statusMessage, true);
            }
            catch (Exception e)
            {
                // Any other exception is logged with its details and reported to the user with the
                // generic text.
                Log.ErrorException("Failed while sending password reset with error.", e);
                SetStatusText("Failed to send a forgot password request", true);
            }
        }

        void OnEmailFieldGainedFocus()
        {
            foreach (var view in _activeViews)
            {
                view.Panel.EmailBorder.Color = view.Panel.FocusedBorderColor;
                view.Panel.EmailBg.Color = view.Panel.FocusedBgColor;
            }
        }

        void OnEmailFieldLostFocus()
        {
            foreach (var view in _activeViews)
            {
                view.Panel.EmailBorder.Color = view.Panel.DefaultBorderColor;
                view.Panel.EmailBg.Color = view.Panel.DefaultBgColor;
            }
        }

        void OnEmailFieldValueChanged(PasswordResetView sourceView)
        {
            // Returns early unless the field reports IsModified, so _email and the other views
            // follow only edits it marks as modified.
            if (!sourceView.Panel.EmailField.IsModified)
            {
                return;
            }

            _email = sourceView.Panel.EmailField.Text;

            foreach (var view in _activeViews)
            {
                // The source view is skipped so the field being typed in is not overwritten.
                if (view != sourceView)
                {
                    view.Panel.EmailField.Text = _email;
                }
            }
        }

        void OnReturnButtonPressed()
        {
            if (!_allowInput)
            {
                return;
            }

            _returnStream.OnNext();
        }

        void OnResetPasswordButtonPressed()
        {
            if (!_allowInput)
            {
                return;
            }

            _resetPasswordStream.OnNext();
        }

        void SetInteractableState(bool state)
        {
            // Stored so the press handlers ignore presses whenever state is false, on top of
            // disabling the components.
            _allowInput = state;

            foreach (var view in _activeViews)
            {
                view.Panel.EmailField.interactable = state;
                view.Panel.ResetPasswordButton.interactable = state;
                view.Panel.ReturnButton.interactable = state;
            }
        }

        /// <summary>
        /// Called with no arguments it clears the status and restores the default colour in every
        /// view.
        /// </summary>
        void SetStatusText(string message = "", bool isError = false)
        {
            foreach (var view in _activeViews)
            {
                view.Panel.Status.Text = message;
                view.Panel.Status.Color = isError ? view.Panel.StatusErrorColor : view.Panel.StatusDefaultColor;
            }
        }
    }
}
