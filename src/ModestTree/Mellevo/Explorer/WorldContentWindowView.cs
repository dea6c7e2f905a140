/*
 * Prepares a content window for world display: it shows the close button, moves the content under
 * the background while keeping its world position, sizes the root panel from the canvas rect and
 * creates the close button's collider.
 */
using ModestTree.Dalrelor;
using UnityEngine;

namespace ModestTree.Mellevo.Explorer
{
    public abstract class WorldContentWindowView : ContentWindowView
    {
        public override void InitializeView()
        {
            base.InitializeView();
            CloseButton.gameObject.SetActive(true);
            Content.RectTransform.SetParent(Background.RectTransform, true);
            
            RootPanel.RectTransform.SetRect(HorzAnchor.Stretch, HorzEdge.Center, 0, _canvas.RectTransform.rect.width);
            RootPanel.RectTransform.SetRect(VertAnchor.Stretch, VertEdge.Middle, 0, _canvas.RectTransform.rect.height);
            
            CreateCloseButtonCollider();
        }
    }
}
