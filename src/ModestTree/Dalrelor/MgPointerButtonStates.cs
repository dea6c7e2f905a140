namespace ModestTree.Dalrelor
{
    [System.Flags]
    public enum MgPointerButtonStates
    {
        /// <summary>
        /// Flags enum: Left, Right and Middle share the values of Button1, Button2 and Button3, so
        /// either name tests the same bit.
        /// </summary>
        None = 0,
        Button1 = 1,
        Button2 = 2,
        Button3 = 4,
        Left = 1,
        Right = 2,
        Middle = 4,
        LeftButton = 1,
        RightButton = 2,
        /// <summary>
        /// The pointer's phase, as MgPointerInfo.ButtonState gives it: a button is held, or a drag
        /// goes on.
        /// </summary>
        Down = 8,
        Dragging = 16,
    }
}
