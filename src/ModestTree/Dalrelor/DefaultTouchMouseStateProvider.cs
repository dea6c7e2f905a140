/*
 * Turns the first touch into a mouse state, and reads Unity's mouse buttons instead when there is
 * no touch. A new touch reports the left bit. A finger held within 8 units of its start for more
 * than one second of accumulated frame time becomes a right press; otherwise it reads as left
 * after that second. The start position, elapsed time and right-press flag carry over between
 * calls, so the timing assumes one call per frame.
 */
using System;
using Zenject;
using UnityEngine;

namespace ModestTree.Dalrelor
{
    public class DefaultTouchMouseStateProvider : IMgMouseStateProvider
    {
        const float LongPressTimeInterval = 1;
        const float LongHoldMaxDistance = 8.0f;

        Vector3 _startPosition;
        float _longHoldElapsedTime;
        bool _rightMousePressed;
        int[] _buttonIds;

        public DefaultTouchMouseStateProvider()
        {
            Array values = Enum.GetValues(typeof(MouseButtons));
            _buttonIds = new int[values.Length];
            int counter = 0;
            foreach (var enumVal in values)
            {
                _buttonIds[counter] = (int)enumVal;
                ++counter;
            }
        }

        public MgMouseState GetMouseState()
        {
            Vector2 mousePosition;
            int btnBitMask = 0;

            if (UnityEngine.Input.touchCount > 0)
            {
                Touch touch = UnityEngine.Input.touches[0];

                if (touch.phase == TouchPhase.Began)
                {
                    btnBitMask |= 1;
                    // Keep track of initial touch position
                    // We want to make sure they keep their finger in the same
                    // place contiguously
                    _startPosition = touch.position;
                    _longHoldElapsedTime = 0.0f;
                    _rightMousePressed = false;
                }
                else if (touch.phase == TouchPhase.Ended
                    || touch.phase == TouchPhase.Canceled)
                {
                    // No button!
                    btnBitMask = 0;
                }
                else
                {
                    // While the one-second window is open, frames that neither begin the touch nor
                    // cross the threshold report no button. For example, with 0.4 s frames the
                    // elapsed time goes 0.4, 0.8, 1.2, and only the third frame sets the right
                    // bit.
                    if (_longHoldElapsedTime < LongPressTimeInterval)
                    {
                        _longHoldElapsedTime += Time.deltaTime;

                        // Drifting more than 8 units from the start clears the right press, but
                        // distance is only checked inside the window.
                        if (Vector2.Distance(touch.position, _startPosition) > LongHoldMaxDistance)
                        {
                            _rightMousePressed = false;
                        }
                        else
                        {
                            if (_longHoldElapsedTime > LongPressTimeInterval)
                            {
                                btnBitMask |= 1 << 1;
                                _rightMousePressed = true;
                            }
                        }
                    }
                    else
                    {
                        // Once the window has passed, the result stays fixed: right if the hold
                        // qualified, left otherwise, whatever the finger does now.
                        if (_rightMousePressed)
                        {
                            btnBitMask |= 1 << 1;
                        }
                        else
                        {
                            btnBitMask |= 1;
                        }
                    }
                }

                mousePosition = touch.position;
            }
            else
            {
                // With no touches, each held MouseButtons id sets bit 1 << id, the same as the
                // plain mouse provider.
                for (int i = 0; i < _buttonIds.Length; i++)
                {
                    if (UnityEngine.Input.GetMouseButton(_buttonIds[i]))
                    {
                        btnBitMask |= 1 << _buttonIds[i];
                    }
                }

                mousePosition = UnityEngine.Input.mousePosition;
            }

            var insideRect = new Rect(0, 0, Screen.width, Screen.height);

            Vector2 scrollDelta;
            bool insideScreenArea;
            // Scroll comes from the mouse wheel only when the chosen position lies on screen.
            if (insideRect.Contains(mousePosition))
            {
                scrollDelta = UnityEngine.Input.mouseScrollDelta;
                insideScreenArea = true;
            }
            else
            {
                scrollDelta = Vector2.zero;
                insideScreenArea = false;
            }

            return new MgMouseState(mousePosition, scrollDelta, (MgMouseButtonState)btnBitMask, insideScreenArea);
        }
    }
}
