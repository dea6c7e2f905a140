/*
 * Immutable snapshot of the mouse for one read: screen position, wheel delta, pressed-button flags
 * and whether the position is valid.
 */
using UnityEngine;

namespace ModestTree.Dalrelor
{
    public struct MgMouseState
    {
        public MgMouseState(
            Vector2 screenPosition,
            Vector2 wheelDelta,
            MgMouseButtonState buttonState,
            bool isPositionValid)
        {
            ScreenPosition = screenPosition;
            WheelDelta = wheelDelta;
            ButtonState = buttonState;
            // The setters are private, so the values are fixed from here on; a default instance
            // has every field zero or false.
            IsPositionValid = isPositionValid;
        }

        public Vector2 ScreenPosition
        {
            get; private set;
        }

        public Vector2 WheelDelta
        {
            get; private set;
        }

        public MgMouseButtonState ButtonState
        {
            get; private set;
        }

        // False when the position lies outside the screen
        public bool IsPositionValid
        {
            get; private set;
        }
    }
}
