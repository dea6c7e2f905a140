/*
 * Shows a prompt with status text, project text, three labelled buttons and a close button, and
 * reports which one was used. Each button press, the close button and the cancel action go through
 * ButtonClicked. ButtonClicked stores the choice in SelectedAction before firing
 * SelectedActionChosenSubject, so listeners read the value on notification. The label and text
 * properties pass straight through to the view, so they only work after Zenject has run the
 * injected setup.
 */
using System;
using ModestTree.DorriZa;
using ModestTree.Util;
using ModestTree.Dalrelor;
using UniRx;
using Zenject;

namespace ModestTree.Frontend
{
    public class ProjectPromptThreeButtonPopup : PopupWithKeyActions
    {
        /// <summary>
        /// Protected so that subclasses overriding the setup can build further views from the same
        /// registries.
        /// </summary>
        protected IUiRegistry _uiRegistry;
        protected IUiRegistry _closeButtonUiRegistry;

        View _view;

        public readonly Subject SelectedActionChosenSubject = new Subject();

        /// <summary>
        /// Before any choice this reads Right, the enum's zero value.
        /// </summary>
        public SelectedActions SelectedAction { get; protected set; }

        public string StatusText
        {
            get { return _view.StatusText.Text; }
            set { _view.StatusText.Text = value; }
        }

        public string ProjectText
        {
            get { return _view.ProjectText.Text; }
            set { _view.ProjectText.Text = value; }
        }

        public string LeftButtonLabel
        {
            get { return _view.LeftButtonText.Text; }
            set { _view.LeftButtonText.Text = value; }
        }

        public string CenterButtonLabel
        {
            get { return _view.CenterButtonText.Text; }
            set { _view.CenterButtonText.Text = value; }
        }

        public string RightButtonLabel
        {
            get { return _view.RightButtonText.Text; }
            set { _view.RightButtonText.Text = value; }
        }

        public enum SelectedActions
        {
            Right,
            Center,
            Left,
            Cancel,
            /// <summary>
            /// Close and Cancel are the same value, so a check for either matches both.
            /// </summary>
            Close = Cancel
        }

        class View
        {
            [UiTagRoot]
            public IMgControl Root { get; protected set; }

            [UiTag("StatusText")]
            public IMgText StatusText { get; protected set; }

            [UiTag("ProjectText")]
            public IMgText ProjectText { get; protected set; }

            [UiTag("LeftButton")]
            public IMgButton LeftButton { get; protected set; }

            [UiTag("LeftButtonText")]
            public IMgText LeftButtonText { get; protected set; }

            [UiTag("CenterButton")]
            public IMgButton CenterButton { get; protected set; }

            [UiTag("CenterButtonText")]
            public IMgText CenterButtonText { get; protected set; }

            [UiTag("RightButton")]
            public IMgButton RightButton { get; protected set; }

            [UiTag("RightButtonText")]
            public IMgText RightButtonText { get; protected set; }
        }

        public class Factory : PlaceholderFactory<ProjectPromptThreeButtonPopup>
        {
        }

        [Inject]
        public void InitializeApearance(
            [Inject(Id = "PopupAppearance")] IUiFactory uiFactory, 
            [Inject(Id = "PopupCloseButton")] IUiFactory closeButtonUiFactory
        )
        {
            // The main view's registry gets a null parent, while the close button's registry is
            // created under WindowTransform.
            _uiRegistry = uiFactory.Create(null);         
            _closeButtonUiRegistry = closeButtonUiFactory.Create(WindowTransform);

            // The dependencies must be stored before the virtual setup runs, because it and any
            // override read both registries.
            InitializeApearance();
        }

        protected virtual void InitializeApearance()
        {
            _view = _uiRegistry.CreateView<View>();

			var closeButton = _closeButtonUiRegistry.GetRoot<IMgButton>();
            // Positioned against the right edge using its own width plus WindowMargin, and flush
            // with the top.
            closeButton.RectTransform.SetRect(HorzAnchor.Right, HorzEdge.Right, 
                -closeButton.RectTransform.rect.width - WindowMargin);
            closeButton.RectTransform.SetRect(VertAnchor.Top, VertEdge.Top, 0);

            _view.LeftButton.Events.ControlPress.Subscribe(_ => OnLeftButtonClicked()).AddTo(this);
            _view.CenterButton.Events.ControlPress.Subscribe(_ => OnCenterButtonClicked()).AddTo(this);
            _view.RightButton.Events.ControlPress.Subscribe(_ => OnRightButtonClicked()).AddTo(this);
            closeButton.Events.ControlPress.Subscribe(_ => OnCancel()).AddTo(this);

            // Only the escape flag is set here; _closeOnSubmit is not assigned in this class.
            _closeOnEscape = true;
        }

        public override IMgControl PopupBody
        {
            get { return _view.Root; }
        }

        protected override void OnCancel()
        {
            // The close button and the cancel action both come through here and are recorded as
            // Cancel.
            ButtonClicked(SelectedActions.Cancel);
        }

        void OnLeftButtonClicked()
        {
            ButtonClicked(SelectedActions.Left);
        }

        void OnCenterButtonClicked()
        {
            ButtonClicked(SelectedActions.Center);
        }

        void OnRightButtonClicked()
        {
            ButtonClicked(SelectedActions.Right);
        }

        void ButtonClicked(SelectedActions selectedAction)
        {
            // The value is set before the notification so that a subscriber reading SelectedAction
            // sees the button just pressed.
            SelectedAction = selectedAction;
            SelectedActionChosenSubject.OnNext(Unit.Default);
        }
    }
}
