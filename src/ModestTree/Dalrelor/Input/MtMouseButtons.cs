namespace ModestTree.Dalrelor.Input
{
    /// <summary>
    /// Mgui's representation of mouse buttons
    /// 
    /// This exists to avoid conflicting with other libraries
    /// that also have a representation for mouse buttons (e.g. UnityInput, Unity).
    /// </summary>
    public enum MtMouseButtons
    {
        // For when a mouse button wasn't provided, but was required.
        None,
        /// <summary>
        /// None comes first, so default values read as None. MtInput queries throw on it when a
        /// mouse is present.
        /// </summary>
        Left,
        Right,
        Middle,
    }
}
