namespace ModestTree.Dalrelor
{
    // Which mouse buttons are currently being held down.
    public enum MgMouseButtonState
    {
        None = 0,

        /// <summary>
        /// Bit flags, so several buttons combine with OR, for example Left | Right is 3.
        /// </summary>
        Left = 1 << 0,
        Right = 1 << 1,
        Middle = 1 << 2,
    }
}
