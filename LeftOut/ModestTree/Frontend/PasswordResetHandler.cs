/*
 * Runs the forgot-password screen: CreateView builds the view and wires its reset, return and quit
 * streams, and Show resets the screen to the email entry form. A reset request disables
 * interaction and sends the entered email through PortalHelper. On success it replaces the form
 * with a sent message naming that email. Failures become a status line chosen by the exception's
 * error code, and a 400 response shows its first email message when the body can be read. Return
 * asks for the login screen through ChangeScreen, and quit is forwarded on
 * QuitButtonPressedSubject.
 */
using System;
using System.Threading.Tasks;
using ModestTree.Common;
using ModestTree.Util;
using ModestTree.DorriZa;
using UniRx;
using FrontendSceneEnum;

namespace ModestTree.Frontend
{
    public class PasswordResetHandler : BaseFrontendScreenHandler
    {
        /// <summary>
        /// Shape of a 400 response body; only the first Email message is displayed.
        /// </summary>
        private class ForgotPasswordModelErrorResponse
        {
            public string[] Email;
        }

        // Status messages

        // concat with user's email in the code
        const string _emailSentMessage =
              "Request sent to {0}.\n"
            + "Please check your email to set new password.";

        readonly PasswordResetView.Factory _viewFactory;
        readonly PortalHelper _portalHelper;
        readonly AsyncProcessor _asyncProcessor;

        PasswordResetView _view;

        bool _showEmailField;

        /// <summary>
        /// Raised by the quit button, for the screen's owner to prompt the quit, as the other
        /// frontend screens do.
        /// </summary>
        public readonly Subject QuitButtonPressedSubject = new Subject();

        public PasswordResetHandler(
            PasswordResetView.Factory viewFactory,
            PortalHelper portalHelper,
            AsyncProcessor asyncProcessor)
        {
            _viewFactory = viewFactory;
            _portalHelper = portalHelper;
            _asyncProcessor = asyncProcessor;
        }

        /// <summary>
        /// Reads and writes the view directly, so CreateView must have run first.
        /// </summary>
        public string EmailFieldText
        {
            get
            {
                return _view.EmailField.Text;
            }
            set
            {
                _view.EmailField.Text = value;
            }
        }

        public string EmailSentText
        {
            get
            {
                return _view.EmailSentText.Text;
            }
            set
            {
                _view.EmailSentText.Text = value;
            }
        }

        public override IWindow UiWindow { get { return _view; } }

        public override void Dispose()
        {
            _view?.Dispose();
            _view = null;

            base.Dispose();
        }

        public void CreateView()
        {
            _view = _viewFactory.Create();

            _view.ResetPassword.Subscribe(_ => ResetPassword()).AddTo(this);
            _view.Return.Subscribe(_ => ReturnToLogin()).AddTo(this);
            _view.Quit.Subscribe(_ => Quit()).AddTo(this);
        }

        public void Show(bool show = true)
        {
            _view.Show(show);

            _view.SetInteractableState(show);

            // Both showing and hiding return to the entry form with an empty email, so an earlier
            // sent message is not kept.
            ShowEmailField();
            EmailFieldText = "";

            if(!show)
            {
                SetStatusText("");
            }
        }

        void SetStatusText(string text, bool isError = false)
        {
            _view.Status.Text = text;
            _view.Status.Color = isError ? _view.StatusErrorColor : _view.StatusDefaultColor;
        }

        void ResetPassword()
        {
            // Interaction is off while the request runs and is restored by the completed callback;
            // the email is read once, when the task is created.
            _view.SetInteractableState(false);
            
            _asyncProcessor.Process(
                SendForgotPasswordEmail(EmailFieldText),
                completed: _ => _view.SetInteractableState(true));
        }

        async Task SendForgotPasswordEmail(string email)
        {
            try
            {
                await _portalHelper.SendForgotPasswordEmail(email);

                Log.Trace("ResetPassword Success");

                SetStatusText("");
                // The sent message is filled with the field's text and replaces the entry form.
                EmailSentText = _emailSentMessage.Fmt(EmailFieldText);
                ShowEmailField(false);
            }
            catch (JsonWebServiceException e)
            {
                // The error code is compared as an int: 303 and 404 give the generic message, 400
                // tries to read field messages, 0 means the server was not reached, and any other
                // code is shown as is.
                switch ((int)e.ErrorCode)
                {
                    case 303:
                    case 404:
                        SetStatusText("Failed to send a forgot password request", true);
                        break;
                    case 400:
                        try
                        {
                            var errorData = JsonSerializerHelper.Deserialize<ForgotPasswordModelErrorResponse>(e.Response);

                            string errorMessage = "Failed to send a forgot password request";
                            // For example, a body whose Email array holds one message shows that
                            // message, and a missing or empty array keeps the generic text.
                            if (errorData.Email != null && errorData.Email.Length > 0)
                            {
                                errorMessage = errorData.Email[0];
                            }
                            SetStatusText(errorMessage, true);
                        }
                        catch
                        {
                            // Reached when deserialization throws or returns null, since reading
                            // Email from null also throws inside the try.
                            Log.Error("Cannot deserialize the response from a failed forgot password attempt. Response: '{0}'", e.Response);
                            SetStatusText("Failed to send a forgot password request", true);
                        }
                        break;
                    case 0:
                        Log.Error("Cannot reach the server: {0}".Fmt(ApiHelper.ApiUrl));
                        SetStatusText("Cannot reach the server", true);
                        break;
                    default:
                        Log.Error("Unknown error code: {0}".Fmt((int)e.ErrorCode));
                        SetStatusText("Unknown error code: {0}".Fmt((int)e.ErrorCode), true);
                        break;
                }
            }
            catch
            {
                // Any other exception type gets the generic message, with nothing logged.
                SetStatusText("Failed to send a forgot password request", true);
            }
        }

        void ReturnToLogin()
        {
            ChangeScreen.OnNext(FrontendScreen.Login);
        }

        void Quit()
        {
            QuitButtonPressedSubject.OnNext();
        }

        void ShowEmailField(bool show = true)
        {
            _showEmailField = show;

            // The two modes alternate: when show is true the field panel and reset button are
            // visible, and when it is false only the sent text is.
            _view.EmailSentText.gameObject.SetActive(!_showEmailField);

            _view.EmailFieldPanel.gameObject.SetActive(_showEmailField);
            _view.ResetPasswordButton.gameObject.SetActive(_showEmailField);
        }
    }
}
