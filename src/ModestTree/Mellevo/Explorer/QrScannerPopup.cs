/*
 * Popup for a QR scanner screen. It creates its body through the popup appearance factory and adds
 * a close button placed beside the window, and both the body's cancel button and the close button
 * raise OnCancelSubject. Each Show sets the title, makes the target image transparent and shows
 * the starting text before displaying the popup. The nested View maps tagged controls to
 * properties, and RenderImage returns an MgRawImage component from the image panel through
 * GetOrAddComp.
 */
using System;
using ModestTree.Dalrelor;
using ModestTree.Util;
using UniRx;
using UnityEngine;
using Zenject;
using ModestTree.DorriZa;
using ModestTree;

namespace ModestTree.Mellevo.Explorer
{
    public class QrScannerPopup : PopupWithKeyActions
    {
        public readonly Subject OnCancelSubject = new Subject();

        public View Panel;
        public IMgButton CloseButton;

        IUiRegistry _uiRegistry;
        IUiRegistry _closeButtonUiRegistry;

        public override IMgControl PopupBody
        {
            get { return Panel.Root; }
        }

        public override string Title => "QR Scanner";

        [Inject]
        public void InitializeApearance(
            [Inject(Id = "PopupAppearance")]
            IUiFactory uiFactory,
            [Inject(Id = "PopupCloseButton")]
            IUiFactory closeButtonUiFactory)
        {
            // The body registry is created with a null parent, while the close button registry is
            // placed under WindowTransform.
            _uiRegistry = uiFactory.Create(null);
            _closeButtonUiRegistry = closeButtonUiFactory.Create(WindowTransform);

            Panel = _uiRegistry.CreateView<View>();

            CloseButton = _closeButtonUiRegistry.GetRoot<IMgButton>();
            CloseButton.RectTransform.SetRect(HorzAnchor.Right, HorzEdge.Left, -CloseButton.RectTransform.rect.width - CloseConfirmationPopup.DEFAULT_VALUE_OFFSET_FROM_POPUP);
            CloseButton.RectTransform.SetRect(VertAnchor.Top, VertEdge.Top, 0.0f);

            Panel.CancelButton.Events.ControlPress.Subscribe(OnCancel).AddTo(this);
            CloseButton.Events.ControlPress.Subscribe(OnCancel).AddTo(this);

            // Only the escape flag is set here, while ProjectDownloadPopup also sets
            // _closeOnSubmit.
            _closeOnEscape = true;
        }

        public override void Show()
        {
            SetTitle(Title);
            Panel.TargetImage.Color = Color.clear;
            Panel.StartingText.gameObject.SetActive(true);
            base.Show();
        }

        protected override void OnCancel()
        {
            OnCancelSubject.OnNext(Unit.Default);
        }

        public class Factory : PlaceholderFactory<QrScannerPopup>
        {
        }

        public class View
        {
            [UiTagRoot]
            public IMgControl Root { get; private set; }

            [UiTag("Image")]
            public IMgControl RenderImagePanel { get; private set; }

            [UiTag("Target")]
            public IMgImage TargetImage { get; private set; }

            [UiTag("CancelScanButton")]
            public IMgButton CancelButton { get; private set; }

            [UiTag("StartingText")]
            public IMgText StartingText { get; private set; }

            public IMgRawImage RenderImage
            {
                get { return RenderImagePanel.GetOrAddComp<MgRawImage>(); }
            }
        }
    }
}
