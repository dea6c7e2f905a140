/*
 * Asks for the validation code mailed to a user and checks it through
 * PortalHelper.ValidateAccount. InitializeApearance builds the view and routes both the confirm
 * button and the code field's submit to OnSubmit, which locks the inputs and starts
 * ValidateAccountTask on the AsyncProcessor. On success IsValidated becomes true and the popup
 * takes the cancel path; on failure an error status is shown and the inputs unlock. Closing the
 * popup cancels a token that stops a pending task from touching the view afterwards. The installer
 * for both account popups also lives here.
 */
using System;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using ModestTree.Common;
using ModestTree.Dalrelor;
using ModestTree.DorriZa;
using ModestTree.Util;
using UniRx;
using UnityEngine;
using UnityEngine.SceneManagement;
using Zenject;

namespace ModestTree.Frontend
{
    /// <summary>
    /// Popup for a user to input a validation code sent to their email
    /// </summary>
    public class AccountValidationPopup : PopupWithKeyActions
    {
        /// <summary>
        /// Filled with the email through Fmt when IsEmail accepts the value.
        /// </summary>
        private const string EmailMessageFormat = "Enter the validation code that was sent to {0}";
        /// <summary>
        /// Used when the value is not an email, naming the account value instead.
        /// </summary>
        private const string AccountMessageFormat = "Enter the validation code that was sent to the email linked with {0}";
        private readonly AsyncProcessor _asyncProcessor;
        private readonly PortalHelper _portalHelper;
        protected IUiRegistry _closeButtonUiRegistry;
        private bool _isEmailSent;
        private bool _isValidated = false;
        private string _email;
        private View _view;
        private bool _isInteractable = true;
        /// <summary>
        /// Created once per popup and cancelled in OnPopupClosed; it is not reset, so once closed
        /// it stays cancelled.
        /// </summary>
        private CancellationTokenSource _popupClosedCancelToken = new CancellationTokenSource();

        public AccountValidationPopup(AsyncProcessor asyncProcessor, PortalHelper portalHelper)
        {
            _asyncProcessor = asyncProcessor;
            _portalHelper = portalHelper;
        }

        public override IMgControl PopupBody
        {
            get { return _view.PopupPanel; }
        }

        public string ValidationCode
        {
            // Read live from the field, so it is whatever the user has typed at the moment of
            // reading.
            get { return _view.ValidationCodeField.Text; }
        }

        public string Email
        {
            get { return _email; }
            set
            {
                _email = value;
                // Picks the message format from the value; a null value reaches Regex.IsMatch,
                // which throws ArgumentNullException.
                _view.Message.Text = IsEmail(_email) ? EmailMessageFormat.Fmt(_email) : AccountMessageFormat.Fmt(_email);
            }
        }

        public bool IsInteractable
        {
            get { return _isInteractable; }
            // Keeps the field and the confirm button enabled or disabled together; OnSubmit reads
            // this flag to ignore submits while a request is running.
            set
            {
                _isInteractable = value;
                _view.ValidationCodeField.interactable = _isInteractable;
                _view.ConfirmButton.interactable = _isInteractable;
            }
        }

        public bool IsValidated
        {
            get { return _isValidated; }
            private set { _isValidated = value; }
        }

        [Inject]
        public virtual void InitializeApearance(
            [Inject(Id = "PopupAppearance")] IUiFactory uiFactory,
            [Inject(Id = "PopupCloseButton")] IUiFactory closeButtonUiFactory
        )
        {
            _view = uiFactory.Create(null).CreateView<View>();

            _closeButtonUiRegistry = closeButtonUiFactory.Create(WindowTransform);

            var closeButton = _closeButtonUiRegistry.GetRoot<IMgButton>();
            closeButton.RectTransform.SetRect(HorzAnchor.Right, HorzEdge.Right,
                -closeButton.RectTransform.rect.width - 10);
            closeButton.RectTransform.SetRect(VertAnchor.Top, VertEdge.Top, 0);

            _view.ConfirmButton.Events.ControlPress.Subscribe(OnSubmit).AddTo(this);
            closeButton.Events.ControlPress.Subscribe(OnCancel).AddTo(this);
            // Enter in the code field and the confirm button share OnSubmit, so the IsInteractable
            // check there stops the two from starting two requests.
            _view.ValidationCodeField.SubmitStream.Subscribe(OnSubmit).AddTo(this);

            // Resend is hidden and the status and placeholder are cleared so the popup opens
            // blank.
            _view.ResendEmailButton.gameObject.SetActive(false);
            SetStatusMessage("");
            _view.ValidationCodeField.Placeholder.As<IMgText>().Text = "";

            // Cancelling the token on close makes ValidateAccountTask stop right after its await.
            ClosedStream.Subscribe(OnPopupClosed).AddTo(this);

            _closeOnSubmit = true;
            _closeOnEscape = true;
        }

