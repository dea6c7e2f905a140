/*
 * Gives a static facade over the Input System that accepts legacy KeyCode values and its own
 * MtMouseButtons and MtTouch types. Key queries are converted to a Key through KeyConversions and
 * then looked up on Keyboard.current. Mouse queries go through GetMouseButtonControl. When a
 * device is missing, the helpers return null, and the public members turn that into false or zero
 * vectors. Touch data is copied into a single static list that is cleared and refilled on every
 * read.
 */
using System;
using System.Collections.Generic;
using ModestTree.Util;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.EnhancedTouch;
using Touch = UnityEngine.InputSystem.EnhancedTouch.Touch;

namespace ModestTree.Dalrelor.Input
{
    /// <summary>
    /// Mgui's general input framework
    /// 
    /// NOTE: Emulated keys are not supported by MtInput.
    /// </summary>
    public static class MtInput
    {
        /// <summary>
        /// Created in the static constructor and reused by every read of Touches. Each read
        /// replaces the list's contents, so a list that a caller kept from an earlier read changes
        /// under them.
        /// </summary>
        static List<MtTouch> s_ActiveTouchesBuffer;
        
        // Input System changed KeyCode.None to Key.None = 0, while
        // Input Manager uses KeyCode.None = 0.
        //
        // The following queries do NOT return true for KeyCode.None.

        public static bool IsKeyDown(KeyCode keyCode)
        {
            // Returns false when there is no keyboard, or when the KeyCode converts to Key.None,
            // because in both cases the helper returns null. Otherwise it reports whether the key
            // is held right now.
            return GetKeyButtonControl(keyCode)?.isPressed ?? false;
        }

        public static bool WasKeyPressed(KeyCode keyCode)
        {
            // wasPressedThisFrame is true only during the frame in which the key went down.
            // Holding the key in later frames does not keep it true.
            return GetKeyButtonControl(keyCode)?.wasPressedThisFrame ?? false;
        }

        public static bool WasKeyReleased(KeyCode keyCode)
        {
            return GetKeyButtonControl(keyCode)?.wasReleasedThisFrame ?? false;
        }

        /// <summary>
        /// When a mouse is present, MtMouseButtons.None or any undefined value throws
        /// ArgumentOutOfRangeException. When no mouse is present, the same call returns false,
        /// because the null check runs before the switch.
        /// </summary>
        public static bool IsMouseButtonDown(MtMouseButtons button)
        {
            return GetMouseButtonControl(button)?.isPressed ?? false;
        }

        public static bool WasMouseButtonPressed(MtMouseButtons button)
        {
            return GetMouseButtonControl(button)?.wasPressedThisFrame ?? false;
        }
        
        public static bool WasMouseButtonReleased(MtMouseButtons button)
        {
            return GetMouseButtonControl(button)?.wasReleasedThisFrame ?? false;
        }

        public static bool MousePresent
        {
            get { return Mouse.current != null; }
        }
        
        public static Vector3 MousePosition
        {
            get
            {
                // Without a mouse the position is Vector2.zero. The z component is always 0.
                var value = Mouse.current?.position.ReadValue() ?? Vector2.zero;
                return ToVector3(value, 0);
            }
        }

        public static Vector2 MousePositionDelta
        {
            get
            {
                return Mouse.current?.delta.ReadValue() ?? Vector2.zero;
            }
        }

        public static Vector2 MouseScrollDelta
        {
            get
            {
                return Mouse.current?.scroll.ReadValue() ?? Vector2.zero;
            }
        }

        public static bool LeftMouseButtonDown
        {
            get { return IsMouseButtonDown(MtMouseButtons.Left); }
        }

        /// <summary>
        /// This is only the negation of the held state, so it also reports true when no mouse is
        /// connected.
        /// </summary>
        public static bool LeftMouseButtonUp
        {
            get { return !LeftMouseButtonDown; }
        }

        public static bool RightMouseButtonDown
        {
            get { return IsMouseButtonDown(MtMouseButtons.Right); }
        }

        public static bool RightMouseButtonUp
        {
            get { return !RightMouseButtonDown; }
        }

        public static bool MiddleMouseButtonDown
        {
            get { return IsMouseButtonDown(MtMouseButtons.Middle); }
        }

        public static bool MiddleMouseButtonUp
        {
            get { return !MiddleMouseButtonDown; }
        }
        
        public static bool KeyboardPresent
        {
            get { return Keyboard.current != null; }
        }

        public static bool IsShiftDown
        {
            // True if either Shift key is held. The other modifier properties below follow the
            // same left-or-right pattern.
            get { return IsKeyDown(KeyCode.LeftShift, KeyCode.RightShift); }
        }

        public static bool WasShiftPressed
        {
            get { return WasKeyPressed(KeyCode.LeftShift, KeyCode.RightShift); }
        }

        public static bool WasShiftReleased
        {
            get { return WasKeyReleased(KeyCode.LeftShift, KeyCode.RightShift); }
        }

        public static bool IsCtrlDown
        {
            get { return IsKeyDown(KeyCode.LeftControl, KeyCode.RightControl); }
        }

