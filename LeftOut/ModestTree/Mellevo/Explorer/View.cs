/*
 * Wraps a QR scanner view in a popup: InitializeApearance builds the body from the popup
 * appearance factory, then creates a close button inside the window and pins it to the top right.
 * Show sets the title, clears the target image and shows the starting text before the base popup
 * shows.
 */
using ModestTree.Dalrelor;
using ModestTree.DorriZa;
using ModestTree.Util;
using UnityEngine;
using Zenject;

namespace ModestTree.Mellevo.Explorer
{
    public class QrScannerPopup : PopupBase
    {
        public View Panel;

        public IMgButton CloseButton;

        public override IMgControl PopupBody
        {
            get { return Panel.Root; }
        }

        public override string Title
        {
            get { return "QR Scanner"; }
        }

        private IUiRegistry _uiRegistry;
        private IUiRegistry _closeButtonUiRegistry;

        [Inject]
        public void InitializeApearance([Inject(Id = "PopupAppearance")] IUiFactory uiFactory, [Inject(Id = "PopupCloseButton")] IUiFactory closeButtonUiFactory)
        {
            _uiRegistry = uiFactory.Create(null);
            _closeButtonUiRegistry = closeButtonUiFactory.Create(WindowTransform);
            Panel = _uiRegistry.CreateView<View>();
            CloseButton = _closeButtonUiRegistry.GetRoot<IMgButton>();

            // The horizontal offset is the negative button width minus 10, so a 40-wide button
            // gives -50.
            CloseButton.RectTransform.SetRect(HorzAnchor.Right, HorzEdge.Right, -CloseButton.RectTransform.rect.width - 10);
            CloseButton.RectTransform.SetRect(VertAnchor.Top, VertEdge.Top, 0);
        }

        public override void Show()
        {
            SetTitle(Title);
            // Color.clear makes the target image fully transparent on every show.
            Panel.TargetImage.Color = Color.clear;
            Panel.StartingText.gameObject.SetActive(true);
            base.Show();
        }

        public class View
        {
            [UiTagRoot] public IMgControl Root { get; private set; }

            [UiTag("Image")] public IMgControl RenderImagePanel { get; private set; }

            [UiTag("Target")] public IMgImage TargetImage { get; private set; }

            [UiTag("CancelScanButton")] public IMgButton CancelButton { get; private set; }

            [UiTag("StartingText")] public IMgText StartingText { get; private set; }

            /// <summary>
            /// Not bound by tag: each read goes through GetOrAddComp for an MgRawImage on the Image
            /// panel.
            /// </summary>
            public IMgRawImage RenderImage
            {
                get { return RenderImagePanel.GetOrAddComp<MgRawImage>(); }
            }
        }

        public class Factory : PlaceholderFactory<QrScannerPopup>
        {
        }
    }
}
