/*
 * Drives a forgot-password screen: it builds its UI under a given root, takes an email address,
 * posts it to the portal API and reports the outcome in a status line. Return and Quit clicks are
 * only forwarded through public subjects. Construct must run first, because every other member
 * uses _view. A reset click disables the controls and hands the request to AsyncProcessor, and the
 * callback passed last re-enables them. On success, ShowEmailField swaps the email form for a
 * confirmation text, and Show restores the form each time the screen opens.
 */
using System;
using System.Threading.Tasks;
using ModestTree.Dalrelor;
using ModestTree.Mellevo;
using ModestTree.Util;
using UnityEngine;
using Zenject;
using ModestTree.ZenUtil;
using UniRx;
using Newtonsoft.Json;

namespace ModestTree.Frontend
{
    public class PasswordResetScreen : DisposableCollectorBase
    {
        /// <summary>
        /// Zenject factory; its RectTransform argument is the parent that Construct builds the
        /// screen under.
        /// </summary>
        public class Factory : PlaceholderFactory<RectTransform, PasswordResetScreen> {}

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

            [UiTag("EmailSentText")]
            public MgText EmailSentText
            {
                get; private set;
            }

            [UiTag("EmailFieldPanel")]
            public MgMonoControl EmailFieldPanel
            {
                get; private set;
            }

            [UiTag("EmailField")]
            public MgInputField EmailField
            {
                get; private set;
            }

            [UiTag("ResetPasswordButton")]
            public MgButton ResetPasswordButton
            {
                get; private set;
            }

            [UiTag("ReturnButton")]
            public MgButton ReturnButton
            {
                get; private set;
            }

            [UiTag("QuitButton")]
            public MgButton QuitButton
            {
                get; private set;
            }

            [UiTag("Logo")]
            public MgImage Logo
            {
                get; private set;
            }
        }

        /// <summary>
        /// Request body for the forgot-password call; Email carries the field text.
        /// </summary>
        public class ApiForgotPasswordModel
        {
            public string Email;
        }

        /// <summary>
        /// Shape expected in a 400 response body: a list of messages about the email, of which only
        /// the first is shown.
        /// </summary>
        public class ForgotPasswordModelErrorResponse
        {
            public string[] Email;
        }

        readonly IUiFactory _passwordResetScreenFactory;
        readonly PortalHelper _portalHelper;
        readonly Sprite _logoOverride;
        readonly AsyncProcessor _asyncProcessor;

        View _view;
        string _productLogoUiKey;

        public string EmailFieldText
        {
            get { return _view.EmailField.text; }
            set { _view.EmailField.text = value; }
        }

        public string EmailSentText
        {
            get { return _view.EmailSentText.text; }
            set { _view.EmailSentText.text = value; }
        }

        /// <summary>
        /// Written only by SetInteractableState; every click handler here returns early while it is
        /// false.
        /// </summary>
        bool _allowInput;

        public readonly Subject ReturnButtonPressedSubject = new Subject();
        public readonly Subject QuitButtonPressedSubject = new Subject();

        private bool _showEmailField;
        /// <summary>
        /// True shows the email panel and reset button and hides the sent text; false shows the
        /// reverse. The setter writes to _view, so it needs Construct to have run.
        /// </summary>
        public bool ShowEmailField
        {
            get => _showEmailField;

            set
            {
                _showEmailField = value;
                _view.EmailSentText.gameObject
                    .SetActive(!_showEmailField);
                _view.EmailFieldPanel.gameObject
                    .SetActive(_showEmailField);
                _view.ResetPasswordButton.gameObject
                    .SetActive(_showEmailField);
            }
        }

        UiObjectRegistry _uiRegistry;

        /// <summary>
        /// {0} is replaced by the email field text, so a field holding "x" produces "Request sent
        /// to x." followed by the instruction on a second line.
        /// </summary>
        private const string EmailSentMessage =
            "Request sent to {0}.\nPlease check your email to set new password";

        /// <summary>
        /// productLogoUiKey is optional and arrives as null when nothing is bound under that id.
        /// </summary>
        public PasswordResetScreen(
            IUiFactory passwordResetScreenFactory,
            PortalHelper portalHelper,
            AsyncProcessor asyncProcessor,
            [InjectOptional(Id = "ProductLogoUiKey")] string productLogoUiKey)
        {
            _passwordResetScreenFactory = passwordResetScreenFactory;
            _portalHelper = portalHelper;
            _asyncProcessor = asyncProcessor;
            _productLogoUiKey = productLogoUiKey;
        }

        /// <summary>
        /// Runs after the constructor through Zenject method injection; the view has to exist
        /// before the logo and click handlers can be set up.
        /// </summary>
        [Inject]
        public void Construct(RectTransform root)
        {
            _uiRegistry = _passwordResetScreenFactory.Create(root.transform);
            _view = _uiRegistry.CreateView<View>();

            _view.Root.RectTransform.FillToParent();
            _view.Logo.sprite = _uiRegistry.Get<Sprite>(_productLogoUiKey);

            _view.ResetPasswordButton.MouseClickStream.Use().Subscribe(ResetPasswordButtonPressed).AddTo(this);
            _view.ReturnButton.MouseClickStream.Use().Subscribe(ReturnButtonPressed).AddTo(this);
            _view.QuitButton.MouseClickStream.Use().Subscribe(QuitButtonPressed).AddTo(this);
        }

