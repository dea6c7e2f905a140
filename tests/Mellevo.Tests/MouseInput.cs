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
            try
            {
                Move(ScreenPoint(control), frame);
                Press(button, frame);
            }
            finally
            {
                Leave();
            }
        }

        // Leaves the pointer over the control until the next frame.
        public static void Hover(Component control, Action frame = null)
        {
            try
            {
                Move(ScreenPoint(control), frame);
            }
            finally
            {
                Leave();
            }
        }

        public static void Scroll(Component control, float delta, Action frame = null)
        {
            try
            {
                Move(ScreenPoint(control), frame);
                InputState.Change(Mouse.current.scroll, new Vector2(0, delta));
                Run(frame);
                InputState.Change(Mouse.current.scroll, Vector2.zero);
                Run(frame);
            }
            finally
            {
                Leave();
            }
        }

        // Clicks at a screen point (over a part in the view, which has no rect of its own).
        public static void Click(Vector2 screenPoint, MouseButtons button, Action frame = null)
        {
            try
            {
                Move(screenPoint, frame);
                Press(button, frame);
            }
            finally
            {
                Leave();
            }
        }

        // Presses at from (a screen point, over the control dragged), moves to to in a few steps
        // and lets go there.
        public static void Drag(Component control, Vector2 from, Vector2 to, Action frame = null, MouseButtons button = MouseButtons.Left)
        {
            var pressed = ButtonOf(button);
            try
            {
                Move(from, frame);
                InputState.Change(pressed, 1f);
                Run(frame);
                for (var step = 1; step <= 4; step++)
                {
                    Move(Vector2.Lerp(from, to, step / 4f), frame);
                }
                InputState.Change(pressed, 0f);
                Run(frame);
            }
            finally
            {
                Leave();
            }
        }

        public static void Press(MouseButtons button, Action frame = null)
        {
            var control = ButtonOf(button);
            InputState.Change(control, 1f);
            try
            {
                Run(frame);
            }
            finally
            {
                InputState.Change(control, 0f);
            }
            Run(frame);
        }

        /// <summary>
        /// A screen on a canvas that spans the screen, with the canvas's raycaster, as a scene
        /// lays them out (the art, which is not here); destroying its parent ends both. Given
        /// another screen, the new one is put on its canvas, in front.
        /// </summary>
        public static RectTransform OnCanvas(DiContainer container, string name, RectTransform beside = null)
        {
            var canvas = beside != null ? beside.parent : null;
            if (canvas == null)
            {
                var mgCanvas = container.InstantiateComponentOnNewGameObject<MgCanvas>(name + "Canvas");
                OverScreen(container, mgCanvas);
                canvas = mgCanvas.transform;
            }
            var screen = new GameObject(name, typeof(RectTransform)).GetComponent<RectTransform>();
            screen.SetParent(canvas, false);
            screen.anchorMin = Vector2.zero;
            screen.anchorMax = Vector2.one;
            screen.sizeDelta = Vector2.zero;
            return screen;
        }

        /// <summary>
        /// The canvas as a scene lays it over the screen, with the raycaster its prefab carries
        /// unless it has one (the art, which is not here).
        /// </summary>
        public static void OverScreen(DiContainer container, MgCanvas canvas)
        {
            canvas.RectTransform.sizeDelta = new Vector2(Screen.width, Screen.height);
            if (!canvas.TryGetComponent<MgCanvasRaycaster>(out _))
            {
                container.InstantiateComponent<MgCanvasRaycaster>(canvas.gameObject);
            }
        }

        /// <summary>
        /// The shipped layouts are the plainest, each control the screen's size and stacked, and a
        /// prefab's placeholder control draws nothing: the control is given its place over its
        /// parent, in front (its screen too), and an image, as the art would have it (its
        /// placeholder parents on a plain transform a RectTransform, as UI art's parts have).
        /// </summary>
        public static void Front(Component control)
        {
            for (var t = control.transform.parent; t != null && !t.TryGetComponent<Canvas>(out _); t = t.parent)
            {
                if (!(t is RectTransform))
                {
                    t = t.gameObject.AddComponent<RectTransform>();
                }
            }
            if (!control.TryGetComponent<UnityEngine.UI.Graphic>(out _))
            {
                control.gameObject.AddComponent<MgImage>();
            }
            var place = (RectTransform)control.transform;
            place.anchorMin = Vector2.zero;
            place.anchorMax = Vector2.one;
            place.pivot = new Vector2(0.5f, 0.5f);
            place.sizeDelta = Vector2.zero;
            place.anchoredPosition = Vector2.zero;
            for (var t = control.transform; t.parent != null && !t.TryGetComponent<Canvas>(out _); t = t.parent)
            {
                t.SetAsLastSibling();
            }
        }

        /// <summary>
        /// The centre of the part of the control on the screen, as a root canvas raycast maps
        /// it: the screen spans the outermost canvas, the control's rect flattened into it.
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
            var flat = helper.FlattenRectTransform(rect);
            var size = canvas.RectTransform.rect.size;
            var shown = Rect.MinMaxRect(Mathf.Max(flat.Left, 0), Mathf.Max(flat.Bottom, 0), Mathf.Min(flat.Right, size.x), Mathf.Min(flat.Top, size.y));
            var normalized = helper.CanvasPositionToNormalizedCanvasPosition(shown.center);
            return new Vector2(normalized.x * Screen.width, normalized.y * Screen.height);
        }

        static UnityEngine.InputSystem.Controls.ButtonControl ButtonOf(MouseButtons button)
        {
            return button == MouseButtons.Right ? Mouse.current.rightButton
                : button == MouseButtons.Middle ? Mouse.current.middleButton : Mouse.current.leftButton;
        }

        static void Move(Vector2 screenPoint, Action frame)
        {
            InputState.Change(Mouse.current.position, screenPoint);
            Run(frame);
        }

        // The buttons and wheel let go, the pointer back at the corner.
        static void Leave()
        {
            InputState.Change(Mouse.current.leftButton, 0f);
            InputState.Change(Mouse.current.rightButton, 0f);
            InputState.Change(Mouse.current.middleButton, 0f);
            InputState.Change(Mouse.current.scroll, Vector2.zero);
            InputState.Change(Mouse.current.position, Vector2.zero);
        }

        static void Run(Action frame)
        {
            (frame ?? (() => PlayerLoop.RunFrame()))();
        }
    }

    /// <summary>
    /// The user's keyboard, through the engine's input only: each character's key (Shift held a
    /// frame first for a capital or a shifted sign) is pressed for a frame and let go the next, as
    /// the input manager reads keys in its frames; '\b' is Backspace, '\n' Return, '\t' Tab.
    /// </summary>
    static class KeyboardInput
    {
        const string Signs = "`-=[]\\;',./", ShiftedSigns = "~_+{}|:\"<>?", ShiftedDigits = ")!@#$%^&*(";
        static readonly KeyCode[] SignKeys = { KeyCode.BackQuote, KeyCode.Minus, KeyCode.Equals, KeyCode.LeftBracket, KeyCode.RightBracket,
            KeyCode.Backslash, KeyCode.Semicolon, KeyCode.Quote, KeyCode.Comma, KeyCode.Period, KeyCode.Slash };

        public static void Type(string text, Action frame = null)
        {
            var run = frame ?? (() => PlayerLoop.RunFrame());
            foreach (var c in text)
            {
                var shift = char.IsUpper(c) || ShiftedSigns.IndexOf(c) >= 0 || ShiftedDigits.IndexOf(c) >= 0;
                var key = char.IsLetter(c) ? KeyCode.A + (char.ToLower(c) - 'a')
                    : char.IsDigit(c) ? KeyCode.Alpha0 + (c - '0')
                    : ShiftedDigits.IndexOf(c) >= 0 ? KeyCode.Alpha0 + ShiftedDigits.IndexOf(c)
                    : c == ' ' ? KeyCode.Space : c == '\n' ? KeyCode.Return : c == '\b' ? KeyCode.Backspace : c == '\t' ? KeyCode.Tab
                    : SignKeys[Math.Max(Signs.IndexOf(c), ShiftedSigns.IndexOf(c))];
                try
                {
                    if (shift)
                    {
                        UnityEngine.Input.SetKey(KeyCode.LeftShift, true);
                        run();
                    }
                    UnityEngine.Input.SetKey(key, true);
                    run();
                }
                finally
                {
                    UnityEngine.Input.SetKey(key, false);
                    UnityEngine.Input.SetKey(KeyCode.LeftShift, false);
                }
                run();
            }
        }
    }
}
