/*
 * Translates between the legacy Input Manager KeyCode enum and the Input System Key enum with two
 * lookup arrays, each indexed by the integer value of the source enum. The static constructor
 * builds both arrays once from the pair table returned by CreateKeyCodeMap, before either
 * conversion method can run. Values with no pair in the table map to the None member of the target
 * enum. When several KeyCodes share one Key, the reverse array keeps the pair that comes first in
 * the table.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;

namespace ModestTree.Dalrelor.Input
{
    static class KeyConversions
    {
        /// <summary>
        /// Indexed by (int)KeyCode and sized to the largest defined KeyCode value plus one, so
        /// every defined KeyCode has a slot.
        /// </summary>
        static readonly Key[] s_KeyCodeToKeyMap;
        /// <summary>
        /// Indexed by (int)Key and sized to the largest defined Key value plus one. It is filled by
        /// searching the same pair table in the reverse direction.
        /// </summary>
        static readonly KeyCode[] s_KeyToKeyCodeMap;

        /// <summary>
        /// The result is a single array read, so it costs the same for every key. A KeyCode that
        /// has no pair in the table comes back as Key.None, and MtInput treats Key.None as a key
        /// that is never pressed.
        /// </summary>
        public static Key ConvertKeyCode(KeyCode keyCode)
        {
            // This can result in an IndexOutOfRangeException.
            
            return s_KeyCodeToKeyMap[(int) keyCode];
        }

        /// <summary>
        /// A Key that has no pair in the table comes back as KeyCode.None. Because the reverse
        /// search keeps the first match, Key.LeftBracket returns KeyCode.LeftBracket and never
        /// KeyCode.LeftCurlyBracket.
        /// </summary>
        public static KeyCode ConvertKey(Key key)
        {
            // This can result in an IndexOutOfRangeException.

            return s_KeyToKeyCodeMap[(int) key];
        }

        /// <summary>
        /// Runs once, before the first conversion call, and fills both readonly arrays. The pair
        /// table is built a single time and then searched once for every defined value of each
        /// enum.
        /// </summary>
        static KeyConversions()
        {
            // Both loops below search this one array, so the order of its entries decides which
            // pair wins when a value appears in more than one record.
            var keyCodeMappings = CreateKeyCodeMap();

            // Convert KeyCode to Key.

            var keyCodeValues = (KeyCode[]) System.Enum.GetValues(typeof(KeyCode));
            var keyCodeMinValue = (int) keyCodeValues.Min();
            // The +1 turns the largest value into a length. For example, a largest value of 5
            // gives a length of 6 with indices 0 to 5, which leaves room for the largest value
            // itself.
            var keyCodeMaxValue = (int) keyCodeValues.Max() + 1;

            // A negative value could not be used as an array index, so the table assumes that
            // every KeyCode value is zero or greater.
            Assert.That(keyCodeMinValue >= 0);

            // Every slot starts as Key.None. Integers that fall between defined KeyCode values,
            // and so are never visited by the loop, therefore also convert to None.
            s_KeyCodeToKeyMap = Enumerable.Repeat(Key.None, keyCodeMaxValue).ToArray();

            foreach (var keyCode in keyCodeValues)
            {
                // When no record matches, FirstOrDefault returns a default KeyCodeRecord, whose
                // fields hold the zero value of each enum, so NewCode is Key.None. For example,
                // KeyCode.Mouse0 has no pair in the table and maps to Key.None. The search is
                // linear for each value, but it only happens during initialization.
                var newValue = keyCodeMappings.Where(x => x.OldCode == keyCode).FirstOrDefault().NewCode;
                s_KeyCodeToKeyMap[(int) keyCode] = newValue;
            }
            
            // Convert Key to KeyCode.

            var keyValues = (Key[]) System.Enum.GetValues(typeof(Key));
            var keyMinValue = (int) keyValues.Min();
            var keyMaxValue = (int) keyValues.Max() + 1;

            // Applies the same non-negative rule as the KeyCode array, this time so that Key
            // values can be used as indices.
            Assert.That(keyMinValue >= 0);

            s_KeyToKeyCodeMap = Enumerable.Repeat(KeyCode.None, keyMaxValue).ToArray();

            foreach (var key in keyValues)
            {
                // Key.LeftBracket appears both in the LeftBracket record and in the
                // LeftCurlyBracket record. FirstOrDefault stops at the earlier of the two, so the
                // result is KeyCode.LeftBracket. The same happens for RightBracket.
                var newValue = keyCodeMappings.Where(x => x.NewCode == key).FirstOrDefault().OldCode;
                s_KeyToKeyCodeMap[(int) key] = newValue;
            }
        }

        /// <summary>
        /// Each record pairs one legacy code with one Input System key. Order matters only for Keys
        /// that appear more than once, because the reverse lookup takes the first record it finds.
        /// Adding a pair here is enough to make it work in both directions.
        /// </summary>
        static KeyCodeRecord[] CreateKeyCodeMap()
        {
            // These mappings are based on Key and KeyCode doc pages.

            return new[]
            {
                new KeyCodeRecord(KeyCode.None, Key.None),
                new KeyCodeRecord(KeyCode.Backspace, Key.Backspace),
                new KeyCodeRecord(KeyCode.Tab, Key.Tab),
                new KeyCodeRecord(KeyCode.Return, Key.Enter),
                new KeyCodeRecord(KeyCode.Pause, Key.Pause),
                new KeyCodeRecord(KeyCode.Escape, Key.Escape),
                new KeyCodeRecord(KeyCode.Space, Key.Space),
                new KeyCodeRecord(KeyCode.Quote, Key.Quote),
                new KeyCodeRecord(KeyCode.Comma, Key.Comma),
                new KeyCodeRecord(KeyCode.Minus, Key.Minus),
                new KeyCodeRecord(KeyCode.Period, Key.Period),
                new KeyCodeRecord(KeyCode.Slash, Key.Slash),
                new KeyCodeRecord(KeyCode.Alpha0, Key.Digit0),
                new KeyCodeRecord(KeyCode.Alpha1, Key.Digit1),
                new KeyCodeRecord(KeyCode.Alpha2, Key.Digit2),
                new KeyCodeRecord(KeyCode.Alpha3, Key.Digit3),
                new KeyCodeRecord(KeyCode.Alpha4, Key.Digit4),
                new KeyCodeRecord(KeyCode.Alpha5, Key.Digit5),
                new KeyCodeRecord(KeyCode.Alpha6, Key.Digit6),
                new KeyCodeRecord(KeyCode.Alpha7, Key.Digit7),
                new KeyCodeRecord(KeyCode.Alpha8, Key.Digit8),
                new KeyCodeRecord(KeyCode.Alpha9, Key.Digit9),
                new KeyCodeRecord(KeyCode.Semicolon, Key.Semicolon),
                new KeyCodeRecord(KeyCode.Equals, Key.Equals),
                new KeyCodeRecord(KeyCode.LeftBracket, Key.LeftBracket),
                new KeyCodeRecord(KeyCode.Backslash, Key.Backslash),
                new KeyCodeRecord(KeyCode.RightBracket, Key.RightBracket),
                new KeyCodeRecord(KeyCode.A, Key.A),
                new KeyCodeRecord(KeyCode.B, Key.B),
                new KeyCodeRecord(KeyCode.C, Key.C),
                new KeyCodeRecord(KeyCode.D, Key.D),
                new KeyCodeRecord(KeyCode.E, Key.E),
                new KeyCodeRecord(KeyCode.F, Key.F),
                new KeyCodeRecord(KeyCode.G, Key.G),
                new KeyCodeRecord(KeyCode.H, Key.H),
                new KeyCodeRecord(KeyCode.I, Key.I),
                new KeyCodeRecord(KeyCode.J, Key.J),
                new KeyCodeRecord(KeyCode.K, Key.K),
                new KeyCodeRecord(KeyCode.L, Key.L),
                new KeyCodeRecord(KeyCode.M, Key.M),
                new KeyCodeRecord(KeyCode.N, Key.N),
                new KeyCodeRecord(KeyCode.O, Key.O),
                new KeyCodeRecord(KeyCode.P, Key.P),
                new KeyCodeRecord(KeyCode.Q, Key.Q),
                new KeyCodeRecord(KeyCode.R, Key.R),
                new KeyCodeRecord(KeyCode.S, Key.S),
                new KeyCodeRecord(KeyCode.T, Key.T),
                new KeyCodeRecord(KeyCode.U, Key.U),
                new KeyCodeRecord(KeyCode.V, Key.V),
                new KeyCodeRecord(KeyCode.W, Key.W),
                new KeyCodeRecord(KeyCode.X, Key.X),
                new KeyCodeRecord(KeyCode.Y, Key.Y),
                new KeyCodeRecord(KeyCode.Z, Key.Z),
                new KeyCodeRecord(KeyCode.LeftCurlyBracket, Key.LeftBracket),
                new KeyCodeRecord(KeyCode.RightCurlyBracket, Key.RightBracket),
                new KeyCodeRecord(KeyCode.Delete, Key.Delete),
                new KeyCodeRecord(KeyCode.Keypad0, Key.Numpad0),
                new KeyCodeRecord(KeyCode.Keypad1, Key.Numpad1),
                new KeyCodeRecord(KeyCode.Keypad2, Key.Numpad2),
                new KeyCodeRecord(KeyCode.Keypad3, Key.Numpad3),
                new KeyCodeRecord(KeyCode.Keypad4, Key.Numpad4),
                new KeyCodeRecord(KeyCode.Keypad5, Key.Numpad5),
                new KeyCodeRecord(KeyCode.Keypad6, Key.Numpad6),
                new KeyCodeRecord(KeyCode.Keypad7, Key.Numpad7),
                new KeyCodeRecord(KeyCode.Keypad8, Key.Numpad8),
                new KeyCodeRecord(KeyCode.Keypad9, Key.Numpad9),
                new KeyCodeRecord(KeyCode.KeypadPeriod, Key.NumpadPeriod),
                new KeyCodeRecord(KeyCode.KeypadDivide, Key.NumpadDivide),
                new KeyCodeRecord(KeyCode.KeypadMultiply, Key.NumpadMultiply),
                new KeyCodeRecord(KeyCode.KeypadMinus, Key.NumpadMinus),
                new KeyCodeRecord(KeyCode.KeypadPlus, Key.NumpadPlus),
                new KeyCodeRecord(KeyCode.KeypadEnter, Key.NumpadEnter),
                new KeyCodeRecord(KeyCode.KeypadEquals, Key.NumpadEquals),
                new KeyCodeRecord(KeyCode.UpArrow, Key.UpArrow),
                new KeyCodeRecord(KeyCode.DownArrow, Key.DownArrow),
                new KeyCodeRecord(KeyCode.RightArrow, Key.RightArrow),
                new KeyCodeRecord(KeyCode.LeftArrow, Key.LeftArrow),
                new KeyCodeRecord(KeyCode.Insert, Key.Insert),
                new KeyCodeRecord(KeyCode.Home, Key.Home),
                new KeyCodeRecord(KeyCode.End, Key.End),
                new KeyCodeRecord(KeyCode.PageUp, Key.PageUp),
                new KeyCodeRecord(KeyCode.PageDown, Key.PageDown),
                new KeyCodeRecord(KeyCode.F1, Key.F1),
                new KeyCodeRecord(KeyCode.F2, Key.F2),
                new KeyCodeRecord(KeyCode.F3, Key.F3),
                new KeyCodeRecord(KeyCode.F4, Key.F4),
                new KeyCodeRecord(KeyCode.F5, Key.F5),
                new KeyCodeRecord(KeyCode.F6, Key.F6),
                new KeyCodeRecord(KeyCode.F7, Key.F7),
                new KeyCodeRecord(KeyCode.F8, Key.F8),
                new KeyCodeRecord(KeyCode.F9, Key.F9),
                new KeyCodeRecord(KeyCode.F10, Key.F10),
                new KeyCodeRecord(KeyCode.F11, Key.F11),
                new KeyCodeRecord(KeyCode.F12, Key.F12),
                new KeyCodeRecord(KeyCode.Numlock, Key.NumLock),
                new KeyCodeRecord(KeyCode.CapsLock, Key.CapsLock),
                new KeyCodeRecord(KeyCode.ScrollLock, Key.ScrollLock),
                new KeyCodeRecord(KeyCode.RightShift, Key.RightShift),
                new KeyCodeRecord(KeyCode.LeftShift, Key.LeftShift),
                new KeyCodeRecord(KeyCode.RightControl, Key.RightCtrl),
                new KeyCodeRecord(KeyCode.LeftControl, Key.LeftCtrl),
                new KeyCodeRecord(KeyCode.RightAlt, Key.RightAlt),
                new KeyCodeRecord(KeyCode.LeftAlt, Key.LeftAlt),
                new KeyCodeRecord(KeyCode.RightMeta, Key.RightMeta),
                new KeyCodeRecord(KeyCode.LeftMeta, Key.LeftMeta),
                new KeyCodeRecord(KeyCode.LeftWindows, Key.LeftWindows),
                new KeyCodeRecord(KeyCode.RightWindows, Key.RightWindows),
                new KeyCodeRecord(KeyCode.AltGr, Key.AltGr),
                new KeyCodeRecord(KeyCode.Print, Key.PrintScreen),
                new KeyCodeRecord(KeyCode.Menu, Key.ContextMenu),
            };
        }

        /// <summary>
        /// A struct is used so that its default value has both fields set to None. The miss case in
        /// both constructor loops depends on that default.
        /// </summary>
        struct KeyCodeRecord
        {
            public KeyCode OldCode;
            public Key NewCode;

            public KeyCodeRecord(KeyCode oldCode, Key newCode)
            {
                OldCode = oldCode;
                NewCode = newCode;
            }
        }
    }
}
