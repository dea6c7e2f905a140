using UnityEngine.EventSystems;

namespace ModestTree.Dalrelor.Internal
{
    // These extensions just help simplify the interface to the engine-level Unity events
    public static class PointerEventDataExtensions
    {
        /// <summary>
        /// There is no threshold: any nonzero delta counts, even a one-pixel jitter.
        /// </summary>
        public static bool IsPointerMoving(this IPointerEventData eventData)
        {
            return eventData.delta.sqrMagnitude > 0f;
        }

        public static bool IsScrolling(this IPointerEventData eventData)
        {
            // Any nonzero scroll on either axis counts.
            return eventData.scrollDelta.sqrMagnitude > 0f;
        }
    }
}
