/*
 * Popup that takes a user through syncing a project, with update and download confirmation
 * prompts, a language picker and a progress panel; SetState shows only the sections that match the
 * current ProjectDownloadController.ViewState. InitializeAppearance runs at injection. It spawns
 * the body and a close button, then routes every confirm button to OnSubmitSubject and every
 * cancel or close control to OnCancelSubject, and OnSubmit and OnCancel do nothing beyond raising
 * these subjects. Calling SetState before the first Show skips the language panel, because the
 * binding is still null, and treats the popup as not deep-linked. PerformLayout moves the body out
 * of the base window frame and hides that frame and its click blocker.
 */
using System;
using System.Collections.Generic;
using ModestTree.Util;
using UniRx;
using Zenject;
using UnityEngine;
using ModestTree.Dalrelor;
using ModestTree.DorriZa;
using ModestTree;

namespace ModestTree.Mellevo.Explorer
{
    public class ProjectDownloadPopup : PopupWithKeyActions
    {
        public readonly Subject OnSubmitSubject = new Subject();
        public readonly Subject OnCancelSubject = new Subject();

        public ProjectDownloadProgressView Panel;
        public IMgButton CloseButton;

        IDownloadLanguagesPanelBinder _downloadLanguagesPanelBinder;
        DownloadLanguagesPanelBinding _downloadLanguagesPanelBinding;
        IUiRegistry _closeButtonUiRegistry;

        /// <summary>
        /// Set by Show and read in SetProgressPanelViewState, where a deep-linked popup hides the
        /// cancel button while publishing.
        /// </summary>
        bool _isDeepLink;

        public override IMgControl PopupBody
        {
            get { return Panel.Root; }
        }

        [Inject]
        public void InitializeAppearance(
            [Inject(Id = "PopupAppearance")]
            IUiPrefabFactory uiFactory,
            [Inject(Id = "PopupCloseButton")]
            IUiFactory closeButtonUiFactory,
            IDownloadLanguagesPanelBinder downloadLanguagesPanelBinder)
        {
            _closeButtonUiRegistry = closeButtonUiFactory.Create(WindowTransform);

            Panel = uiFactory.Spawn<ProjectDownloadProgressView>(WindowTransform);
            Panel.Root.RectTransform.SetRect(HorzAnchor.Center, HorzEdge.Center, 0.0f);
            Panel.Root.RectTransform.SetRect(VertAnchor.Middle, VertEdge.Center, 0.0f);

            CloseButton = _closeButtonUiRegistry.GetRoot<IMgButton>();
            // The offset is the button's negated width minus CloseConfirmationPopup's shared
            // offset constant, so the position follows the button's size; QrScannerPopup places
            // its close button the same way.
            CloseButton.RectTransform.SetRect(HorzAnchor.Right, HorzEdge.Left, -CloseButton.RectTransform.rect.width - CloseConfirmationPopup.DEFAULT_VALUE_OFFSET_FROM_POPUP);
            CloseButton.RectTransform.SetRect(VertAnchor.Top, VertEdge.Top, 0.0f);

            Panel.PromptUpdateConfirmationPanel.ConfirmButton.Events.ControlPress.Subscribe(OnSubmit).AddTo(this);
            Panel.PromptUpdateConfirmationPanel.CancelButton.Events.ControlPress.Subscribe(OnCancel).AddTo(this);
            Panel.PromptDownloadConfirmationPanel.ConfirmButton.Events.ControlPress.Subscribe(OnSubmit).AddTo(this);
            Panel.PromptDownloadConfirmationPanel.CancelButton.Events.ControlPress.Subscribe(OnCancel).AddTo(this);

            _downloadLanguagesPanelBinder = downloadLanguagesPanelBinder;
            Panel.DownloadLanguagesListPanel.ConfirmButton.Events.ControlPress.Subscribe(OnSubmit).AddTo(this);
            Panel.DownloadLanguagesListPanel.CancelButton.Events.ControlPress.Subscribe(OnCancel).AddTo(this);
            // The progress panel's cancel button is observed on PointerClick, while every other
            // button here uses ControlPress.
            Panel.DownloadProjectProgressPanel.CancelButton.Events.PointerClick.Subscribe(OnCancel).AddTo(this);
            CloseButton.Events.ControlPress.Subscribe(OnCancel).AddTo(this);

            _closeOnEscape = true;
            _closeOnSubmit = true;
        }

