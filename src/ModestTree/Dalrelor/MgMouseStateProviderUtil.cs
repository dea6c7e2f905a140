namespace ModestTree.Dalrelor
{
    /// <summary>
    /// Reads the engine's mouse for pointer state providers.
    /// </summary>
    public static class MgMouseStateProviderUtil
    {
        /// <summary>
        /// The mouse buttons held now as flags: left, right and middle (ids 0, 1 and 2).
        /// </summary>
        public static MgPointerButtonStates GetButtonStateFlags()
        {
            var flags = MgPointerButtonStates.None;

            for (int id = 0; id < 3; id++)
            {
                if (UnityEngine.Input.GetMouseButton(id))
                {
                    flags |= (MgPointerButtonStates)(1 << id);
                }
            }

            return flags;
        }
    }
}
