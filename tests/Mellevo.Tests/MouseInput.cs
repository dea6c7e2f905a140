using System;
using System.Linq;
using ModestTree;
using ModestTree.Dalrelor;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using Zenject;

namespace Mellevo.Tests
{
    /// <summary>
    /// The user's mouse, through the engine's input only (the input manager reads it in its
    /// frames): the pointer is placed over a control where the canvas raycast finds it, then
    /// pressed, scrolled or dragged a frame at a time. A frame is the player loop's unless the
    /// caller gives its own (a built player's, which ticks its containers). The buttons and
    /// wheel are let go, and the pointer is put back at the screen's corner (seen next frame).
    /// </summary>
    static class MouseInput
    {
        public static void Click(Component control, Action frame = null)
        {
            Click(control, MouseButtons.Left, frame);
        }

        public static void Click(Component control, MouseButtons button, Action frame = null)
        {
            Move(ScreenPoint(control), frame);
            Press(button, frame);
            Leave();
        }

        // Leaves the pointer over the control until the next frame.
        public static void Hover(Component control, Action frame = null)
        {
            Move(ScreenPoint(control), frame);
            Leave();
        }

        public static void Scroll(Component control, float delta, Action frame = null)
        {
            Move(ScreenPoint(control), frame);
            InputState.Change(Mouse.current.scroll, new Vector2(0, delta));
            Run(frame);
            InputState.Change(Mouse.current.scroll, Vector2.zero);
            Run(frame);
            Leave();
        }

        // Presses at from (a screen point), moves to to in a few steps and lets go there.
        public static void Drag(Component control, Vector2 from, Vector2 to, Action frame = null)
        {
            Move(from, frame);
            InputState.Change(Mouse.current.leftButton, 1f);
            Run(frame);
            for (var step = 1; step <= 4; step++)
            {
                Move(Vector2.Lerp(from, to, step / 4f), frame);
            }
            InputState.Change(Mouse.current.leftButton, 0f);
            Run(frame);
            Leave();
        }

        public static void Press(MouseButtons button, Action frame = null)
        {
            var control = button == MouseButtons.Right ? Mouse.current.rightButton
                : button == MouseButtons.Middle ? Mouse.current.middleButton : Mouse.current.leftButton;
            InputState.Change(control, 1f);
            Run(frame);
            InputState.Change(control, 0f);
            Run(frame);
        }

        /// <summary>
        /// The control's centre on the screen, as a root canvas raycast maps it: the screen
        /// spans the outermost canvas, the control's rect flattened into it.
        /// </summary>
        public static Vector2 ScreenPoint(Component control)
        {
            var rect = control.GetComponent<RectTransform>();
            var canvas = control.GetComponentsInParent<MgCanvas>().LastOrDefault();
            if (canvas == null)
            {
                return rect.GetWorldCornersRect().center;
            }
            var helper = canvas.CoordHelper;
            var normalized = helper.CanvasPositionToNormalizedCanvasPosition(helper.FlattenRectTransform(rect).Center);
            return new Vector2(normalized.x * Screen.width, normalized.y * Screen.height);
        }

        static void Move(Vector2 screenPoint, Action frame)
        {
            InputState.Change(Mouse.current.position, screenPoint);
            Run(frame);
        }

        static void Leave()
        {
            InputState.Change(Mouse.current.position, Vector2.zero);
        }

        static void Run(Action frame)
        {
            (frame ?? (() => PlayerLoop.RunFrame()))();
        }
    }
}
