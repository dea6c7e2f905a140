// Stand-in of the input system package: a keyboard and a mouse are present with no key or button
// held; no touchscreen or other device is; actions are kept and fire only when invoked.
using System;
using System.Collections.Generic;

namespace UnityEngine.InputSystem
{
    public enum Key
    {
        None = 0,
        LeftBracket = 1,
        RightBracket = 2,
        Backspace = 3,
        Tab = 4,
        Enter = 5,
        Pause = 6,
        Escape = 7,
        Space = 8,
        Quote = 9,
        Comma = 10,
        Minus = 11,
        Period = 12,
        Slash = 13,
        Digit0 = 14,
        Digit1 = 15,
        Digit2 = 16,
        Digit3 = 17,
        Digit4 = 18,
        Digit5 = 19,
        Digit6 = 20,
        Digit7 = 21,
        Digit8 = 22,
        Digit9 = 23,
        Semicolon = 24,
        Equals = 25,
        Backslash = 26,
        A = 27,
        B = 28,
        C = 29,
        D = 30,
        E = 31,
        F = 32,
        G = 33,
        H = 34,
        I = 35,
        J = 36,
        K = 37,
        L = 38,
        M = 39,
        N = 40,
        O = 41,
        P = 42,
        Q = 43,
        R = 44,
        S = 45,
        T = 46,
        U = 47,
        V = 48,
        W = 49,
        X = 50,
        Y = 51,
        Z = 52,
        Delete = 53,
        Numpad0 = 54,
        Numpad1 = 55,
        Numpad2 = 56,
        Numpad3 = 57,
        Numpad4 = 58,
        Numpad5 = 59,
        Numpad6 = 60,
        Numpad7 = 61,
        Numpad8 = 62,
        Numpad9 = 63,
        NumpadPeriod = 64,
        NumpadDivide = 65,
        NumpadMultiply = 66,
        NumpadMinus = 67,
        NumpadPlus = 68,
        NumpadEnter = 69,
        NumpadEquals = 70,
        UpArrow = 71,
        DownArrow = 72,
        RightArrow = 73,
        LeftArrow = 74,
        Insert = 75,
        Home = 76,
        End = 77,
        PageUp = 78,
        PageDown = 79,
        F1 = 80,
        F2 = 81,
        F3 = 82,
        F4 = 83,
        F5 = 84,
        F6 = 85,
        F7 = 86,
        F8 = 87,
        F9 = 88,
        F10 = 89,
        F11 = 90,
        F12 = 91,
        NumLock = 92,
        CapsLock = 93,
        ScrollLock = 94,
        RightShift = 95,
        LeftShift = 96,
        RightCtrl = 97,
        LeftCtrl = 98,
        RightAlt = 99,
        LeftAlt = 100,
        RightMeta = 101,
        LeftMeta = 102,
        LeftWindows = LeftMeta,
        RightWindows = RightMeta,
        AltGr = 103,
        PrintScreen = 104,
        ContextMenu = 105
    }

    public enum TouchPhase { None, Began, Moved, Ended, Canceled, Stationary }

    public enum InputDeviceChange { Added, Removed, Disconnected, Reconnected, Enabled, Disabled, UsageChanged, ConfigurationChanged, SoftReset, HardReset }

    public abstract class InputControl
    {
        public string name { get; internal set; }
        public InputDevice device { get; internal set; }
    }

    public abstract class InputControl<TValue> : InputControl where TValue : struct
    {
        internal TValue Value;

        public TValue ReadValue() => Value;
    }

    public class InputDevice : InputControl
    {
        public string displayName => name;
        public bool added => true;
    }

    public class Keyboard : InputDevice
    {
        readonly Dictionary<Key, Controls.KeyControl> m_Keys = new Dictionary<Key, Controls.KeyControl>();

        public static Keyboard current { get; } = new Keyboard { name = "Keyboard" };

