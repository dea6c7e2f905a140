using System.Collections.Generic;
using UnityEngine.UI;

namespace ModestTree.Dalrelor
{
    /// <summary>
    /// Finds the graphics that a canvas draws: the active ones beneath it, the engine's (an
    /// MgImage, an MgText) as well as MgGraphics.
    /// </summary>
    public static class MgGraphicRegistry
    {
        public static List<Graphic> GetGraphicsForCanvas(MgCanvas canvas)
        {
            var graphics = new List<Graphic>();
            foreach (var graphic in canvas.GetComponentsInChildren<Graphic>())
            {
                if (graphic.IsActive())
                    graphics.Add(graphic);
            }
            return graphics;
        }
    }
}
