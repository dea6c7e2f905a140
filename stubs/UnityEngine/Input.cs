// Stand-in of the game engine's legacy Input: no keys, buttons or touches are held unless the host or a
// test sets them (Input.SetKey, SetMouseButton, SetTouches, mousePosition); a key set down is "down" in
// the next frame the player loop runs. The mouse is one device: its position, wheel and buttons here
// are those of the input system's Mouse.current (InputState.Change sets them as well); the axes "Mouse X"
// and "Mouse Y" give its movement in the frame, 0.1 a pixel, as the engine's default input settings do.
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Unlike the engine's KeyCode, this enum has no named values past Mouse0, such as Mouse1 or
    /// the joystick buttons, so KeyCode.Mouse0 + button gives unnamed values here; the cast still
    /// works, and for buttons 1 and 2 it gives 324 and 325, the engine's numbers for Mouse1 and
    /// Mouse2.
    /// </summary>
    public enum KeyCode
    {
        None = 0,
        Backspace = 8,
        Tab = 9,
        Return = 13,
        Pause = 19,
        Escape = 27,
        Space = 32,
        Quote = 39,
        Comma = 44,
        Minus = 45,
        Period = 46,
        Slash = 47,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        Semicolon = 59,
        Equals = 61,
        LeftBracket = 91,
        Backslash = 92,
        RightBracket = 93,
        BackQuote = 96,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        LeftCurlyBracket = 123,
        RightCurlyBracket = 125,
        Delete = 127,
        Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
        KeypadPeriod = 266,
        KeypadDivide = 267,
        KeypadMultiply = 268,
        KeypadMinus = 269,
        KeypadPlus = 270,
        KeypadEnter = 271,
        KeypadEquals = 272,
        UpArrow = 273,
        DownArrow = 274,
        RightArrow = 275,
        LeftArrow = 276,
        Insert = 277,
        Home = 278,
        End = 279,
        PageUp = 280,
        PageDown = 281,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        Numlock = 300,
        CapsLock = 301,
        ScrollLock = 302,
        RightShift = 303,
        LeftShift = 304,
        RightControl = 305,
        LeftControl = 306,
        RightAlt = 307,
        LeftAlt = 308,
        RightMeta = 309,
        LeftMeta = 310,
        LeftWindows = 311,
        RightWindows = 312,
        AltGr = 313,
        Print = 316,
        Menu = 319,
        Mouse0 = 323
    }

    public enum TouchPhase
    {
        Began,
        Moved,
        Stationary,
        Ended,
        Canceled
    }

    public struct Touch
    {
        public int fingerId { get; set; }
        public Vector2 position { get; set; }
        public Vector2 deltaPosition { get; set; }
        public TouchPhase phase { get; set; }
    }

    public enum LocationServiceStatus
    {
        Stopped,
        Initializing,
        Running,
        Failed
    }

    // No location device: starting the service leaves it failed.
    public class LocationService
    {
        public LocationServiceStatus status { get; private set; }

        public void Start(float desiredAccuracyInMeters, float updateDistanceInMeters) => status = LocationServiceStatus.Failed;
        public void Stop() => status = LocationServiceStatus.Stopped;
    }

    public static class Input
    {
        static readonly Dictionary<KeyCode, int> _held = new Dictionary<KeyCode, int>();
        static readonly Dictionary<KeyCode, int> _released = new Dictionary<KeyCode, int>();
        static readonly Dictionary<string, float> _axes = new Dictionary<string, float>();
        static Touch[] _touches = new Touch[0];
        static Vector2 _framePosition;

        public static Vector3 mousePosition { get => InputSystem.Mouse.current.position.Value; set => InputSystem.Mouse.current.position.Value = value; }
        public static Vector2 mouseScrollDelta { get => InputSystem.Mouse.current.scroll.Value; set => InputSystem.Mouse.current.scroll.Value = value; }
        public static bool mousePresent => true;
        public static bool touchSupported { get; set; }
        public static Touch[] touches => (Touch[])_touches.Clone();
        public static int touchCount => _touches.Length;
        public static LocationService location { get; } = new LocationService();


        public static bool GetKey(KeyCode key) => _held.ContainsKey(key);
        public static bool GetKeyDown(KeyCode key) => _held.TryGetValue(key, out var frame) && frame == Time.frameCount;
        public static bool GetKeyUp(KeyCode key) => _released.TryGetValue(key, out var frame) && frame == Time.frameCount;

        public static bool GetMouseButton(int button) => GetKey(KeyCode.Mouse0 + button)
            || (button == 0 ? InputSystem.Mouse.current.leftButton : button == 1 ? InputSystem.Mouse.current.rightButton
                : button == 2 ? InputSystem.Mouse.current.middleButton : null)?.isPressed == true;
        public static bool GetMouseButtonDown(int button) => GetKeyDown(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonUp(int button) => GetKeyUp(KeyCode.Mouse0 + button);

        /// <summary>
        /// An axis with no value gives 0 in this stub, where the engine throws an ArgumentException
        /// for an axis its input settings do not define.
        /// </summary>
        public static float GetAxis(string axisName) => _axes.TryGetValue(axisName, out var value) ? value : 0f;

        // As each frame begins (PlayerLoop.RunFrame): the pointer's movement since the last one.
        internal static void BeginFrame()
        {
            var position = (Vector2)mousePosition;
            _axes["Mouse X"] = (position.x - _framePosition.x) * 0.1f;
            _axes["Mouse Y"] = (position.y - _framePosition.y) * 0.1f;
            _framePosition = position;
        }

        // Host and test calls.
        public static void SetKey(KeyCode key, bool down)
        {
            if (down)
            {
                if (!_held.ContainsKey(key)) _held[key] = Time.frameCount + 1;
                _released.Remove(key);
            }
            else if (_held.Remove(key)) _released[key] = Time.frameCount + 1;
        }

        public static void SetMouseButton(int button, bool down) => SetKey(KeyCode.Mouse0 + button, down);
        public static void SetAxis(string axisName, float value) => _axes[axisName] = value;
        public static void SetTouches(params Touch[] touches) => _touches = touches ?? new Touch[0];
    }
}
