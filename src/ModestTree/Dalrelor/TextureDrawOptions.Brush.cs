/*
 * Adds brush settings to the partial options type: tool, round or shape-file head, head size and a
 * single-colour flag.
 */
namespace ModestTree.Dalrelor
{
    public partial class TextureDrawOptions
    {
        public enum BrushHeadType
        {
            Round,
            Shape
        }
        public ImageLayer.DrawTool DrawTool;
        public BrushHeadType BrushHead;
        public int BrushWidthSize;
        public int BrushHeightSize;
        public bool BrushHeadIsSingleColor;
        public string ShapeHeadFilename;
    }
}
