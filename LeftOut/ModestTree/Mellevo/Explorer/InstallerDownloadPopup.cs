/*
 * Shows a popup that tracks an installer download. Injection calls InitializeApearance, which
 * builds the panel and a close button from two id-selected factories and places them. Show fixes
 * the title and size before the base class shows the window. PerformLayout lifts the body out of
 * the window frame and hides the frame and its click blocker. SetState switches the progress
 * controls and the cancel button label to match the controller's state.
 */
using ModestTree.Dalrelor;
using ModestTree.DorriZa;
using ModestTree.Util;
using UnityEngine;
using Zenject;

namespace ModestTree.Mellevo.Explorer
{
	public class InstallerDownloadPopup : PopupBase
	{
		public View Panel;
		public IMgButton CloseButton;

		private IUiRegistry _uiRegistry;
		private IUiRegistry _closeButtonUiRegistry;

		public override IMgControl PopupBody
		{
			get { return Panel.Root; }
		}

		[Inject]
		public void InitializeApearance(
			[Inject(Id = "PopupAppearance")] IUiFactory uiFactory,
			[Inject(Id = "PopupCloseButton")] IUiFactory closeButtonUiFactory)
		{
			// The panel registry is made with no parent; the base class reaches the panel through
			// PopupBody.
			_uiRegistry = uiFactory.Create(null);
			_closeButtonUiRegistry = closeButtonUiFactory.Create(WindowTransform);

			Panel = _uiRegistry.CreateView<View>();
			Panel.Root.RectTransform.SetRect(horzAnchor: HorzAnchor.Center, horzEdge: HorzEdge.Center, offset: 0f);
			Panel.Root.RectTransform.SetRect(vertAnchor: VertAnchor.Center, vertEdge: VertEdge.Center, offset: 0f);

			CloseButton = _closeButtonUiRegistry.GetRoot<IMgButton>();
			// The offset is the negated button width minus a 10 margin, so a 40-wide button gets
			// an offset of -50.
			CloseButton.RectTransform.SetRect(
				horzAnchor: HorzAnchor.Right,
				horzEdge: HorzEdge.Right,
				offset: -CloseButton.RectTransform.rect.width - 10f);

			CloseButton.RectTransform.SetRect(
				vertAnchor: VertAnchor.Top,
				vertEdge: VertEdge.Top,
				offset: 0f);

			// Not interactable, so the slider only displays progress.
			Panel.Progressbar.interactable = false;
			Panel.ProgressbarFillImage.RectTransform
				.SetParent(Panel.ProgressbarFillArea.RectTransform);
		}

		public override void Show()
		{
			// Title and size are set before base.Show so they are in place when the window opens.
			SetTitle("Update");
			WindowWidth = 800;
			WindowHeight = 340;

			base.Show();
		}

		public override void PerformLayout(object parent, RectTransform container, Rect bounds)
		{
			base.PerformLayout(this, container, bounds);
			var view = GetPopupBaseView();

			// The body is moved up to the window's parent and stretched there, so it still shows
			// after the window frame and click blocker are deactivated.
			view.Body.RectTransform.SetParent(view.Window.RectTransform.parent);
			view.Body.RectTransform.FillToParent();
			view.Window.gameObject.SetActive(false);
			view.ClickBlocker.gameObject.SetActive(false);
		}

		public void SetState(InstallerDownloadController.ViewState state)
		{
			// The progress bar and progress panel are visible only while Downloading; the cancel
			// button stays visible in every state and reads Close once the state is Complete.
			Panel.Progressbar.gameObject.SetActive(state == InstallerDownloadController.ViewState.Downloading);
			Panel.UpdateProgressPanel.gameObject.SetActive(state == InstallerDownloadController.ViewState.Downloading);
			Panel.CancelButton.gameObject.SetActive(true);
            Panel.CancelButtonText.Text = (state == InstallerDownloadController.ViewState.Complete) ? "Close" : "Cancel";
        }

		public class View
		{
			[UiTagRoot]
			public IMgControl Root { get; protected set; }

			[UiTag("UpdateProgressPanel")]
			public IMgControl UpdateProgressPanel { get; private set; }

			[UiTag("Slider")]
			public IMgSlider Progressbar { get; private set; }

			[UiTag("FillArea")]
			public IMgImage ProgressbarFillArea { get; private set; }

			[UiTag("Fill")]
			public IMgImage ProgressbarFillImage { get; private set; }

			[UiTag("CancelButton")]
			public IMgButton CancelButton { get; private set; }

			[UiTag("CancelButtonText")]
			public IMgText CancelButtonText { get; private set; }

			[UiTag("FilePercent")]
			public IMgText FileCount { get; protected set; }

			[UiTag("SpeedAndTimeLeft")]
			public IMgText SpeedAndTimeLeft { get; protected set; }

			[UiTag("ClickBlocker")]
			public IMgControl ClickBlocker { get; protected set; }

			[UiTag("ClickBlocker")]
			public IMgImage ClickBlockerImage { get; protected set; }
		}

		public class Factory : PlaceholderFactory<InstallerDownloadPopup>
		{
		}
	}
}
