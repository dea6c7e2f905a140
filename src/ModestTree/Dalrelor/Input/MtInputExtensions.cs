using UnityEngine.InputSystem;

namespace ModestTree.Dalrelor.Input
{
    public static class MtInputExtensions
    {
        // MtInput asserts that MtTouchPhase and UnityEngine.InputSystem.TouchPhase are equivalent.
        
        public static MtTouchPhase ToMgui(this TouchPhase source)
        {
            // Converts by integer value, so both enums must keep the same members in the same
            // order.
            return (MtTouchPhase) source;
        }
    }
}
