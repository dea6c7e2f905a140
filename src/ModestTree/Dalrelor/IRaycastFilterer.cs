using UnityEngine;

namespace ModestTree.Dalrelor
{
    public interface IRaycastFilterer
    {
        // NOTE: Expects viewport space position
        // See IRenderProvider.ViewportPosition
        bool IsRaycastLocationValid(Vector2 canvasPosition);
    }
}
