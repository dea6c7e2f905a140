/*
 * Control wrapper around the MgViewportGraphic on the same object. It forwards the viewport size,
 * the size stream and the camera to that graphic. It passes raycasts on to a sub-raycaster found
 * on the assigned camera's object. Enabling or disabling the control also enables or disables the
 * graphic.
 */
using System.Collections.Generic;
using ModestTree.Dalrelor.Internal;
using ModestTree.Util;
using UnityEngine;

namespace ModestTree.Dalrelor
{
    [AddComponentMenu("MGUI/Mg Viewport", 12), RequireComponent(typeof(MgViewportGraphic))]
    public class MgViewport : MgControl, IMgViewport, ISubRaycaster
    {
        MgViewportGraphic _viewportGraphic;

        /// <summary>
        /// Fetched on first use and then cached; RequireComponent makes sure the component is
        /// present.
        /// </summary>
        public MgViewportGraphic ViewportGraphic => _viewportGraphic ?? (_viewportGraphic = this.GetComp<MgViewportGraphic>());

        public IntVector2 ViewportSize => ViewportGraphic.ViewportSize;

        public UniRx.IObservableRx<IntVector2> ViewportSizeStream => ViewportGraphic.ViewportSizeStream;

        public Camera ViewportCamera
        {
            get { return ViewportGraphic.ViewportCamera; }
            set
            {
                ViewportGraphic.ViewportCamera = value;
                // Uses the cached field, which the ViewportGraphic read above has just filled, to
                // match the graphic's enabled state to this control's.
                _viewportGraphic.enabled = enabled;
            }
        }

        /// <summary>
        /// Forwards the hit into the camera's own raycaster, if any, keeping the caller's parent
        /// hit (this viewport's) so the camera's hits bubble out through this panel.
        /// </summary>
        public void Raycast(
            Vector2 viewportPos, Vector3? worldPos,
            MgRaycastCanvasContext canvasContext,
            MgRaycastCameraContext cameraContext,
            MgRaycastHit parentHit, List<MgRaycastHit> buffer)
        {
            // With no camera, or no ISubRaycaster on the camera's object, nothing is added to the
            // buffer.
            var subRaycaster = ViewportCamera != null ? ViewportCamera.GetComponent<ISubRaycaster>() : null;
            subRaycaster?.Raycast(viewportPos, worldPos, canvasContext, cameraContext, parentHit, buffer);
        }

        protected override void OnEnable()
        {
            // The null check skips the graphic until it has been fetched once, so enabling or
            // disabling before first access leaves it unchanged.
            if (_viewportGraphic != null)
            {
                _viewportGraphic.enabled = true;
            }

            base.OnEnable();
        }

        protected override void OnDisable()
        {
            if (_viewportGraphic != null)
            {
                _viewportGraphic.enabled = false;
            }

            base.OnDisable();
        }
    }
}
