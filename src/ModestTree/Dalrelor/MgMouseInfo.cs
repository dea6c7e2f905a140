/*
 * IsDown maps a MouseButtons value to its MgMouseButtonState flag and tests it. MgMouseInfo pairs
 * one MgMouseState snapshot with a screen delta and a wheel position given by the caller. It
 * forwards position, wheel delta, button flags and validity from that snapshot.
 */
using UnityEngine;
using Zenject;

using ModestTree.Util;

namespace ModestTree.Dalrelor
{
    public static class MgMouseButtonStateExtensions
    {
        public static bool IsDown(this MgMouseButtonState state, MouseButtons button)
        {
            switch (button)
            {
                case MouseButtons.Left:
                    return FlagHelper.IsSet(state, MgMouseButtonState.Left);
                case MouseButtons.Right:
                    return FlagHelper.IsSet(state, MgMouseButtonState.Right);
                case MouseButtons.Middle:
                    return FlagHelper.IsSet(state, MgMouseButtonState.Middle);
                default:
                    // Any MouseButtons value other than Left, Right or Middle throws.
                    throw Assert.CreateException();
            }
        }
    }

    public class MgMouseInfo
    {
        /// <summary>
        /// MgMouseState is a struct, so this field holds its own copy of the snapshot passed in.
        /// </summary>
        readonly MgMouseState _state;

        public MgMouseInfo(
            MgMouseState state,
            Vector2 screenDelta,
            Vector2 wheelPosition)
        {
            _state = state;
            ScreenDelta = screenDelta;
            WheelPosition = wheelPosition;
        }

        /// <summary>
        /// Supplied by the constructor rather than derived from the snapshot, which holds only an
        /// absolute position.
        /// </summary>
        public Vector2 ScreenDelta
        {
            get; private set;
        }

        /// <summary>
        /// Comes from the constructor, while WheelDelta below comes from the snapshot; the two are
        /// stored separately.
        /// </summary>
        public Vector2 WheelPosition
        {
            get; private set;
        }

        public Vector2 WheelDelta
        {
            get { return _state.WheelDelta; }
        }

        public Vector2 ScreenPosition
        {
            get { return _state.ScreenPosition; }
        }

        public MgMouseButtonState ButtonState
        {
            get { return _state.ButtonState; }
        }

        // See IsPositionValid in MgMouseState
        public bool IsPositionValid
        {
            get { return _state.IsPositionValid; }
        }
    }
}
