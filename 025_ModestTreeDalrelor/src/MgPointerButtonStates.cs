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
    }
}