        /// <summary>
        /// Input comes back first, then the form is reset: ShowEmailField = true undoes the
        /// confirmation view from an earlier success, and the field and status are cleared.
        /// </summary>
        public void Show()
        {
            SetInteractableState(true);

            ShowEmailField = true;
            EmailFieldText = "";
            SetStatusText("", false);

            _view.Root.gameObject.SetActive(true);
        }

        /// <summary>
        /// Leaves the status text in place; the next Show clears it.
        /// </summary>
        public void Hide()
        {
            _view.Root.gameObject.SetActive(false);
        }

        public void SetStatusText(string text, bool isError = false)
        {
            _view.Status.text = text;
            _view.Status.color = isError ?
                _view.StatusErrorColor : _view.StatusDefaultColor;
        }

        /// <summary>
        /// The null checks cover a Construct that never ran or a root that Unity has already
        /// destroyed.
        /// </summary>
        public override void Dispose()
        {
            if (_view != null && _view.Root != null)
            {
                UnityEngine.Object.Destroy(_view.Root.gameObject);
            }

            base.Dispose();
        }

        void ResetPasswordButtonPressed(MgMouseClickArgs args)
        {
            if (args.Button != MouseButtons.Left || !_allowInput)
            {
                return;
            }

            // Input is disabled before the request starts, so further clicks cannot launch a
            // second request while one is running.
            SetInteractableState(false);

            // Prevent ResetPassword from locking the processor
            // since it might get stuck in an infinite loop while
            // trying to detect our internet connection (which is
            // failing in the case of no internet).
            _asyncProcessor.Process(
                SendForgotPasswordEmail(EmailFieldText), AsyncBlockModes.None, null, null, _ =>
                {
                    SetInteractableState(true);
                });
        }

        /// <summary>
        /// Exceptions from the request do not escape; each one ends as error text in the status
        /// line.
        /// </summary>
        async Task SendForgotPasswordEmail(string email)
        {
            var model = new ApiForgotPasswordModel()
            {
                Email = email
            };

            try
            {
                // The URL joins PortalHelper.ApiUrl with the forgotpassword path, and the email
                // model is sent as the body.
                await _portalHelper.RestService.RemotePut(
                    new JsonWebServiceProxy.RequestDescriptor()
                    {
                        Url = UrlUtil.Combine(PortalHelper.ApiUrl, "auth/forgotpassword"),
                        Method = JsonWebServiceProxy.RequestMethods.Post,
                        BodyModel = model
                    }
                    , false);

                Log.Trace("ResetPassword Success");

                SetStatusText("", false);
                // Reads the field again rather than the email parameter; the field has been
                // non-interactable since the click, so it should still hold the text that was
                // sent.
                EmailSentText = EmailSentMessage.Fmt(EmailFieldText);
                ShowEmailField = false;
            }
            catch (JsonWebServiceException ex)
            {
                // Codes map to messages: 0 gives a cannot-reach message, 303 and 404 give the
                // generic failure, 400 uses the server's own message, and anything else shows the
                // code, for example 500 gives "Unknown error code: 500".
                switch (ex.ErrorCode)
                {
                    case 0:
                        SetStatusText(
                            "Cannot reach the server", true);
                        break;
                    case 303:
                    case 404:
                        SetStatusText(
                            "Failed to send a forgot password request", true);
                        break;
                    case 400:
                        // Any exception while reading the body lands in the inner catch, which
                        // logs the raw response and falls back to the generic message.
                        try
                        {
                            ForgotPasswordModelErrorResponse errors =
                                JsonSerializerHelper.Deserialize<ForgotPasswordModelErrorResponse>(ex.Response);
                            var errorMessage = "Failed to send a forgot password request";

                            // A null or empty Email list keeps the generic message; otherwise only
                            // its first entry is shown.
                            if (errors.Email != null && errors.Email.Length > 0)
                            {
                                errorMessage = errors.Email[0];
                            }

                            SetStatusText(errorMessage, true);
                        }
                        catch
                        {
                            Log.Error("Cannot deserialize the response from a failed forgot password attempt. Response: '{0}'", ex.Response);
                            SetStatusText(
                                "Failed to send a forgot password request", true);
                        }

                        break;

                    default:
                        Log.Error("Unknown error code: {0}".Fmt(ex.ErrorCode));
                        SetStatusText("Unknown error code: {0}".Fmt(ex.ErrorCode), true);
                        break;
                }
            }
            catch
            {
                // Exceptions other than JsonWebServiceException get the generic message and are
                // not logged.
                SetStatusText(
                    "Failed to send a forgot password request", true);
            }
        }

        void ReturnButtonPressed(MgMouseClickArgs args)
        {
            if (args.Button != MouseButtons.Left || !_allowInput)
            {
                return;
            }

            ReturnButtonPressedSubject.OnNext();
        }

        void QuitButtonPressed(MgMouseClickArgs args)
        {
            if (args.Button != MouseButtons.Left || !_allowInput)
            {
                return;
            }

            QuitButtonPressedSubject.OnNext();
        }

        /// <summary>
        /// Also disables Return and Quit, so neither can act while a reset request is running.
        /// </summary>
        void SetInteractableState(bool state)
        {
            _allowInput = state;
            
            _view.EmailField.interactable = state;
            _view.QuitButton.interactable = state;
            _view.ResetPasswordButton.interactable = state;
            _view.ReturnButton.interactable = state;
        }
    }
}
