/*
 * Asks the user to confirm an account deletion request and reports the outcome on ResultStream.
 * Injection builds the view and a close button, wiring confirm to DeleteAccount and close to
 * ClosePopup, and the submit and cancel keys take the same two paths. DeleteAccount runs
 * DeleteAccountTask on the AsyncProcessor, which asks PortalHelper to send the request and pushes
 * a Result whose message matches whether the email was sent. Closing pushes a Result with
 * EmailSent false. The popup never closes itself; that is left to whoever listens to the stream.
 */
using System.Threading.Tasks;
using ModestTree.Common;
using ModestTree.Dalrelor;
using ModestTree.DorriZa;
using ModestTree.Util;
using UniRx;
using Zenject;

namespace ModestTree.Frontend
{
    public class AccountDeletionPopup : PopupBase
    {
        readonly AsyncProcessor _asyncProcessor;
        readonly PortalHelper _portalHelper;

        /// <summary>
        /// The close and confirm paths share this stream, and each push one Result per user action,
        /// so repeated actions push several results.
        /// </summary>
        readonly Subject<Result> _resultStream = new Subject<Result>();

        public IObservableRx<Result> ResultStream { get { return _resultStream; } }

        protected IUiRegistry _uiRegistry;
        protected IUiRegistry _closeButtonUiRegistry;
        View _view;

        public AccountDeletionPopup(AsyncProcessor asyncProcessor, PortalHelper portalHelper)
        {
            _asyncProcessor = asyncProcessor;
            _portalHelper = portalHelper;
        }

        /// <summary>
        /// Runs through injection after the constructor, so _view stays null until then and the
        /// setters below would throw if called earlier.
        /// </summary>
        [Inject]
        public virtual void InitializeApearance([Inject(Id = "PopupAppearance")] IUiFactory uiFactory,
                                                [Inject(Id = "PopupCloseButton")] IUiFactory closeButtonUiFactory)
        {
            _view = uiFactory.Create().CreateView<View>();
            _closeButtonUiRegistry = closeButtonUiFactory.Create(WindowTransform);
            var closeButton = _closeButtonUiRegistry.GetRoot<IMgButton>();
            closeButton.RectTransform.SetRect(HorzAnchor.Right, HorzEdge.Right, -closeButton.RectTransform.rect.width - 10f);
            closeButton.RectTransform.SetRect(VertAnchor.Top, VertEdge.Top, 0f);

            _view.ConfirmButton.Events.ControlPress.Subscribe(ConfirmButtonClick).AddTo(this);
            closeButton.Events.ControlPress.Subscribe(ClosePopup).AddTo(this);
        }

        public override IMgControl PopupBody
        {
            get { return _view.PopupPanel; }
        }

        public void SetMessageText(string messageText)
        {
            _view.MessageText.Text = messageText;
        }

        public void SetConfirmButtonText(string buttonText)
        {
            _view.ConfirmButtonText.Text = buttonText;
        }

        void ConfirmButtonClick()
        {
            DeleteAccount();
        }

        void ClosePopup()
        {
            var result = new Result(false);
            result.Message = "Account deletion request not sent";
            _resultStream.OnNext(result);
        }

        void DeleteAccount()
        {
            _asyncProcessor.Process(
                DeleteAccountTask());
        }

        async Task DeleteAccountTask()
        {
            // Turning the button off blocks further clicks while the request is in flight. It is
            // turned back on before the result is pushed.
            _view.ConfirmButton.interactable = false;
            var result = new Result(await _portalHelper.RequestAccountDeletion());
            if (result.EmailSent)
            {
                result.Message = "Request for account deletion sent successfully";
            }
            else
            {
                result.Message = "Failed to send account deletion request";
            }

            _view.ConfirmButton.interactable = true;
            _resultStream.OnNext(result);
        }

        protected override void OnKeyPress(IMgKeyPressArgs args)
        {
            // Cancel and submit are handled first and mark the key as used. The base class then
            // still receives the args.
            OnInputKeyPress(args);
            base.OnKeyPress(args);
        }

        protected void OnInputKeyPress(IMgKeyPressArgs args)
        {
            // A key already consumed by another handler is ignored, so one press triggers at most
            // one action here.
            if (args.IsUsed)
            {
                return;
            }

            if (args.IsCancelKey())
            {
                args.Use();
                ClosePopup();
            }
            else if (args.IsSubmitKey())
            {
                args.Use();
                DeleteAccount();
            }
        }

        class View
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

        public class Result
        {
            public bool EmailSent;

            public string Message;

            public Result(bool emailSent)
            {
                EmailSent = emailSent;
            }
        }

        public class Factory : PlaceholderFactory<AccountDeletionPopup>
        {
        }
    }
}
