/*
 * Pointer event arguments for a scroll: the scroll delta plus the event-usage members from
 * IMgEventUsage.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

using Zenject;


using ModestTree;

using Assert = ModestTree.Assert;

namespace ModestTree.Dalrelor
{
    public interface IMgScrollArgs : IMgPointerEventArgs, IMgEventUsage
    {
        Vector2 ScrollDelta { get; }
    }
}
