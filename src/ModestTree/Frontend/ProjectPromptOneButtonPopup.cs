/*
 * Shows a one-button project prompt and reports the user's choice. Zenject calls the injected
 * InitializeApearance, which builds the body and close-button registries; the virtual overload
 * then creates the view, places the close button and subscribes to the buttons. The middle button
 * and the submit key lead to Confirm, and the close button and Escape lead to Cancel. Every path
 * goes through ButtonClicked, which sets SelectedAction before SelectedActionChosenSubject fires.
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
    /// <summary>
    /// Single-choice variant of the project prompt; submit and cancel both report through
    /// SelectedActionChosenSubject.
    /// </summary>
    public class ProjectPromptOneButtonPopup : PopupWithKeyActions
    {
        protected IUiRegistry _uiRegistry;
        protected IUiRegistry _closeButtonUiRegistry;
        public readonly Subject SelectedActionChosenSubject = new Subject();

        /// <summary>
        /// Stays null until InitializeApearance runs, so the text properties and PopupBody throw if
        /// used before injection.
        /// </summary>
        View _view = null;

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

        public string MiddleButtonLabel
        {
            get => _view.MiddleButtonText.Text;
            set => _view.MiddleButtonText.Text = value;
        }

        /// <summary>
        /// Zenject method injection; the registries are created first because the overload reads
        /// them.
        /// </summary>
        [Inject]
        public void InitializeApearance([Inject(Id = "PopupAppearance")] IUiFactory uiFactory, [Inject(Id = "PopupCloseButton")] IUiFactory closeButtonUiFactory)
        {
            _uiRegistry = uiFactory.Create();
            // Only the close-button registry is given the window's transform as its parent; the
            // body registry takes none.
            _closeButtonUiRegistry = closeButtonUiFactory.Create(base.WindowTransform);
            InitializeApearance();
        }

        protected virtual void InitializeApearance()
        {
            _view = _uiRegistry.CreateView<View>();

            var view = _closeButtonUiRegistry.GetRoot<IMgButton>();
            // Same right-edge offset as the other popups: button width plus 10 units from the
            // right.
            view.RectTransform.SetRect(HorzAnchor.Right, HorzEdge.Right, -view.RectTransform.rect.width - 10);
            // A top offset of 0 pins the button to the window's top edge; horizontally, a 40-wide
            // button gets -50.
            view.RectTransform.SetRect(VertAnchor.Top, VertEdge.Top, 0);

            // The middle button is the popup's only choice, so pressing it counts as Confirm;
            // AddTo(this) ties the subscription to this popup.
            _view.MiddleButton.Events.ControlPress
                .Subscribe(_ => OnSubmit())
                .AddTo(this);

            // The close button reports Cancel, the same value Escape gives through OnCancel.
            view.Events.ControlPress
                .Subscribe(_ => OnCancel())
                .AddTo(this);

            // Both submit and Escape close the popup in addition to reporting Confirm or Cancel.
            _closeOnSubmit = true;
            _closeOnEscape = true;
        }

        public override IMgControl PopupBody
        {
            get { return _view.Root; }
        }

        protected override void OnSubmit()
        {
            ButtonClicked(SelectedActions.Confirm);
        }

        protected override void OnCancel()
        {
            ButtonClicked(SelectedActions.Cancel);
        }

        /// <summary>
        /// SelectedAction is set before OnNext so listeners read the choice that triggered them.
        /// </summary>
        void ButtonClicked(SelectedActions selectedAction)
        {
            SelectedAction = selectedAction;
            SelectedActionChosenSubject.OnNext();
        }

        /// <summary>
        /// Close equals Cancel (1) and First equals Confirm (0), so subscribers cannot tell them
        /// apart; Second is 2, a value this class never sets.
        /// </summary>
        public enum SelectedActions
        {
            Confirm,
            Cancel,
            Close = Cancel,
            First = Confirm,
            Second = Cancel + 1
        };

        public class Factory : PlaceholderFactory<ProjectPromptOneButtonPopup>
        {
        }

        class View
        {
            /// <summary>
            /// CreateView&lt;View&gt; fills these properties from the elements that carry the
            /// matching tags.
            /// </summary>
            [UiTagRoot]
            public IMgControl Root { get; protected set; }

            [UiTag("StatusText")]
            public IMgText StatusText { get; protected set; }

            [UiTag("ProjectText")]
            public IMgText ProjectText { get; protected set; }

            [UiTag("MiddleButton")]
            public IMgButton MiddleButton { get; protected set; }

            [UiTag("MiddleButtonText")]
            public IMgText MiddleButtonText { get; protected set; }
        }
    }
}
