namespace ModestTree.Dalrelor
{
    /// <summary>
    /// Info about the pointer that the input module fills in place each frame (see
    /// IMgUiInputModule.GetPointerInfo).
    /// </summary>
    public class MgPointerInfo
    {
        public MgPointerState State;

        /// <summary>
        /// The pointer's phase: None, Down while a button is held, Dragging while a drag goes on.
        /// </summary>
        public MgPointerButtonStates ButtonState;
    }
}