        public Controls.KeyControl this[Key key]
        {
            get
            {
                if (!m_Keys.TryGetValue(key, out var control))
                    m_Keys[key] = control = new Controls.KeyControl { name = key.ToString(), device = this, keyCode = key };
                return control;
            }
        }
    }

    public class Mouse : InputDevice
    {
        public static Mouse current { get; } = new Mouse { name = "Mouse" };

        public Mouse()
        {
            leftButton = new Controls.ButtonControl { name = "leftButton", device = this };
            rightButton = new Controls.ButtonControl { name = "rightButton", device = this };
            middleButton = new Controls.ButtonControl { name = "middleButton", device = this };
            position = new Controls.Vector2Control { name = "position", device = this };
            delta = new Controls.Vector2Control { name = "delta", device = this };
            scroll = new Controls.Vector2Control { name = "scroll", device = this };
        }

        public Controls.ButtonControl leftButton { get; }
        public Controls.ButtonControl rightButton { get; }
        public Controls.ButtonControl middleButton { get; }
        public Controls.Vector2Control position { get; }
        public Controls.Vector2Control delta { get; }
        public Controls.Vector2Control scroll { get; }
    }

    /// <summary>No touchscreen is present.</summary>
    public class Touchscreen : InputDevice
    {
        public static Touchscreen current => null;
    }

    public static class InputSystem
    {
        /// <summary>
        /// Never raised in this stub; Unity's input system raises it when a device is added,
        /// removed or changes.
        /// </summary>
        public static event Action<InputDevice, InputDeviceChange> onDeviceChange;
    }

    public sealed class InputAction
    {
        public struct CallbackContext
        {
            internal InputAction Action;
            internal object Value;

            public InputAction action => Action;
            /// <summary>
            /// A value of another type gives default(TValue) here, where Unity's ReadValue throws
            /// InvalidOperationException.
            /// </summary>
            public TValue ReadValue<TValue>() where TValue : struct => Value is TValue value ? value : default(TValue);
            public bool ReadValueAsButton() => Value is bool b ? b : Value is float f && f >= 0.5f;
        }

        public InputAction() { }
        public InputAction(string name) { this.name = name; }

        public string name { get; }
        public bool enabled { get; private set; }

        public event Action<CallbackContext> started;
        public event Action<CallbackContext> performed;
        public event Action<CallbackContext> canceled;

        /// <summary>
        /// Only sets the flag: no binding is resolved and nothing in this class raises started,
        /// performed or canceled, whereas an enabled action in Unity fires them from device input.
        /// </summary>
        public void Enable() { enabled = true; }
        public void Disable() { enabled = false; }
    }

    public class InputActionReference : ScriptableObject
    {
        public InputAction action { get; set; } = new InputAction();
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class ButtonControl : InputControl<float>
    {
        public bool isPressed => Value >= 0.5f;
        /// <summary>
        /// Always false here, as no key or button ever changes state; Unity reports true on the
        /// frame the control was pressed or released.
        /// </summary>
        public bool wasPressedThisFrame => false;
        public bool wasReleasedThisFrame => false;
    }

    public class KeyControl : ButtonControl
    {
        public Key keyCode { get; internal set; }
    }

    public class Vector2Control : InputControl<Vector2> { }
}

namespace UnityEngine.InputSystem.EnhancedTouch
{
    public static class EnhancedTouchSupport
    {
        public static bool enabled { get; private set; }

        public static void Enable() { enabled = true; }
        public static void Disable() { enabled = false; }
    }

    /// <summary>No touchscreen is present, so there is never an active touch.</summary>
    public struct Touch
    {
        /// <summary>
        /// Empty whether or not EnhancedTouchSupport is enabled; Unity throws
        /// InvalidOperationException when activeTouches is read while enhanced touch support is
        /// disabled.
        /// </summary>
        public static IReadOnlyList<Touch> activeTouches => new Touch[0];

        public Vector2 screenPosition { get; private set; }
        public Vector2 delta { get; private set; }
        public TouchPhase phase { get; private set; }
        public int touchId { get; private set; }
    }
}
