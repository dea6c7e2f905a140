/*
 * Reads Unity's legacy Input on each call and packs it into an MgMouseState. Every held button id
 * from the MouseButtons enum sets its own bit, and the scroll delta is kept only while the pointer
 * is inside the screen rectangle.
 */
using System;
using Zenject;
using UnityEngine;

namespace ModestTree.Dalrelor
{
    public class DefaultMouseStateProvider : IMgMouseStateProvider
    {
        int[] _buttonIds;

        public DefaultMouseStateProvider()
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
            int btnBitMask = 0;

            for (int i = 0; i < _buttonIds.Length; i++)
            {
                if (UnityEngine.Input.GetMouseButton(_buttonIds[i]))
                {
                    // The bit index is the button id itself, so holding id 1 adds 1 << 1 = 2 to
                    // the mask.
                    btnBitMask |= 1 << _buttonIds[i];
                }
            }

            var insideRect = new Rect(0, 0, Screen.width, Screen.height);
            bool insideScreenArea = insideRect.Contains(UnityEngine.Input.mousePosition);

            if (insideScreenArea)
            {
                return new MgMouseState(UnityEngine.Input.mousePosition, UnityEngine.Input.mouseScrollDelta, (MgMouseButtonState)btnBitMask, true);
            }

            // Outside the screen the scroll delta is reported as zero.
            return new MgMouseState(UnityEngine.Input.mousePosition, Vector2.zero, (MgMouseButtonState)btnBitMask, false);
        }
    }
}
