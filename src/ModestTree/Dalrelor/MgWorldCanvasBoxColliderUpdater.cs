/*
 * Gives a world-space MgCanvas a flat BoxCollider matching its rect. This is what lets physics
 * raycasts, such as MgCameraRaycaster's, reach the canvas.
 */
using UnityEngine;

namespace ModestTree.Dalrelor
{
    public class MgWorldCanvasBoxColliderUpdater : IMgWorldCanvasColliderUpdater
    {
        public Collider UpdateCollider(MgCanvas canvas)
        {
            Assert.That(canvas.Canvas.renderMode == RenderMode.WorldSpace);

            // A new BoxCollider is added on every call.
            var collider = canvas.gameObject.AddComponent<BoxCollider>();
            var rectTrans = canvas.gameObject.GetComponent<RectTransform>();
            // The size is in the canvas's local units with zero thickness, so the box lies in the
            // canvas plane.
            collider.size = new Vector3(
                rectTrans.rect.width,
                rectTrans.rect.height,
                0);
            return collider;
        }
    }
}
