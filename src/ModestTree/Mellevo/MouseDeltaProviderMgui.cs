/*
 * Supplies the mouse movement for IMouseDeltaProvider users by reading the screen-space delta from
 * the MgInputManager's mouse.
 */
using ModestTree.Dalrelor;
using ModestTree.Util;
using UnityEngine;
using Zenject;

namespace ModestTree.Mellevo
{
    public class MouseDeltaProviderMgui : IMouseDeltaProvider
    {
        readonly MgInputManager _inputManager;

        [Inject]
        public MouseDeltaProviderMgui(MgInputManager inputManager)
        {
            _inputManager = inputManager;
        }

        public Vector2 GetMouseDelta()
        {
            return _inputManager.Mouse.ScreenDelta;
        }
    }
}
