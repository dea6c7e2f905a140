namespace ModestTree.Dalrelor
{
    // Specifies a direction of movement.
    public enum MgMoveDirection
    {
        Left,
        Up,
        Right,
        Down,

        // If the movement isn't one of the four above.
        None,
    }
}
