namespace ModestTree.Dalrelor
{
    /// <summary>
    /// Info about the pointer that the input module fills in place each frame (see
    /// IMgUiInputModule.GetPointerInfo).
    /// </summary>
    public class MgPointerInfo
    {
        public MgPointerState State;
    }
}