        public static bool WasCtrlPressed
        {
            get { return WasKeyPressed(KeyCode.LeftControl, KeyCode.RightControl); }
        }

        public static bool WasCtrlReleased
        {
            get { return WasKeyReleased(KeyCode.LeftControl, KeyCode.RightControl); }
        }

        public static bool IsAltDown
        {
            get { return IsKeyDown(KeyCode.LeftAlt, KeyCode.RightAlt); }
        }

        public static bool WasAltPressed
        {
            get { return WasKeyPressed(KeyCode.LeftAlt, KeyCode.RightAlt); }
        }

        public static bool WasAltReleased
        {
            get { return WasKeyReleased(KeyCode.LeftAlt, KeyCode.RightAlt); }
        }

        public static bool TouchSupported
        {
            get
            {
                // Both conditions must hold: Enhanced Touch support has to be enabled and a
                // touchscreen has to be present. If either one is missing, the result is false.
                if (EnhancedTouchSupport.enabled)
                {
                    // Enhanced Touch APIs requires an enabled Touchscreen, according to Input Samples.
                    // I am not certain that this is always the case as the Device API
                    // exists -without- Devices being connected.
                    
                    if (Touchscreen.current != null)
                    {
                        return true;
                    }
                }
                
                return false;
            }
        }

        public static int TouchCount
        {
            // Only the Enhanced Touch flag is checked, not Touchscreen.current, so the count can
            // be read even while TouchSupported is false. It is 0 when the feature is disabled.
            get { return EnhancedTouchSupport.enabled ? Touch.activeTouches.Count : 0; }
        }

        public static IReadOnlyList<MtTouch> Touches
        {
            // Returns the shared buffer, not a new list.
            get { return GetActiveTouches(); }
        }

        static MtInput()
        {
            // Test that enum values are equivalent.
            
            s_ActiveTouchesBuffer = new List<MtTouch>();
            
            // The ToMgui extension converts TouchPhase to MtTouchPhase with a plain cast, which is
            // only correct if the two enums line up. This check runs when the class is first used.
            Assert.That(ModestTree.Util.EnumHelper.AreEnumsEquivalent(typeof(UnityEngine.InputSystem.TouchPhase), typeof(MtTouchPhase)));
        }

        // Input System changed KeyCode.None to Key.None = 0, while
        // Input Manager uses KeyCode.None = 0.
        //
        // The following queries do NOT return true for KeyCode.None.

        static bool IsKeyDown(KeyCode leftKey, KeyCode rightKey)
        {
            // The || operator stops early, so the right key is not queried when the left key is
            // already down. Each key is still converted separately, so a side that has no mapping
            // simply reads as false.
            return IsKeyDown(leftKey) || IsKeyDown(rightKey);
        }

        static bool WasKeyPressed(KeyCode leftKey, KeyCode rightKey)
        {
            return WasKeyPressed(leftKey) || WasKeyPressed(rightKey);
        }

        static bool WasKeyReleased(KeyCode leftKey, KeyCode rightKey)
        {
            return WasKeyReleased(leftKey) || WasKeyReleased(rightKey);
        }

        static ButtonControl GetMouseButtonControl(MtMouseButtons button)
        {
            // The device check comes first, so the switch, and any exception it throws, is reached
            // only when a mouse exists.
            if (Mouse.current == null)
            {
                return null;
            }

            switch (button)
            {
                case MtMouseButtons.Left:
                {
                    return Mouse.current.leftButton;
                }
                case MtMouseButtons.Right:
                {
                    return Mouse.current.rightButton;
                }
                case MtMouseButtons.Middle:
                {
                    return Mouse.current.middleButton;
                }
                case MtMouseButtons.None:
                default:
                {
                    throw new ArgumentOutOfRangeException("button");
                }
            }
        }

        static ButtonControl GetKeyButtonControl(KeyCode oldCode)
        {
            if (Keyboard.current == null)
            {
                return null;
            }

            // A KeyCode outside the range of the conversion array throws here. That can only
            // happen once a keyboard exists, because the device check comes first.
            var code = KeyConversions.ConvertKeyCode(oldCode);

            // KeyCode.None and any KeyCode without a pair in the table both convert to Key.None.
            // Returning null here keeps Key.None from being used as a keyboard index.
            if (code == Key.None)
            {
                return null;
            }

            return Keyboard.current[code];
        }

        static List<MtTouch> GetActiveTouches()
        {
            var buffer = s_ActiveTouchesBuffer;
            // The list is cleared before it is filled, so when Enhanced Touch is disabled it is
            // returned empty and holds nothing from earlier reads.
            buffer.Clear();

            if (EnhancedTouchSupport.enabled)
            {
                var touches = Touch.activeTouches;

                foreach (var touch in touches)
                {
                    // Each active touch is copied into an MtTouch snapshot that holds its
                    // position, delta, phase and id.
                    buffer.Add(new MtTouch(touch));
                }
            }

            return buffer;
        }
        
        static Vector3 ToVector3(Vector2 xy, float z)
        {
            return new Vector3(xy.x, xy.y, z);
        }
    }
}
