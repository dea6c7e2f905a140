/*
 * Shows a popup with status and project text and a single middle button. Pressing that button
 * records Confirm, while the close button or the cancel key records Cancel. In each case
 * SelectedAction is set first and then SelectedActionChosenSubject fires, so subscribers read the
 * choice after the signal. The UI is built during Zenject injection, so the text properties work
 * only on an injected instance.
 */
using UnityEngine;
using Zenject;
using ModestTree.Util;
using ModestTree.Dalrelor;
using ModestTree.DorriZa;
using UniRx;

using System;
using System.IO;
using ModestTree;

namespace ModestTree.Frontend
{
    public class ProjectPromptOneButtonPopup : PopupBase
    {
        public class Factory : PlaceholderFactory<ProjectPromptOneButtonPopup> { }

        /// <summary>
        /// Fires with no value. The choice that triggered it is in SelectedAction.
        /// </summary>
        public readonly Subject SelectedActionChosenSubject = new Subject();

        public enum SelectedActions
        {
            Confirm,
            Cancel
        }
        
        protected IUiRegistry _uiRegistry;
        protected IUiRegistry _closeButtonUiRegistry;
        View _view;

        /// <summary>
        /// Defaults to Confirm, the first enum member, until a choice is made.
        /// </summary>
        public SelectedActions SelectedAction { get; protected set; }

        public string StatusText
        {
            get
            {
                return _view.StatusText.Text;
            }
            set
            {
                _view.StatusText.Text = value;
            }
        }
        public string ProjectText
        {
            get
            {
                return _view.ProjectText.Text;
            }
            set
            {
                _view.ProjectText.Text = value;
            }
        }

        public string MiddleButtonLabel
        {
            get
            {
                return _view.MiddleButtonText.Text;
            }
            set
            {
                _view.MiddleButtonText.Text = value;
            }
        }
        /// <summary>
        /// Zenject calls this after construction. The body registry is created without a parent,
        /// while the close button is parented to WindowTransform. Building the view is then left to
        /// the protected virtual overload, so subclasses can change it.
        /// </summary>
        [Inject]
        public void InitializeApearance([Inject(Id = "PopupAppearance")] IUiFactory uiFactory, [Inject(Id = "PopupCloseButton")] IUiFactory closeButtonUiFactory)
        {
            _uiRegistry = uiFactory.Create(null);
            _closeButtonUiRegistry = closeButtonUiFactory.Create(WindowTransform);

            InitializeApearance();
        }

        protected virtual void InitializeApearance()
        {
            // The text properties and PopupBody all read _view, so they depend on this step having
            // run.
            _view = _uiRegistry.CreateView<View>();

            var closeButton = _closeButtonUiRegistry.GetRoot<IMgButton>();
            // Anchors the close button to the right edge, offset by minus its own width minus 10.
            // For example, a button 40 wide gets an offset of -50.
            closeButton.RectTransform.SetRect(HorzAnchor.Right, HorzEdge.Right, 
                -closeButton.RectTransform.rect.width - 10);
            closeButton.RectTransform.SetRect(VertAnchor.Top, VertEdge.Top, 0);
            
            _view.MiddleButton.Events.ControlPress
                .Subscribe(_ => OnButtonClicked())
                .AddTo(this);
            
            closeButton.Events.ControlPress
                .Subscribe(_ => OnCloseButtonClicked())
                .AddTo(this);
        }

        /// <summary>
        /// This popup handles the key before the base class does.
        /// </summary>
        protected override void OnKeyPress(IMgKeyPressArgs args)
        {
            OnInputKeyPress(args);
            base.OnKeyPress(args);
        }

        protected void OnInputKeyPress(IMgKeyPressArgs args)
        {
            // A key already used by another handler is ignored.
            if (args.IsUsed)
            {
                return;
            }            

            if (args.IsCancelKey())
            {
                // Marking the key used makes handlers that check IsUsed skip it, including later
                // handlers in this chain.
                args.Use();

                ButtonClicked(SelectedActions.Cancel);
            }
        }

        public override IMgControl PopupBody
        {
            get
            {
                return _view.Root;
            }
        }

        void OnButtonClicked()
        {
            ButtonClicked(SelectedActions.Confirm);
        }

        void OnCloseButtonClicked()
        {
            ButtonClicked(SelectedActions.Cancel);
        }

        /// <summary>
        /// Setting the action before signalling lets subscribers read the new value. Every press
        /// signals again, so repeated clicks produce repeated notifications.
        /// </summary>
        void ButtonClicked(SelectedActions selectedAction)
        {
            SelectedAction = selectedAction;
            SelectedActionChosenSubject.OnNext();
        }

        /// <summary>
        /// Each property is tied by its tag name to an element of the UI that the registry creates,
        /// with the root marked by UiTagRoot.
        /// </summary>
        class View
        {
            [UiTagRoot]
            public IMgControl Root
            {
                get;
                protected set;
            }            

            [UiTag("StatusText")]
            public IMgText StatusText
            {
                get;
                protected set;
            }
            [UiTag("ProjectText")]
            public IMgText ProjectText
            {
                get;
                protected set;
            }
            [UiTag("MiddleButton")]
            public IMgButton MiddleButton
            {
                get;
                protected set;
            }

            [UiTag("MiddleButtonText")]
            public IMgText MiddleButtonText
            {
                get;
                protected set;
            }
        }
    }
}
