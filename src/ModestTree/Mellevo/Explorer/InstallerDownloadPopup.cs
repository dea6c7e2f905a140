/*
 * Shows installer update progress as a popup without the frame. Injection calls
 * InitializeApearance, which builds the body from the "PopupAppearance" factory and a close button
 * from the "PopupCloseButton" factory. Both the cancel button and the close button route to
 * OnCancel, which only emits on OnCancelSubject; whoever subscribes decides what happens next.
 * Show fixes the title and an 800x340 size, and PerformLayout then moves the body out of the base
 * window and hides that window and its click blocker. SetState switches the progress widgets and
 * the cancel label for each controller ViewState.
 */
using System;
using ModestTree.Util;
using ModestTree.Dalrelor;
using ModestTree.DorriZa;
using UniRx;
using Zenject;

namespace ModestTree.Mellevo.Explorer
{
    public class InstallerDownloadPopup : PopupWithKeyActions
    {
        /// <summary>
        /// Emits once for each OnCancel call. It does not close the popup itself.
        /// </summary>
        public readonly Subject OnCancelSubject = new Subject();

        public View Panel;
        public IMgButton CloseButton;

        IUiRegistry _uiRegistry;
        IUiRegistry _closeButtonUiRegistry;

        /// <summary>
        /// This returns null until InitializeApearance has assigned Panel.
        /// </summary>
        public override IMgControl PopupBody => Panel.Root;

        [Inject]
        public void InitializeApearance([Inject(Id = "PopupAppearance")] IUiFactory uiFactory,
            [Inject(Id = "PopupCloseButton")] IUiFactory closeButtonUiFactory)
        {
            // The body registry is created with no parent, while the close button is created under
            // the popup's window transform.
            _uiRegistry = uiFactory.Create(null);
            _closeButtonUiRegistry = closeButtonUiFactory.Create(WindowTransform);

            Panel = _uiRegistry.CreateView<View>();
            Panel.Root.RectTransform.SetRect(HorzAnchor.Stretch, HorzEdge.Left, 0);
            Panel.Root.RectTransform.SetRect(VertAnchor.Stretch, VertEdge.Top, 0);
            CloseButton = _closeButtonUiRegistry.GetRoot<IMgButton>();
            // The offset is the negative of the button width minus 10; for example, a button 40
            // wide gets an offset of -50 from the right edge.
            CloseButton.RectTransform.SetRect(HorzAnchor.Right, HorzEdge.Right, -CloseButton.RectTransform.rect.width - 10);
            CloseButton.RectTransform.SetRect(VertAnchor.Top, VertEdge.Top, 0);

            // Both subscriptions are added to this popup, so they end with it.
            Panel.CancelButton.Events.PointerClick.Subscribe(OnCancel).AddTo(this);
            CloseButton.Events.ControlPress.Subscribe(OnCancel).AddTo(this);

            _closeOnEscape = true;
        }

        public override void Show()
        {
            SetTitle($"Update");
            // The size is set before base.Show runs.
            WindowWidth = 800;
            WindowHeight = 340;

            base.Show();
        }

        public override void PerformLayout(object parent, UnityEngine.RectTransform container, UnityEngine.Rect bounds)
        {
            // This passes this popup, not the given parent, to the base layout.
            base.PerformLayout(this, container, bounds);

            var popupBaseView = GetPopupBaseView();
            // The body is moved to be a sibling of the base window and stretched over that parent,
            // so hiding the window and its click blocker leaves only the body visible.
            popupBaseView.Body.RectTransform.SetParent(popupBaseView.Window.RectTransform.parent);
            popupBaseView.Body.RectTransform.FillToParent();
            popupBaseView.Window.gameObject.SetActive(false);
            popupBaseView.ClickBlocker.gameObject.SetActive(false);
        }

        public void SetState(InstallerDownloadController.ViewState state)
        {
            // The progress bar and the progress panel show only while downloading. The cancel
            // button is always shown, and its label reads "Close" only in the Complete state and
            // "Cancel" in every other state.
            Panel.Progressbar.gameObject.SetActive(state == InstallerDownloadController.ViewState.Downloading);
            Panel.UpdateProgressPanel.gameObject.SetActive(state == InstallerDownloadController.ViewState.Downloading);

            Panel.CancelButton.gameObject.SetActive(true);
            Panel.CancelButtonText.Text = state == InstallerDownloadController.ViewState.Complete ? "Close" : "Cancel";
        }

        protected override void OnCancel()
        {
            OnCancelSubject.OnNext(Unit.Default);
        }

        public class View
        {
            [UiTagRoot] public IMgControl Root { get; protected set; }
            [UiTag("UpdateProgressPanel")] public IMgControl UpdateProgressPanel { get; private set; }
            [UiTag("Slider")] public IMgSlider Progressbar { get; private set; }
            [UiTag("CancelButton")] public IMgButton CancelButton { get; private set; }
            [UiTag("CancelButtonText")] public IMgText CancelButtonText { get; private set; }
            [UiTag("FilePercent")] public IMgText FileCount { get; protected set; }
            [UiTag("SpeedAndTimeLeft")] public IMgText SpeedAndTimeLeft { get; protected set; }
            /// <summary>
            /// The same "ClickBlocker" tag is bound twice, once as a control and once as an image.
            /// </summary>
            [UiTag("ClickBlocker")] public IMgControl ClickBlocker { get; protected set; }
            [UiTag("ClickBlocker")] public IMgImage ClickBlockerImage { get; protected set; }
        }

        public class Factory : PlaceholderFactory<InstallerDownloadPopup>
        {
        }
    }
}
