using UnityEngine;
using UnityEngine.InputSystem.EnhancedTouch;
using Touch = UnityEngine.InputSystem.EnhancedTouch.Touch;

namespace ModestTree.Dalrelor.Input
{
    /// <summary>
    /// A touch analog to UnityEngine.Touch
    ///
    /// Note that on most if not all devices identifiers rotate
    /// which prevent from assuming touch differentiation.
    /// 
    /// Use fingerId's / touchId's to identify specific touches.
    /// </summary>
    public struct MtTouch
    {
        public Vector2 position { get; private set; }
        public Vector2 deltaPosition { get; private set; }
        public MtTouchPhase phase { get; private set; }
        public int touchId { get; private set; }

        /// <summary>
        /// Takes a snapshot, so the fields do not follow later changes to the source touch. The
        /// phase conversion depends on the enum match that MtInput asserts.
        /// </summary>
        internal MtTouch(Touch source)
        {
            position = source.screenPosition;
            deltaPosition = source.delta;
            phase = source.phase.ToMgui();
            
            // Using source.touchId, while the correct value for Touch.touchId,
            // does not match the output for Touch.fingerId.
            
            touchId = source.touchId;
        }
    }
}
