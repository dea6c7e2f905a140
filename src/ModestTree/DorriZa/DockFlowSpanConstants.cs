/*
 * Two compile-time float constants set a minimum width of 28 and a minimum height of 50.
 */
using ModestTree.Dalrelor;
using ModestTree.Util;
using UniRx;
using UnityEngine;

namespace ModestTree.DorriZa
{
    public static class DockFlowSpanConstants
    {
        public const float MinWidth = 28;
        public const float MinHeight = 50;
    }
}
