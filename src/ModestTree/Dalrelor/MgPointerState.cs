using UnityEngine;

namespace ModestTree.Dalrelor
{
    /// <summary>
    /// One reading of a pointer (mouse or finger): where it is, how far the wheel turned and which
    /// buttons are held.
    /// </summary>
    public struct MgPointerState
    {
        public MgPointerState(
            Vector2 screenPosition,
            Vector2 scrollDelta,
            MgPointerButtonStates buttonStates,
            bool isPositionValid)
        {
            ScreenPosition = screenPosition;
            ScrollDelta = scrollDelta;
            ButtonStates = buttonStates;
            IsPositionValid = isPositionValid;
        }

        public Vector2 ScreenPosition
        {
            get; private set;
        }

        public Vector2 ScrollDelta
        {
            get; private set;
        }

        public MgPointerButtonStates ButtonStates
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
