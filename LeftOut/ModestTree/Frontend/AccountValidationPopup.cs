/*
 * A dialog that collects a validation code and checks it through PortalHelper, with the request
 * run on AsyncProcessor. Zenject calls InitializeApearance after construction to build the view
 * and wire its events. The confirm button, the field's submit and the Enter keys all go through
 * AttemptToValidate, which locks input while a request is pending. Closing by any path cancels a
 * token, so a reply that arrives after closing is dropped.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using ModestTree.Mellevo;
using ModestTree.Dalrelor;
using ModestTree.DorriZa;
using UniRx;
using ModestTree.Util;
using Zenject;

namespace ModestTree.Frontend
{
    public class AccountValidationPopup : PopupBase
    {
        const string MessageFormat = "Enter the validation code that was sent to {0}";

        readonly AsyncProcessor _asyncProcessor;
        readonly PortalHelper _portalHelper;

        /// <summary>
        /// Starts true so the first submit is accepted. It also acts as the guard that blocks a
        /// second request while one is pending.
        /// </summary>
        bool _isInteractable = true;
        bool _isEmailSent;
        bool _isValidated;
        string _email;
        View _view;
        /// <summary>
        /// Cancelled once, when the popup closes. It is never replaced, so it stays cancelled for
        /// the rest of this instance's life.
        /// </summary>
        CancellationTokenSource _popupClosedCancelToken =
            new CancellationTokenSource();

        public AccountValidationPopup(AsyncProcessor asyncProcessor, PortalHelper portalHelper)
        {
            _asyncProcessor = asyncProcessor;
            _portalHelper = portalHelper;
        }

        /// <summary>
        /// _view is only set in InitializeApearance, so this and the other view-backed members need
        /// injection to have run first.
        /// </summary>
        public override MgMonoControl PopupBody
        {
            get { return _view.PopupPanel; }
        }

        public string ValidationCode
        {
            get { return _view.ValidationCodeField.text; }
        }
        public string Status
        {
            set { _view.Status.text = value; }
            get { return _view.Status.text; }
        }
        /// <summary>
        /// Setting this also rewrites the visible prompt. For example, setting it to x shows "Enter
        /// the validation code that was sent to x".
        /// </summary>
        public string Email
        {
            get { return _email; }
            set
            {
                _email = value;
                _view.Message.text = MessageFormat.Fmt(_email);
            }
        }
        /// <summary>
        /// Locks or unlocks both the code field and the confirm button together. The cancel button
        /// stays usable throughout.
        /// </summary>
        public bool IsInteractable
        {
            set
            {
                _isInteractable = value;
                _view.ValidationCodeField.interactable = _isInteractable;
                _view.ConfirmButton.interactable = _isInteractable;
            }
            get { return _isInteractable; }
        }

        public bool IsValidated
        {
            get { return _isValidated; }
            private set { _isValidated = value; }
        }

        /// <summary>
        /// The subscriptions are added to this popup with AddTo, tying their lifetime to it.
        /// </summary>
        [Inject]
        public virtual void InitializeApearance(
            [Inject(Id = "PopupAppearance")] IUiFactory uiFactory)
        {
            _view = uiFactory.Create(null).CreateView<View>();
            _view.ConfirmButton.MouseClickStream.Use().Subscribe(ConfirmButtonClick).AddTo(this);
            _view.CancelButton.MouseClickStream.Use().Subscribe(CancelButtonClick).AddTo(this);
            _view.ValidationCodeField.SubmitStream.Subscribe(AttemptToValidate).AddTo(this);
            _view.ResendEmailButton.gameObject.SetActive(false);
            Status = "";
            (_view.ValidationCodeField.placeholder as MgText).text = "";
            // Covers Escape, cancel and closing after success alike.
            ClosedStream.Subscribe(OnPopupClosed).AddTo(this);
        }

        void OnPopupClosed()
        {
            _popupClosedCancelToken.Cancel();
        }

        protected override void OnKeyPress(MgKeyPressArgs args)
        {
            // Runs before the base handling, and skips any key event already marked as used.
            OnInputKeyPress(args);
            base.OnKeyPress(args);
        }

        protected void OnInputKeyPress(MgKeyPressArgs args)
        {
            if (args.IsUsed)
                return;
            if (args.KeyCode == UnityEngine.KeyCode.Escape)
            {
                Close(true);
                return;
            }
            // Return and keypad Enter submit the same way the confirm button does.
            if (args.KeyCode == UnityEngine.KeyCode.Return
                || args.KeyCode == UnityEngine.KeyCode.KeypadEnter)
            {
                AttemptToValidate();
            }
        }

        void ConfirmButtonClick(MgMouseClickArgs args)
        {
            // Only left clicks count; other buttons do nothing.
            if (args.Button != MouseButtons.Left)
                return;
            AttemptToValidate();
        }

        void CancelButtonClick(MgMouseClickArgs args)
        {
            if (args.Button != MouseButtons.Left)
                return;
            Close(true);
        }

        void AttemptToValidate()
        {
            // While a request is pending, further clicks, submits and Enter presses are ignored.
            if (!IsInteractable)
                return;

            IsInteractable = false;
            Status = "Sending validcation code...";
            // Process takes the task, so this method returns without waiting for the reply.
            _asyncProcessor.Process(ValidateAccountTask(Email, ValidationCode));
        }

        async Task ValidateAccountTask(string email, string validationCode)
        {
            var result = await _portalHelper.ValidateAccount(Email, ValidationCode);
            // If the popup closed while the reply was awaited, the method stops here. It neither
            // sets IsValidated nor touches the view.
            _popupClosedCancelToken.Token.ThrowIfCancellationRequested();
            if (result)
            {
                IsValidated = true;
                Close(true);
            }
            else
            {
                // Input is unlocked again on a rejected code so the user can retry.
                Status = "Failed to validate account";
                IsInteractable = true;
            }
        }

        /// <summary>
        /// Each property carries the UI tag it corresponds to. The root-tagged panel is what
        /// PopupBody exposes.
        /// </summary>
        class View
        {
            [UiTagRoot]
            public MgMonoControl PopupPanel { get; private set; }
            [UiTag("Message")]
            public MgText Message { get; private set; }
            [UiTag("ConfirmButton")]
            public MgButton ConfirmButton { get; private set; }
            [UiTag("ResendEmailButton")]
            public MgButton ResendEmailButton { get; private set; }
            [UiTag("CancelButton")]
            public MgButton CancelButton { get; private set; }
            [UiTag("ValidationCodeField")]
            public MgInputField ValidationCodeField { get; private set; }
            [UiTag("Status")]
            public MgText Status { get; private set; }
            [UiTag("ResendEmailButtonText")]
            public MgText ResendEmailButtonText { get; private set; }
        }

        /// <summary>
        /// Lets the helper get a new, injected popup for each prompt.
        /// </summary>
        public class Factory : PlaceholderFactory<AccountValidationPopup>
        {
        }
    }
}
