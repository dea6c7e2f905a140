/*
 * An internal query interface onto the input module: per-pointer raycast results and contexts, the
 * event bubble chain, pointer info, drag status and drag data.
 */
using UnityEngine.EventSystems;
using UnityEngine.UI;

using UnityEngine;

using System.Collections.Generic;

using ModestTree;


namespace ModestTree.Dalrelor
{
    internal interface IMgUiInputModule
    {
        /// <summary>
        /// Leaving pointerOrTouchId out passes -1, as on every method here that takes an id.
        /// </summary>
        MgRaycastHit GetLastRaycastResult(int pointerOrTouchId = -1);

        IEnumerable<MgRaycastContext> GetRaycastContexts(
            int pointerOrTouchId = -1);
        IEnumerable<MgRaycastHit> GetAllRaycastHits(int pointerOrTouchId = -1);

        EventBubbleChain GetEventBubbleChain(int pointerOrTouchId = -1);

        /// <summary>
        /// Returns nothing, so any pointer info reaches the caller through the two arguments.
        /// </summary>
        void GetPointerInfo(MgPointerInfo current, MgPointerInfo previous);

        MgDragStatus CalculateDragStatus();

        object GetDragData();

        string GenerateDragStatusText();
    }
}
