namespace ModestTree.Dalrelor
{
    // Which modifier keys are being held down.
    public struct MgKeyModifiers
    {
        /// <summary>
        /// A plain struct, so each copy holds its own snapshot of the modifier keys.
        /// </summary>
        public bool IsAltDown;
        public bool IsControlDown;
        public bool IsShiftDown;
        public bool IsCapsLockOn;
    }
}
