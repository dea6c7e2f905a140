/*
 * Throws a test exception on any frame where F9 goes down while Shift, Alt and Control are all
 * held, so the fatal error path can be triggered by hand.
 */
using System;
using ModestTree.Util;
using UnityEngine;
using Zenject;

namespace ModestTree
{
    public class ErrorTriggerer : ITickable
    {
        public void Tick()
        {
            if (UnityUtil.IsShiftKeyDown
                && UnityUtil.IsAltKeyDown
                && UnityUtil.IsControlKeyDown
                && Input.GetKeyDown(KeyCode.F9))
            {
                throw new Exception("TEST ERROR!");
            }
        }
    }
}
