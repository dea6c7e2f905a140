/*
 * Relays Unity's OnGUI calls to subscribers of the Gui event.
 */
using UnityEngine;
using System;

namespace ModestTree.Util
{
    public class UnityGuiHook : MonoBehaviour
    {
        /// <summary>
        /// Starts with a no-op that subscribers cannot remove, so OnGUI invokes it without a null
        /// check.
        /// </summary>
        event Action _onGui = () => {};

        public event Action Gui
        {
            add
            {
                _onGui += value;
            }
            remove
            {
                _onGui -= value;
            }
        }

        public void OnGUI()
        {
            _onGui();
        }
    }
}