        public void Show(List<LanguageModel> languages, string projectName, bool updateRequired, bool isDeepLink, bool isOffline = false)
        {
            SetTitle("Sync Project");
            WindowWidth = 800.0f; 
            WindowHeight = 340.0f;

            // The binding is rebuilt on every Show, so a later call replaces the language list and
            // selection mode set by an earlier one.
            _downloadLanguagesPanelBinding = GeneratePanelBinding(languages, isDeepLink, isOffline);
            _isDeepLink = isDeepLink;
            _downloadLanguagesPanelBinding.Show();

            // When no update is required, the button reads Continue but still raises
            // OnCancelSubject.
            Panel.PromptUpdateConfirmationPanel.CancelButtonText.Text = updateRequired ? "Cancel" : "Continue";
            Panel.PromptDownloadConfirmationPanel.MessageText.Text = $"Do you want to proceed downloading\n{projectName}?";

            base.Show();
        }

        /// <summary>
        /// Passes this popup as the parent in place of the given one. It then reparents the body to
        /// the window's own parent and stretches it to fill that parent, so the spawned panel
        /// replaces the standard frame, and finally deactivates the frame and its click blocker.
        /// </summary>
        public override void PerformLayout(object parent, RectTransform container, Rect bounds)
        {
            base.PerformLayout(this, container, bounds);

            var popupBaseView = GetPopupBaseView();

            popupBaseView.Body.RectTransform.SetParent(popupBaseView.Window.RectTransform.parent);
            popupBaseView.Body.RectTransform.FillToParent();

            popupBaseView.Window.gameObject.SetActive(false);
            popupBaseView.ClickBlocker.gameObject.SetActive(false);
        }

        /// <summary>
        /// PromptUpdate, PromptDownload and SelectLanguage each show their own panel, while
        /// Downloading, Complete and Publishing share the progress panel; any other state hides
        /// every section.
        /// </summary>
        public void SetState(ProjectDownloadController.ViewState state)
        {
            Panel.PromptUpdateConfirmationPanel.gameObject.SetActive(state == ProjectDownloadController.ViewState.PromptUpdate);
            Panel.PromptDownloadConfirmationPanel.gameObject.SetActive(state == ProjectDownloadController.ViewState.PromptDownload);
            _downloadLanguagesPanelBinding?.SetVisible(state == ProjectDownloadController.ViewState.SelectLanguage);

            SetProgressPanelViewState(state);
        }

        protected override void OnSubmit()
        {
            OnSubmitSubject.OnNext(Unit.Default);
        }

        protected override void OnCancel()
        {
            OnCancelSubject.OnNext(Unit.Default);
        }

        void SetProgressPanelViewState(ProjectDownloadController.ViewState state)
        {
            // For example, Publishing with a deep link shows the progress panel with its cancel
            // button hidden, and Complete shows the button labelled Close with the text Download
            // Complete.
            var isProgressPanelVisible = state == ProjectDownloadController.ViewState.Downloading
                                         || state == ProjectDownloadController.ViewState.Complete
                                         || state == ProjectDownloadController.ViewState.Publishing;
            var isCancelButtonVisible = state == ProjectDownloadController.ViewState.Downloading
                                        || state == ProjectDownloadController.ViewState.Complete
                                        || (state == ProjectDownloadController.ViewState.Publishing && !_isDeepLink);
            var cancelText = state == ProjectDownloadController.ViewState.Complete ? "Close" : "Cancel";
            var downloadingText = state == ProjectDownloadController.ViewState.Complete ? "Download Complete" : "Downloading...";
            Panel.DownloadProjectProgressPanel.gameObject.SetActive(isProgressPanelVisible);
            Panel.DownloadProjectProgressPanel.CancelButton.gameObject.SetActive(isCancelButtonVisible);
            Panel.DownloadProjectProgressPanel.CancelButtonText.Text = cancelText;
            Panel.DownloadProjectProgressPanel.DownloadingText.Text = downloadingText;
        }

        /// <summary>
        /// Offline takes precedence over a deep link. Offline lists the downloaded languages with
        /// SelectionMode.None, a deep link allows a single language, and the default allows
        /// several. The last two Bind arguments are both !isDeepLink, so they are false only for
        /// deep links.
        /// </summary>
        DownloadLanguagesPanelBinding GeneratePanelBinding(List<LanguageModel> languages, bool isDeepLink, bool isOffline)
        {
            var selectionMode = SelectionMode.Multiple;
            var panelTitle = "Select Languages to Download";

            if (isOffline)
            {
                selectionMode = SelectionMode.None;
                panelTitle = "Downloaded Languages";
            }
            else if (isDeepLink)
            {
                selectionMode = SelectionMode.Single;
                panelTitle = "Select Language to Download and Launch";
            }

            return _downloadLanguagesPanelBinder.Bind(Panel.DownloadLanguagesListPanel, languages, this, selectionMode, panelTitle, !isDeepLink, !isDeepLink);
        }

        public class Factory : PlaceholderFactory<ProjectDownloadPopup>
        {
        }
    }
}
