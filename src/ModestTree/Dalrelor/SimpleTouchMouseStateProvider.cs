/*
 * Builds MgMouseState from the first touch when any touch is present, and otherwise from the
 * mouse. Initialize must run before GetMouseState, because it fills the button ids the mouse path
 * loops over. On platforms other than the editor, it also installs this provider as the input
 * manager's mouse state source.
 */
using ModestTree.Util;
using UnityEngine;
using Zenject;

namespace ModestTree.Dalrelor
{
    public class SimpleTouchMouseStateProvider : IMgMouseStateProvider, IInitializable
    {
        readonly MgInputManager _inputManager;

        int[] _buttonIds;

        public SimpleTouchMouseStateProvider(MgInputManager inputManager)
        {
            _inputManager = inputManager;
        }

        public void Initialize()
        {
            var buttons = System.Enum.GetValues(typeof(MouseButtons));

            _buttonIds = new int[buttons.Length];
            int count = 0;

            foreach (var button in buttons)
            {
                // Each MouseButtons numeric value serves both as the Unity mouse button index and
                // as its bit position in the button state.
                _buttonIds[count] = (int)button;
                count++;
            }

            // In the editor the input manager's existing provider stays in place.
            if (!UnityPlatformHelper.IsEditor)
            {
                _inputManager.OverrideMouseStateProvider(this);
            }
        }

        public MgMouseState GetMouseState()
        {
            var screenRect = new Rect(0, 0, Screen.width, Screen.height);

            Vector2 position;
            Vector2 wheelDelta;
            int buttonState = 0;

            // Only touches[0] is read; any further fingers are ignored.
            if (UnityEngine.Input.touchCount > 0)
            {
                var touch = UnityEngine.Input.touches[0];

                position = touch.position;

                if (touch.phase == TouchPhase.Began)
                {
                    // A began touch and an ongoing touch (any phase other than ended or canceled)
                    // both set the state to 1, bit 0. Only ended and canceled clear it.
                    buttonState = 1;
                }
                else if (touch.phase == TouchPhase.Ended || touch.phase == TouchPhase.Canceled)
                {
                    buttonState = 0;
                }
                else
                {
                    buttonState = 1;
                }
            }
            else
            {
                position = UnityEngine.Input.mousePosition;

                for (int i = 0; i < _buttonIds.Length; i++)
                {
                    if (UnityEngine.Input.GetMouseButton(_buttonIds[i]))
                    {
                        // Button ids 0 and 1 held together give 1 | 2 = 3.
                        buttonState |= (1 << _buttonIds[i]);
                    }
                }
            }

            // Rect.Contains excludes the maximum edge, so on a 1920-wide screen x = 1920 is
            // invalid.
            bool isValid = screenRect.Contains(position);

            if (isValid)
            {
                wheelDelta = UnityEngine.Input.mouseScrollDelta;
            }
            else
            {
                // Off-screen positions report no wheel movement.
                wheelDelta = Vector2.zero;
            }

            // The int bit mask is cast straight to the MgMouseButtonState flags.
            return new MgMouseState(position, wheelDelta, (MgMouseButtonState)buttonState, isValid);
        }
    }
}
