using System.Collections.Generic;

namespace ModestTree.Dalrelor
{
    /// <summary>
    /// Finds the Mgui graphics that a canvas draws: the active ones beneath it.
    /// </summary>
    public static class MgGraphicRegistry
    {
        public static List<MgGraphic> GetGraphicsForCanvas(MgCanvas canvas)
        {
            var graphics = new List<MgGraphic>();
            foreach (var graphic in canvas.GetComponentsInChildren<MgGraphic>())
            {
                if (graphic.IsActive())
                    graphics.Add(graphic);
            }
            return graphics;
        }
    }
}
