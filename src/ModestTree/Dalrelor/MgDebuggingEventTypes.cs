/*
 * Names nine pointer, focus and drag event kinds, valued zero to eight in declaration order.
 */
using ModestTree;
using UnityEngine;
using UnityEngine.UI;

namespace ModestTree.Dalrelor
{
    public enum MgDebuggingEventTypes
    {
        Raycast,
        DragOver,
        DragStart,
        MouseOver,
        Focus,
        MouseDown,
        MouseClick,
        MouseDoubleClick,
        DragDrop,
    }
}
