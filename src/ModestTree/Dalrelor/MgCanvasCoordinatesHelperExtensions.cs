namespace ModestTree.Dalrelor
{
    public static class MgCanvasCoordinatesHelperExtensions
    {
        /// <summary>
        /// The element's rect flattened on the canvas it is drawn on, the closest MgCanvas above it.
        /// </summary>
        public static FlatRectTransform CalculateFlatRectTransform(this IMgElement element)
        {
            var canvas = element.transform.GetComponentInParent<MgCanvas>();
            return canvas.CoordHelper.FlattenRectTransform(element.RectTransform);
        }
    }
}
