/*
 * Stores one pressed flag per KeyCode value in a bit array indexed by the key's numeric value.
 */
using System;
using System.Collections;
using System.Linq;
using UnityEngine;

namespace ModestTree.Dalrelor
{
    public class MgKeyState
    {
        readonly BitArray _state;

        public MgKeyState()
        {
            // KeyCode values are not contiguous, so the array is sized to the largest value plus
            // one, which covers every defined key.
            int maxVal = Enum.GetValues(typeof(KeyCode)).Cast<int>().Max();
            _state = new BitArray(maxVal + 1);
        }

        public bool this[KeyCode keyCode]
        {
            get
            {
                // A value outside the array's range, such as a negative cast, throws
                // ArgumentOutOfRangeException from BitArray.
                return _state[(int)keyCode];
            }
            set
            {
                _state[(int)keyCode] = value;
            }
        }
    }
}
