/*
 * Shows a confirmation popup for account deletion and reports the outcome through ResultStream.
 * Zenject first calls InitializeApearance, which builds the view and wires the confirm and close
 * buttons; SetMessageText and SetConfirmButtonText then fill in the copy. Confirm hands
 * DeleteAccountTask to the AsyncProcessor, which awaits PortalHelper.RequestAccountDeletion and
 * publishes a Result. The close button publishes a not-sent Result and fires a toast on the
 * SignalBus. Every member that touches the view needs InitializeApearance to have run first.
 */
using System;
using System.Threading.Tasks;
using ModestTree.Dalrelor;
using ModestTree.DorriZa;
using ModestTree.Util;
using Zenject;
using ModestTree.Common;
using UniRx;


namespace ModestTree.Frontend
{
    /// <summary>
    /// Popup confirming account deletion and sending the email
    /// </summary>
    public class AccountDeletionPopup : PopupWithKeyActions
    {
        /// <summary>
        /// Outcome pushed to ResultStream; Message and ToastType are filled in after construction,
        /// before OnNext is called.
        /// </summary>
        public class Result
        {
            public bool EmailSent;
            public string Message;
            public ToastHandler.Types ToastType;

            public Result(bool emailSent)
            {
                EmailSent = emailSent;
            }
        }

        private readonly AsyncProcessor _asyncProcessor;
        private readonly PortalHelper _portalHelper;
        /// <summary>
        /// Subject behind ResultStream; it gets one Result per cancel and one per finished deletion
        /// request, and it is not completed in this class.
        /// </summary>
        private readonly Subject<Result> _resultStream = new Subject<Result>();
        private readonly SignalBus _signalBus;
        protected IUiRegistry _uiRegistry;
        protected IUiRegistry _closeButtonUiRegistry;
        private View _view;

        public AccountDeletionPopup(
            AsyncProcessor asyncProcessor, PortalHelper portalHelper, SignalBus signalBus)
        {
            _asyncProcessor = asyncProcessor;
            _portalHelper = portalHelper;
            _signalBus = signalBus;
        }

        public IObservableRx<Result> ResultStream
        {
            get { return _resultStream; }
        }


        public override IMgControl PopupBody
        {
            get { return _view.PopupPanel; }
        }

        [Inject]
        public virtual void InitializeApearance(
            [Inject(Id = "PopupAppearance")] IUiFactory uiFactory,
            [Inject(Id = "PopupCloseButton")] IUiFactory closeButtonUiFactory
        )
        {
            // Builds the appearance with no parent and binds the tagged controls of View;
            // PopupBody, the text setters and both handlers read _view, so they depend on this
            // injection having run.
            _view = uiFactory.Create(null).CreateView<View>();

            _closeButtonUiRegistry = closeButtonUiFactory.Create(WindowTransform);

            var closeButton = _closeButtonUiRegistry.GetRoot<IMgButton>();
            // Anchors the close button to the window's right edge, shifted left by its own width
            // plus 10; a 40-wide button gets an offset of -50.
            closeButton.RectTransform.SetRect(HorzAnchor.Right, HorzEdge.Right, -closeButton.RectTransform.rect.width - 10);
            closeButton.RectTransform.SetRect(VertAnchor.Top, VertEdge.Top, 0);

            // AddTo(this) ties both subscriptions to the popup's lifetime.
            _view.ConfirmButton.Events.ControlPress.Subscribe(OnSubmit).AddTo(this);
            closeButton.Events.ControlPress.Subscribe(OnCancel).AddTo(this);

            _closeOnSubmit = true;
            _closeOnEscape = true;
        }

        public void SetMessageText(string messageText)
        {
            _view.MessageText.Text = messageText;
        }

        public void SetConfirmButtonText(string buttonText)
        {
            _view.ConfirmButtonText.Text = buttonText;
        }

        protected override void OnSubmit()
        {
            // Handed to AsyncProcessor rather than awaited, so this handler returns before the
            // request finishes.
            _asyncProcessor.Process(DeleteAccountTask());
        }

        protected override void OnCancel()
        {
            // EmailSent is false because no request was made on this path.
            var result = new Result(false);
            result.Message = "Account deletion request not sent";
            result.ToastType = ToastHandler.Types.None;

            _signalBus.Fire(new FrontendToastMessageSignal("Account Deletion", result.Message,
                ToastHandler.Types.Failure));

            _resultStream.OnNext(result);
        }

        private async Task DeleteAccountTask()
        {
            // Disabled for the length of the request so a second press cannot start another one;
            // it is re-enabled before the Result goes out.
            _view.ConfirmButton.interactable = false;

            // The boolean from RequestAccountDeletion alone decides which message and toast type
            // the Result carries.
            var result = new Result(await _portalHelper.RequestAccountDeletion());

            if (result.EmailSent)
            {
                result.Message = "Request for account deletion sent successfully";
                result.ToastType = ToastHandler.Types.Success;
            }
            else
            {
                result.Message = "Failed to send account deletion request";
                result.ToastType = ToastHandler.Types.Failure;
            }

            _view.ConfirmButton.interactable = true;
            _resultStream.OnNext(result);
        }

        /// <summary>
        /// Zenject factory to be called by whatever needs to show an AccountDeletionPopup.
        /// </summary>
        public class Factory : PlaceholderFactory<AccountDeletionPopup>
        {
        }

        /// <summary>
        /// Bound by tag from the appearance created in InitializeApearance; the UiTagRoot property
        /// is the panel returned as PopupBody.
        /// </summary>
        private class View
        {
            [UiTagRoot]
            public IMgControl PopupPanel { get; private set; }

            [UiTag("MessageText")]
            public IMgText MessageText { get; private set; }

            [UiTag("ConfirmButton")]
            public IMgButton ConfirmButton { get; private set; }

            [UiTag("ConfirmButtonText")]
            public IMgText ConfirmButtonText { get; private set; }
        }
    }
}
