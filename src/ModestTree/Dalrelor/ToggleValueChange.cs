/*
 * One toggle change; a default instance reads Unchecked, off and not user-modified.
 */
namespace ModestTree.Dalrelor
{
    public struct ToggleValueChange
    {
        public MgToggleStates State;
        public bool IsOn;
        public bool UserModified;
    }
}
