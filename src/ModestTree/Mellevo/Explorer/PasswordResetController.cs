/*
 * Runs the password-reset screen for all registered views at once. An edit in any view's email
 * field is stored in _email and copied to the other views. Reset and Return presses go through two
 * subjects, and Start loops until Return, sending one reset e-mail per Reset press while input is
 * locked. Success and error messages appear in every view's status text.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using ModestTree.Common;
using ModestTree.Frontend;
using ModestTree.DorriZa;
using ModestTree.Util;
using UniRx;

namespace ModestTree.Mellevo.Explorer
{
    public class PasswordResetController : DisposableCollectorBase
    {
        readonly PortalHelper _portalHelper;

        readonly List<PasswordResetView> _activeViews = new List<PasswordResetView>();
        /// <summary>
        /// Presses reach these subjects only while _allowInput is true, so presses made during a
        /// send are dropped.
        /// </summary>
        readonly Subject _resetPasswordStream = new Subject();
        readonly Subject _returnStream = new Subject();

        /// <summary>
        /// Holds the last changed text from any view; this is what a Reset press sends.
        /// </summary>
        string _email;
        bool _allowInput;

        public PasswordResetController(PortalHelper portalHelper)
        {
            _portalHelper = portalHelper;
        }

        public void RegisterView(PasswordResetView view)
        {
            _activeViews.Add(view);

            // Button and focus subscriptions last until this controller is disposed; the text
            // subscription below ends with its view.
            view.Panel.ResetPasswordButton.Events.ControlPress.Subscribe(evt => OnResetPasswordButtonPressed())
                .AddTo(this);

            view.Panel.ReturnButton.Events.ControlPress.Subscribe(evt => OnReturnButtonPressed()).AddTo(this);

            view.Panel.EmailField.Events.FocusGained.Subscribe(evt => OnEmailFieldGainedFocus()).AddTo(this);
            view.Panel.EmailField.Events.FocusLost.Subscribe(evt => OnEmailFieldLostFocus()).AddTo(this);

            // The source view is passed so its text can be copied to the other views only.
            view.Panel.EmailField.ValueChangeStream.Subscribe(_ => OnEmailFieldValueChanged(view)).AddTo(view);
        }

        public void UnregisterView(PasswordResetView view)
        {
            _activeViews.Remove(view);
        }

        /// <summary>
        /// Shows the screen and sends a reset e-mail for each Reset press until the user returns.
        /// </summary>
        public async Task Start(CancellationToken token)
        {
            // Show clears the status and fields before input is unlocked.
            Show();
            SetInteractableState(true);

            // The Return wait is made once and spans the whole loop; each Reset wait is made fresh
            // because Take(1) finishes after one press.
            var returnTask = _returnStream.Take(1).ToTask(token);

            while (true)
            {
                var resetPasswordTask = _resetPasswordStream.Take(1).ToTask(token);

                // Awaiting the wait that ended throws when the frontend ends, before a send or Hide.
                var ended = await Task.WhenAny(returnTask, resetPasswordTask);
                // A cancelled or faulted wait throws here, leaving the views shown.
                await ended;
                // If Return finished first, for example, the loop breaks to Hide.
                if (ended != resetPasswordTask)
                {
                    break;
                }

                // Input stays locked while the request is in flight, so a second press cannot
                // send twice.
                SetInteractableState(false);
                await SendPasswordReset(_email);
                SetInteractableState(true);
            }

            // returnTask has already finished by now, so the await that follows only surfaces its
            // outcome.
            Hide();
            await returnTask;
        }

        /// <summary>
        /// Shape of a BadRequest body; the first Email message becomes the status text.
        /// </summary>
        public class ForgotPasswordModelErrorResponse
        {
            public string[] Email;
        }

        /// <summary>
        /// Puts each view back to entry: empty field, confirmation hidden, field and Reset button
        /// shown.
        /// </summary>
        void Show()
        {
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

                // On success each view switches to the confirmation: field and Reset button
                // hidden, so another send needs a new Start.
                var status = "Request sent to " + email + ".\nPlease check your email to set new password.";

                // Clears any error left by an earlier attempt.
                SetStatusText();

                foreach (var view in _activeViews)
                {
                    view.Panel.EmailSentText.Text = status;
                    view.Panel.EmailField.Text = string.Empty;
                    view.Panel.EmailSentText.gameObject.SetActive(true);
                    view.Panel.EmailFieldPanel.gameObject.SetActive(false);
                    view.Panel.ResetPasswordButton.gameObject.SetActive(false);
                }
            }
            catch (JsonWebServiceException e)
            {
                var statusMessage = string.Empty;

                // 404 and 303 give a generic message, 400 reads the body, 0 is shown as an
                // unreachable server, and any other code is shown and logged; a 500 gives "Unknown
                // error code: 500".
                switch ((HttpStatusCode)e.ErrorCode)
                {
                    case HttpStatusCode.NotFound:
                    case HttpStatusCode.SeeOther:
                        statusMessage = "Failed to send a forgot password request";
                        break;
                    case HttpStatusCode.BadRequest:
                    {
                        // A body that has no Email messages, or that fails to parse, falls back to
                        // the generic message; a parse failure also logs the raw body.
                        try
                        {
                            var deserialized = JsonSerializerHelper.Deserialize<ForgotPasswordModelErrorResponse>(e.Response);
                            if (deserialized.Email != null && deserialized.Email.Length > 0)
                            {
                                statusMessage = deserialized.Email[0];
                            }
                            else
                            {
                                statusMessage = "Failed to send a forgot password request";
                            }
                        }
                        catch
                        {
                            statusMessage = "Failed to send a forgot password request";
                            Log.Error(
                                "Cannot deserialize the response from a failed forgot password attempt. Response: '"
                                + e.Response + "'");
                        }
                    }
                        break;
                    case 0:
                        statusMessage = "Cannot reach the server";
                        break;
                    default:
                        statusMessage = String.Format("Unknown error code: {0}", e.ErrorCode);
                        Log.Error(String.Format("Unknown error code: {0}", e.ErrorCode));
                        break;
                }

                SetStatusText(statusMessage, true);
            }
            catch (Exception e)
            {
                // Failures other than JsonWebServiceException are logged with their exception and
                // show the generic message.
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
            // Only changes the field reports as IsModified are taken; the source view is skipped,
            // so its text is not written back to itself.
            if (!sourceView.Panel.EmailField.IsModified)
            {
                return;
            }

            _email = sourceView.Panel.EmailField.Text;

            foreach (var view in _activeViews)
            {
                if (view == sourceView)
                {
                    continue;
                }

                view.Panel.EmailField.Text = _email;
            }
        }

        void OnReturnButtonPressed()
        {
            // Ignored while a send has input locked.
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
            // Locks or unlocks both the handlers, through _allowInput, and the three controls on
            // every view.
            _allowInput = state;

            foreach (var view in _activeViews)
            {
                view.Panel.EmailField.interactable = state;
                view.Panel.ResetPasswordButton.interactable = state;
                view.Panel.ReturnButton.interactable = state;
            }
        }

        /// <summary>
        /// The defaults clear the status and set the default color.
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
