/*
 * Sets up a ContentWindow that fills its canvas, shows the close button and keeps both text
 * contents from catching raycasts. It also adds a BoxCollider matching the close button's rect.
 */
using UniRx;
using ModestTree.Dalrelor;
using Zenject;
using UnityEngine;

namespace ModestTree.Mellevo.Explorer
{
    public class WorldContentWindow : ContentWindow
    {
        public override void InitializeView()
        {
            base.InitializeView();

            _view.CloseButton.gameObject.SetActive(true);
            _view.SplitTextContent.raycastTarget = false;
            _view.OverlapTextContent.raycastTarget = false;

            // Sizes the root panel to the canvas's full width and height around the center;
            // _canvas must be set before InitializeView.
            _view.RootPanel.RectTransform.SetRect(HorzAnchor.Center, HorzEdge.Center, 0, _canvas.RectTransform.rect.width);
            _view.RootPanel.RectTransform.SetRect(VertAnchor.Center, VertEdge.Center, 0, _canvas.RectTransform.rect.height);

            CreateCloseButtonCollider();
        }

        void CreateCloseButtonCollider()
        {
            // Each call adds another collider, so it must run only once per button.
            var boxCollider = _view.CloseButton.gameObject.AddComponent<BoxCollider>();

            var buttonTransform = _view.CloseButton.RectTransform;

            var buttonLocals = buttonTransform.GetLocals();

            // Centre is the centre of the button's rect in its own local space, so the box sits
            // over the button wherever it is anchored.
            boxCollider.center = buttonTransform.rect.center;
            // The size comes from the button's local SizeDelta, while the centre comes from its
            // rect.
            boxCollider.size = buttonLocals.SizeDelta;
        }

        public class Factory : PlaceholderFactory<MgCanvas, Transform, WorldContentWindow>
        {
        }
    }
}
