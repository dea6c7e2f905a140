/*
 * Declares three input sources. One reports continuous movement speeds per axis, one reports
 * pressed movement keys and mouse state, and one raises an event with a mouse wheel amount.
 */
using System;
using UnityEngine;

namespace ModestTree.Util
{
    public interface IInputProvider
    {
        float UpDownSpeed { get; }
        float ForwardBackSpeed { get; }
        float RightLeftSpeed { get; }

        Vector2 GetMouseDelta();
        Vector2 GetMouseScrollDelta();
    }

    public interface IKeyInputProvider
    {
        bool StrafingLeft { get; }
        bool StrafingRight { get; }
        bool MovingForward { get; }
        bool MovingBack { get; }
        bool MovingUp { get; }
        bool MovingDown { get; }
        bool MultiplySpeed { get; }

        bool RightMouseDown { get; }

        Vector2 GetMouseDelta();
        Vector2 GetMouseScrollDelta();
    }

    public interface IMouseWheelInputProvider
    {
        event Action<float> MouseWheelTriggered;
    }
}
