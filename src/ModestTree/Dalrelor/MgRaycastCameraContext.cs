/*
 * Immutable record of the camera and the 0..1 viewport position a raycast passes through. The
 * constructor asserts a non-null camera and both coordinates within 0..1 inclusive, so callers
 * bounds-check before building it.
 */
using UnityEngine;
namespace ModestTree.Dalrelor
{
    public class MgRaycastCameraContext
    {
        public MgRaycastCameraContext(Camera camera, Vector2 viewportPosition)
        {
            Assert.IsNotNull(camera);
            Assert.That(viewportPosition.x >= 0 && viewportPosition.x <= 1f);
            Assert.That(viewportPosition.y >= 0 && viewportPosition.y <= 1f);

            Camera = camera;
            ViewportPosition = viewportPosition;
        }

        public Camera Camera
        {
            get;
            private set;

        }
        public Vector2 ViewportPosition
        {
            get;
            private set;

        }
    }
}
