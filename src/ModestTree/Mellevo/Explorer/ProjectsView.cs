/*
 * Builds the full-screen projects panel, fills its filter and sort dropdowns, starts it hidden and
 * registers itself with a ProjectsController. Construct runs through injection after the
 * constructor and must come before Show, Hide or key handling, since all of them use Panel. A
 * cancel is forwarded through OnCancelSubject when it comes from the lessons panel's cancel
 * button, from its click blocker, or from a cancel key while that panel is visible. Dispose
 * unregisters from the controller and destroys the spawned panel.
 */
using System;
using UniRx;
using Zenject;
using ModestTree.Dalrelor;
using ModestTree.Dalrelor.Unity;
using System.Linq;
using ModestTree.Util;
using UnityEngine;
using ModestTree.Mellevo;
using UnityEngine.Assertions;

namespace ModestTree.Mellevo.Explorer
{
    public class ProjectsView : DisposableCollectorBase
    {
        public class Factory : PlaceholderFactory<RectTransform, ProjectsView>
        {
        }
        
        public ProjectsScreenView Panel;

        /// <summary>
        /// Each value is the payload of one sort dropdown option, added in declaration order, so
        /// option index 0 is Date.
        /// </summary>
        public enum SortMethod { 
            Date,
            Alphabetical, 
            Author
        }

        /// <summary>
        /// Each value is the payload of one filter dropdown option, added in declaration order, so
        /// option index 0 is All.
        /// </summary>
        public enum FilterMethod 
        { 
            All,
            Downloaded,
            SharedWithMe,
            LocalOnly,
        }
        
        readonly ProjectsController _controller;
        readonly RectTransform _rootTransform;
        readonly IUiPrefabFactory _uiFactory;

        public readonly Subject OnCancelSubject = new Subject();

        public ProjectsView(ProjectsController controller, RectTransform rootTransform, IUiPrefabFactory uiFactory)
        {
            _controller = controller;
            _rootTransform = rootTransform;
            _uiFactory = uiFactory;
        }

        [Inject]
        public void Construct()
        {
            Panel = _uiFactory.Spawn<ProjectsScreenView>(_rootTransform.transform);
            Panel.Root.RectTransform.FillToParent();

            // The large add-local button and the lessons click blocker start inactive, while the
            // refresh button and the small add button are made interactable and given the normal
            // button color.
            Panel.AddLocalProjectButton.gameObject.SetActive(false);

            Panel.LessonsClickBlocker.gameObject.SetActive(false);

            Panel.RefreshProjectsButton.interactable = true;
            Panel.AddLocalProjectSmallButton.interactable = true;

            Panel.RefreshProjectsText.Color = ProjectsScreenView.NormalButtonColor;
            Panel.RefreshProjectsIcon.Color = ProjectsScreenView.NormalButtonColor;

            Panel.AddLocalProjectTextSmall.Color = ProjectsScreenView.NormalButtonColor;
            Panel.AddLocalProjectIconSmall.Color = ProjectsScreenView.NormalButtonColor;

            Panel.FilterDropdown.AddOption("All", null, null, FilterMethod.All);
            Panel.FilterDropdown.AddOption("Downloaded", null, null, FilterMethod.Downloaded);
            Panel.FilterDropdown.AddOption("Shared With Me", null, null, FilterMethod.SharedWithMe);
            Panel.FilterDropdown.AddOption("Local Only", null, null, FilterMethod.LocalOnly);
            Panel.FilterDropdown.Value = 0;

            Panel.SortDropdown.AddOption("Date", null, null, SortMethod.Date);
            Panel.SortDropdown.AddOption("Alphabetical", null, null, SortMethod.Alphabetical);
            Panel.SortDropdown.AddOption("Author", null, null, SortMethod.Author);
            Panel.SortDropdown.Value = 0;

            Hide();

            Panel.LessonsPanel.CancelButton.Events.ControlPress.Subscribe(OnCancel).AddTo(this);
            Panel.LessonsClickBlocker.Events.ControlPress.Subscribe(OnCancel).AddTo(this);
            Panel.Root.Events.KeyPress.Subscribe(OnKeyPress).AddTo(this);

            _controller.RegisterView(this);
        }

        public override void Dispose()
        {
            _controller.UnregisterView(this);
            
            if (Panel != null && Panel.Root != null)
            {
                GameObject.Destroy(Panel.Root.GameObject);
            }

            base.Dispose();
        }

        /// <summary>
        /// Resets the search text, the filter to All and the sort to Date on every open, so choices
        /// made earlier do not carry over.
        /// </summary>
        public void Show()
        {
            Panel.SearchField.Text = string.Empty;
            Panel.FilterDropdown.Value = 0;
            Panel.SortDropdown.Value = 0;

            Panel.Root.gameObject.SetActive(true);
        }

        public void Hide()
        {
            Panel.Root.gameObject.SetActive(false);
            // Hiding also closes the lessons panel, so the next Show starts without it and cancel
            // keys are ignored until it opens again.
            Panel.LessonsPanel.gameObject.SetActive(false);
        }

        void OnKeyPress(IMgKeyPressArgs args)
        {
            // The key is ignored if another handler already used it, if it is not a cancel key, or
            // if the lessons panel is not visible in the hierarchy; otherwise it is marked used
            // before the cancel is forwarded.
            if (!args.IsUsed && args.IsCancelKey() && Panel.LessonsPanel.gameObject.activeInHierarchy)
            {
                args.Use();
                OnCancel();
            }
        }

        void OnCancel()
        {
            OnCancelSubject.OnNext(Unit.Default);
        }
    }
}
