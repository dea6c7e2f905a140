/*
 * A popup with a status text, a project text and two labelled buttons, which reports the button
 * chosen. The injected InitializeApearance creates the UI registry and then calls the protected
 * virtual overload. That overload builds the view from the registry and wires both buttons, so a
 * subclass can override it and reuse _uiRegistry. A click stores the side in SelectedAction and
 * then fires SelectedActionChosenSubject.
 */
using ModestTree.DorriZa;
using ModestTree.Dalrelor;
using ModestTree.Util;
using Zenject;
using UnityEngine;
using UniRx;

namespace ModestTree.Frontend
{
    public class ProjectPromptTwoButtonPopup : PopupBase
    {
        protected UiObjectRegistry _uiRegistry;
        private View _view;

        public readonly Subject SelectedActionChosenSubject = new Subject();

        /// <summary>
        /// Right is 0, so before any click this reads as Right.
        /// </summary>
        public SelectedActions SelectedAction { get; protected set; }
        /// <summary>
        /// The text properties write straight to the view and can only be used after injection has
        /// built it.
        /// </summary>
        public string StatusText
        {
            get => _view.StatusText.text;
            set => _view.StatusText.text = value;
        }

        public string ProjectText
        {
            get => _view.ProjectText.text;
            set => _view.ProjectText.text = value;

        }
        public string LeftButtonLabel
        {
            get => _view.LeftButtonText.text;
            set => _view.LeftButtonText.text = value;
        }
        public string RightButtonLabel
        {
            get => _view.RightButtonText.text;
            set => _view.RightButtonText.text = value;
        }

        [Inject]        
        public void InitializeApearance([Inject(Id = "PopupAppearance")] IUiFactory uiFactory)
        {
            _uiRegistry = uiFactory.Create();

            InitializeApearance();
        }

        protected virtual void InitializeApearance()
        {
            _view = _uiRegistry.CreateView<View>();
            // The click arguments are not read, so unlike the privacy popup no mouse button is
            // filtered here.
            _view.LeftButton.MouseClickStream.Use().Subscribe(() => { ButtonClicked(SelectedActions.Left); }).AddTo(this);
            _view.RightButton.MouseClickStream.Use().Subscribe(() => { ButtonClicked(SelectedActions.Right); }).AddTo(this);
            
        }

        public override MgMonoControl PopupBody => _view.Root;

        private void ButtonClicked(SelectedActions selectedAction)
        {
            // The action is stored before OnNext, so subscribers read the side that was just
            // clicked.
            SelectedAction = selectedAction;
            this.SelectedActionChosenSubject.OnNext();
        }

        public enum SelectedActions
        {
            Right=0,
            Left = 1
        }

        private class View
        {
            [UiTagRoot] public MgMonoControl Root { get; protected set; }

            [UiTag("StatusText")] public MgText StatusText { get; protected set; }
            [UiTag("ProjectText")] public MgText ProjectText { get; protected set; }

            [UiTag("LeftButton")] public MgButton LeftButton { get; protected set; }
            [UiTag("LeftButtonText")] public MgText LeftButtonText { get; protected set; }

            [UiTag("RightButton")] public MgButton RightButton { get; protected set; }
            [UiTag("RightButtonText")] public MgText RightButtonText { get; protected set; }
        }

        public class Factory : PlaceholderFactory<ProjectPromptTwoButtonPopup>
        {
        }
    }
}
