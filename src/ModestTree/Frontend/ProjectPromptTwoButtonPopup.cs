/*
 * Shows a prompt with status and project text, two labelled buttons and a separate close button,
 * and reports which one the user picked. The injected InitializeApearance creates the popup body
 * registry and a close-button registry parented to the window. The protected overload then binds
 * the view, positions the close button and subscribes all three buttons. Every choice goes through
 * ButtonClicked, which stores SelectedAction and then fires SelectedActionChosenSubject.
 */
using System;
using UniRx;
using ModestTree.DorriZa;
using ModestTree.Dalrelor;
using ModestTree.Util;
using UnityEngine;
using Zenject;
using ModestTree;

namespace ModestTree.Frontend
{
    public class ProjectPromptTwoButtonPopup : PopupWithKeyActions
    {
        protected IUiRegistry _uiRegistry;
        protected IUiRegistry _closeButtonUiRegistry;
        /// <summary>
        /// Fires once per choice with no payload; subscribers read SelectedAction for the result.
        /// </summary>
        public readonly Subject SelectedActionChosenSubject = new Subject();

        View _view = null;

        /// <summary>
        /// Before any choice it holds the enum default, Right.
        /// </summary>
        public SelectedActions SelectedAction { get; protected set; }

        public string StatusText
        {
            get => _view.StatusText.Text;
            set => _view.StatusText.Text = value;
        }

        public string ProjectText
        {
            get => _view.ProjectText.Text;
            set => _view.ProjectText.Text = value;
        }

        public string LeftButtonLabel
        {
            get => _view.LeftButtonText.Text;
            set => _view.LeftButtonText.Text = value;
        }

        public string RightButtonLabel
        {
            get => _view.RightButtonText.Text;
            set => _view.RightButtonText.Text = value;
        }

        [Inject]
        public void InitializeApearance([Inject(Id = "PopupAppearance")] IUiFactory uiFactory, [Inject(Id = "PopupCloseButton")] IUiFactory closeButtonUiFactory)
        {
            _uiRegistry = uiFactory.Create();
            _closeButtonUiRegistry = closeButtonUiFactory.Create(base.WindowTransform);
            // Both registries must exist before this call, since the overload reads them.
            InitializeApearance();
        }

        /// <summary>
        /// An override that skips this base leaves _view null, and the text properties and
        /// PopupBody read it.
        /// </summary>
        protected virtual void InitializeApearance()
        {
            _view = _uiRegistry.CreateView<View>();

            var view = _closeButtonUiRegistry.GetRoot<IMgButton>();
            // The horizontal offset comes from the button's own width plus a 10-unit margin; the
            // next call pins it to the top edge.
            view.RectTransform.SetRect(HorzAnchor.Right, HorzEdge.Right, -view.RectTransform.rect.width - 10);
            view.RectTransform.SetRect(VertAnchor.Top, VertEdge.Top, 0);

            _view.LeftButton.Events.ControlPress
                .Subscribe(_ => OnLeftButtonClicked())
                .AddTo(this);

            _view.RightButton.Events.ControlPress
                .Subscribe(_ => OnRightButtonClicked())
                .AddTo(this);

            view.Events.ControlPress
                .Subscribe(_ => OnCancel())
                .AddTo(this);

            _closeOnEscape = true;
        }

        public override IMgControl PopupBody
        {
            get { return _view.Root; }
        }

        /// <summary>
        /// The close button lands here, and so does any base-class cancel path, so both report
        /// Cancel.
        /// </summary>
        protected override void OnCancel()
        {
            ButtonClicked(SelectedActions.Cancel);
        }

        void OnLeftButtonClicked()
        {
            ButtonClicked(SelectedActions.Left);
        }

        void OnRightButtonClicked()
        {
            ButtonClicked(SelectedActions.Right);
        }

        void ButtonClicked(SelectedActions selectedAction)
        {
            // Set before signalling, so subscribers see the new value.
            SelectedAction = selectedAction;
            SelectedActionChosenSubject.OnNext();
        }

        public enum SelectedActions
        {
            Right,
            Left,
            Cancel,
            /// <summary>
            /// Close is an alias for Cancel; both have the value 2 and compare equal.
            /// </summary>
            Close = Cancel
        };

        public class Factory : PlaceholderFactory<ProjectPromptTwoButtonPopup>
        {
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

            [UiTag("RightButton")]
            public IMgButton RightButton { get; protected set; }

            [UiTag("RightButtonText")]
            public IMgText RightButtonText { get; protected set; }
        }
    }
}
