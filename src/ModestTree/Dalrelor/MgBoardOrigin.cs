namespace ModestTree.Dalrelor
{
    /// <summary>
    /// The point of an MgBoard that item positions are measured from.
    /// </summary>
    public enum MgBoardOrigin
    {
        TopLeft,
        TopCenter,
        TopRight,
        MiddleLeft,
        MiddleCenter,
        MiddleRight,
        BottomLeft,
        BottomCenter,
        BottomRight,
    }
}
