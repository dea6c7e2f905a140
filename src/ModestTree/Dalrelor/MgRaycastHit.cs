/*
 * Pooled record of one raycast hit on an IMgControl. It holds an optional camera context, an
 * optional canvas context, an optional world point and a parent hit. Public getters read through
 * the contexts and return null when the matching context is absent, so callers test Camera, Canvas
 * or the nullable positions before use. The constructor is private, and the nested Pool's
 * Reinitialize sets every property each time an instance is spawned.
 */
using UnityEngine;
using Zenject;

namespace ModestTree.Dalrelor
{
    public partial class MgRaycastHit
    {
        MgRaycastCameraContext _cameraContext;
        MgRaycastCanvasContext _canvasContext;

        public Camera Camera
        {
            get
            {
                return _cameraContext != null ? _cameraContext.Camera : null;
            }
        }
        MgRaycastHit()
        {

        }

        /// <summary>
        /// Returns null, not a zero vector, when there is no camera context, so a real (0,0)
        /// viewport point stays distinct.
        /// </summary>
        public Vector2?
            CameraViewportPosition
        {
            get
            {
                if (_cameraContext == null)
                {
                    return null;
                }

                return _cameraContext.ViewportPosition;
            }
        }

        public Vector3? WorldPosition
        {
            get;
            private set;
        }

        public MgCanvas Canvas
        {
            get
            {
                return _canvasContext != null ? _canvasContext.Canvas : null;
            }
        }

        public Vector2?
            CanvasPosition
        {
            get
            {
                if (_canvasContext == null)
                {
                    return null;
                }

                return _canvasContext.CanvasPosition;
            }
        }

        public Vector2?
            NormalizedCanvasPosition
        {
            get
            {
                if (_canvasContext == null)
                {
                    return null;
                }

                return _canvasContext.NormalizedCanvasPosition;
            }
        }

        public IMgControl Control
        {
            get;
            private set;
        }

        /// <summary>
        /// Stored exactly as passed to Reinitialize, so it may be null.
        /// </summary>
        internal MgRaycastHit ParentHit
        {
            get;
            private set;
        }

        /// <summary>
        /// Reinitialize overwrites every field, so a reused hit never keeps the contexts, position
        /// or parent of its last use. Control must be non-null, and the last argument is the pooled
        /// instance being filled. The hit's raycast context holds the pointer where it was hit: on
        /// its camera's screen, or on the screen for a root canvas's hit.
        /// </summary>
        public class Pool : MemoryPool<IMgControl, MgRaycastCameraContext, MgRaycastCanvasContext, Vector3?, MgRaycastHit, MgRaycastHit>
        {
            protected override void Reinitialize(IMgControl control, MgRaycastCameraContext cameraContext, MgRaycastCanvasContext canvasContext, Vector3? worldPos, MgRaycastHit parentHit, MgRaycastHit value)
            {
                Assert.IsNotNull(control);

                value.Control = control;
                value._cameraContext = cameraContext;
                value._canvasContext = canvasContext;
                value.WorldPosition = worldPos;
                value.ParentHit = parentHit;
                // The camera context wins when both are given. Its viewport point goes through
                // ViewportToScreenPoint, which drops z and needs the context's Camera to be
                // non-null. Otherwise the canvas's normalized point is scaled by the screen size:
                // (0.5,0.25) on 1920x1080 gives (960,270). With neither context the position is
                // zero.
                value.Context = new MgRaycastContext
                {
                    localPointerPosition = cameraContext != null
                        ? (Vector2)cameraContext.Camera.ViewportToScreenPoint(cameraContext.ViewportPosition)
                        : canvasContext != null ? Vector2.Scale(canvasContext.NormalizedCanvasPosition, new Vector2(Screen.width, Screen.height)) : Vector2.zero,
                };
            }
        }
    }
}
