/*
 * Describes the data a pointer event carries: the button, a double-click flag, the screen
 * position, the raycast hits and the chain the event bubbles through.
 */
using UnityEngine.EventSystems;
using UnityEngine.UI;

using System.Collections.Generic;

using ModestTree;

using Zenject;

using UnityEngine;


namespace ModestTree.Dalrelor
{
    public interface IMgPointerEventArgs : IMgEventArgs
    {
        MouseButtons Button { get; }
        bool IsDoubleClick { get; }
        Vector2 PointerScreenPosition { get; }

        MgRaycastHit TopRaycastHit { get; }
        IEnumerable<MgRaycastHit> AllRaycastHits { get; }

        EventBubbleChain EventBubbleChain { get; }
    }
}
