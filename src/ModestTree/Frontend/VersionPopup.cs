/*
 * A popup that shows an update message, the current and available versions, an update button and a
 * separately built close button. Injection first creates both UI registries, then the
 * parameterless overload builds the view, places the close button and wires the button presses.
 * The update button, the close button and OnCancel all pass through ButtonClicked, which records a
 * SelectedActions value and then fires SelectedActionChosenSubject. Callers subscribe to that
 * subject and read SelectedAction when it fires.
 */
using ModestTree.DorriZa;
using ModestTree.Dalrelor;
using ModestTree.Util;
using Zenject;
using UniRx;

namespace ModestTree.Frontend
{
    /// <summary>
    /// Update notice; Confirm means the update button was pressed, Cancel covers Escape and the
    /// close button.
    /// </summary>
    public class VersionPopup : PopupWithKeyActions
    {
        protected IUiRegistry _uiRegistry;
        protected IUiRegistry _closeButtonUiRegistry;
        /// <summary>
        /// The subject carries no payload, so subscribers get the outcome from SelectedAction.
        /// </summary>
        public readonly Subject SelectedActionChosenSubject = new Subject();

        View _view = null;

        public SelectedActions SelectedAction { get; protected set; }

        /// <summary>
        /// These text accessors go straight to _view, so they work only after injection has run
        /// InitializeApearance.
        /// </summary>
        public string Message
        {
            get => _view.Message.Text;
            set => _view.Message.Text = value;
        }

        public string UpdateButtonLabel
        {
            get => _view.UpdateButtonText.Text;
            set => _view.UpdateButtonText.Text = value;
        }

        public string CurrentVersion
        {
            get => _view.CurrentVersion.Text;
            set => _view.CurrentVersion.Text = value;
        }

        public string AvailableVersion
        {
            get => _view.AvailableVersion.Text;
            set => _view.AvailableVersion.Text = value;
        }

        
        [Inject]
        public void InitializeApearance([Inject(Id = "PopupAppearance")] IUiFactory uiFactory, [Inject(Id = "PopupCloseButton")] IUiFactory closeButtonUiFactory)
        {
            // Both registries must be assigned before the overload runs, because it reads them.
            // The close button registry is created against WindowTransform.
            _uiRegistry = uiFactory.Create();
            _closeButtonUiRegistry = closeButtonUiFactory.Create(base.WindowTransform);
            // The view is built before _closeOnEscape is set, unlike the prompt popups which set
            // it inside the overload.
            InitializeApearance();

            this._closeOnEscape = true;
        }

        /// <summary>
        /// A subclass that overrides this must still assign _view, since PopupBody and the text
        /// properties depend on it.
        /// </summary>
        protected virtual void InitializeApearance()
        {
            _view = _uiRegistry.CreateView<View>();

            var view = _closeButtonUiRegistry.GetRoot<IMgButton>();
            // Anchors the close button to the top-right corner, 10 units in from the right edge.
            view.RectTransform.SetRect(HorzAnchor.Right, HorzEdge.Right, -view.RectTransform.rect.width - 10);
            // A top offset of 0 pins the close button flush with the top edge.
            view.RectTransform.SetRect(VertAnchor.Top, VertEdge.Top, 0);

            _view.UpdateButton.Events.ControlPress
                .Subscribe(_ => OnUpdateButtonClicked())
                .AddTo(this);

            view.Events.ControlPress
                 .Subscribe(_ => OnCloseButtonClicked())
                 .AddTo(this);
            
            // Default label; callers may overwrite it through UpdateButtonLabel after injection.
            UpdateButtonLabel = "Update";
        }

        public override IMgControl PopupBody
        {
            get { return _view.Root; }
        }

        /// <summary>
        /// A base-class cancel, such as Escape once _closeOnEscape is set, gives the same Cancel
        /// result as the close button.
        /// </summary>
        protected override void OnCancel()
        {
            ButtonClicked(SelectedActions.Cancel);
        }
        

        void OnUpdateButtonClicked()
        {
            ButtonClicked(SelectedActions.Confirm);
        }
        
        void OnCloseButtonClicked()
        {
            ButtonClicked(SelectedActions.Cancel);
        }

        /// <summary>
        /// The choice is stored before notifying so subscribers never read a stale value.
        /// </summary>
        void ButtonClicked(SelectedActions selectedAction)
        {
            SelectedAction = selectedAction;
            SelectedActionChosenSubject.OnNext();
        }

        /// <summary>
        /// UpdateNow and UpdateLater are aliases, so SelectedActions.UpdateNow ==
        /// SelectedActions.Confirm is true, and switch statements must not list both names.
        /// </summary>
        public enum SelectedActions
        {
            Confirm,
            Cancel,
            UpdateNow = Confirm,
            UpdateLater = Cancel
        };

        public class Factory : PlaceholderFactory<VersionPopup>
        {
        }

        class View
        {
            [UiTagRoot]
            public IMgControl Root { get; protected set; }

            [UiTag("Message")]
            public IMgText Message { get; protected set; }

            [UiTag("CurrentVersion")]
            public IMgText CurrentVersion { get; protected set; }

            [UiTag("AvailableVersion")]
            public IMgText AvailableVersion { get; protected set; }

            [UiTag("UpdateButton")]
            public IMgButton UpdateButton { get; protected set; }

            [UiTag("UpdateButtonText")]
            public IMgText UpdateButtonText { get; protected set; }
        }
    }
}
