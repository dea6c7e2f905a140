/*
 * Immutable record of where a raycast met an MgCanvas: the canvas, which the constructor asserts
 * is non-null, the position on it, and that position normalized. MgRaycastHit's pool scales
 * NormalizedCanvasPosition by the screen size to get a pointer position.
 */
using UnityEngine;

namespace ModestTree.Dalrelor
{
    public class MgRaycastCanvasContext
    {
        public MgRaycastCanvasContext(
            MgCanvas canvas,
            Vector2 canvasPosition,
            Vector2 normalizedCanvasPosition)
        {
            Assert.IsNotNull(canvas);

            this.Canvas = canvas;
            this.CanvasPosition = canvasPosition;
            this.NormalizedCanvasPosition = normalizedCanvasPosition;
        }

        public MgCanvas Canvas
        {
            get;
            private set;
        }

        public Vector2 CanvasPosition
        {
            get;
            private set;
        }

        public Vector2 NormalizedCanvasPosition
        {
            get;
            private set;
        }
    }
}
