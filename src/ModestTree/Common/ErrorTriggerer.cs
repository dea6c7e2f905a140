#if !UNITY_WEBGL
using System;
using ModestTree.Dalrelor.Input;
using UnityEngine;
using Zenject;

namespace ModestTree.Common
{
    public class ErrorTriggerer : ITickable
    {
        public void Tick()
        {
            if (MtInput.IsShiftDown && MtInput.IsAltDown
                && MtInput.IsCtrlDown && MtInput.WasKeyPressed(KeyCode.F9))
            {
                throw new Exception("TEST ERROR!");
            }
        }
    }
}
#endif