        public void SetStatusMessage(string message, bool isError = false)
        {
            _view.Status.Text = message;
            // Both colors come from tagged values in the view; isError false gives the default
            // color.
            _view.Status.Color = isError ? _view.ErrorTextColor : _view.DefaultTextColor;
        }

        protected override void OnSubmit()
        {
            if (!IsInteractable)
            {
                // A request is already pending; this submit is dropped.
                return;
            }

            IsInteractable = false;
            SetStatusMessage("Sending validcation code...");
            _asyncProcessor.Process(ValidateAccountTask(Email, ValidationCode));
        }

        private void OnPopupClosed()
        {
            _popupClosedCancelToken.Cancel();
        }

        private async Task ValidateAccountTask(string email, string validationCode)
        {
            // The popup may have been closed while this await was pending.
            var isAccountValid = await _portalHelper.ValidateAccount(Email, ValidationCode);
            // If the popup closed meanwhile this throws OperationCanceledException, so nothing
            // below changes IsValidated or the closed view.
            _popupClosedCancelToken.Token.ThrowIfCancellationRequested();

            if (isAccountValid)
            {
                // Set before OnCancel so IsValidated is already true when the closing path runs
                // and the helper reads it after ClosedStream.
                IsValidated = true;
                OnCancel();
            }
            else
            {
                SetStatusMessage("Failed to validate account", true);
                // Unlocks the inputs so the user can correct the code and submit again.
                IsInteractable = true;
            }
        }

        private bool IsEmail(string email)
        {
            const string pattern =
                @"^(?!\.)(""([^""\r\\]|\\[""\r\\])*""|([-a-z0-9!#$%&'*+/=?^_`{|}~]|(?<!\.)\.)*)(?<!\.)@[a-z0-9][\w\.-]*[a-z0-9]\.[a-z][a-z\.]*[a-z]$";
            return Regex.IsMatch(email, pattern);
        }

        /// <summary>
        /// Zenject factory to be called by whatever needs to show an AccountValidationPopup.
        /// </summary>
        public class Factory : PlaceholderFactory<AccountValidationPopup>
        {
        }

        /// <summary>
        /// Bound by tag; the two status colors are read as Color values, not controls.
        /// </summary>
        private class View
        {
            [UiTagRoot]
            public IMgControl PopupPanel { get; private set; }

            [UiTag("Message")]
            public IMgText Message { get; private set; }

            [UiTag("ConfirmButton")]
            public IMgButton ConfirmButton { get; private set; }

            [UiTag("ResendEmailButton")]
            public IMgButton ResendEmailButton { get; private set; }

            [UiTag("ValidationCodeField")]
            public IMgInputField ValidationCodeField { get; private set; }

            [UiTag("Status")]
            public IMgText Status { get; private set; }

            [UiTag("ResendEmailButtonText")]
            public IMgText ResendEmailButtonText { get; private set; }

            [UiTag("StatusDefaultColor")]
            public Color DefaultTextColor { get; private set; }

            [UiTag("StatusErrorColor")]
            public Color ErrorTextColor { get; private set; }
        }
    }

    /// <summary>
    /// Binds the UI factories of both account popups under the ids "PopupWindow", "PopupAppearance"
    /// and "PopupCloseButton", each scoped with WhenInjectedInto so the same id resolves to a
    /// different resource for each popup type; BindFactory lets each popup's Factory create
    /// instances with these injected.
    /// </summary>
    public class FrontendCommonPopupsInstaller : Installer<FrontendCommonPopupsInstaller>
    {
        public override void InstallBindings()
        {
            Container.BindUiFactory("PopupWindow", "EntryPointPopups@FrontendPopupWindowCloseButton")
                .WhenInjectedInto<AccountValidationPopup>();
            // "PopupAppearance" and "PopupCloseButton" are the ids requested by the Inject(Id)
            // parameters of InitializeApearance.
            Container.BindUiFactory("PopupAppearance", "AccountValidationPopup@AccountValidationPopup")
                .WhenInjectedInto<AccountValidationPopup>();
            Container.BindUiFactory("PopupCloseButton", "EntryPointPopups@CloseWindowButton")
                .WhenInjectedInto<AccountValidationPopup>();
            Container.BindFactory<AccountValidationPopup, AccountValidationPopup.Factory>();

            Container.BindUiFactory("PopupWindow", "EntryPointPopups@FrontendPopupWindowCloseButton")
                .WhenInjectedInto<AccountDeletionPopup>();
            Container.BindUiFactory("PopupAppearance", "AccountDeletionPopup@AccountDeletionPopup")
                .WhenInjectedInto<AccountDeletionPopup>();
            Container.BindUiFactory("PopupCloseButton", "EntryPointPopups@CloseWindowButton")
                .WhenInjectedInto<AccountDeletionPopup>();
            Container.BindFactory<AccountDeletionPopup, AccountDeletionPopup.Factory>();
        }
    }
}
