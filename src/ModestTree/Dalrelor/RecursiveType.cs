/*
 * Five kinds, with None as zero: a graphic and three kinds of canvas.
 */
namespace ModestTree.Dalrelor
{
    public enum RecursiveType
    {
        None = 0,
        Graphic = 1,
        ScreenSpaceCanvas = 2,
        WorldSpaceCanvas = 3,
        VrMenuCanvas = 4,
    }
}
