using UnityEngine;
using UnityEngine.UI;

namespace ModestTree.Dalrelor
{
    /// <summary>
    /// Lets a full-screen click blocker pass the clicks that land on one rect (e.g. an open
    /// dropdown's list), so the blocker only catches clicks outside it.
    /// </summary>
    public class MgClickBlockerRaycastFilter : MonoBehaviour, ICanvasRaycastFilter
    {
        RectTransform _passThroughRect;

        public void Initialize(RectTransform passThroughRect)
        {
            _passThroughRect = passThroughRect;
        }

        public bool IsRaycastLocationValid(Vector2 sp, Camera eventCamera)
        {
            if (_passThroughRect == null)
                return true;

            return !(RectTransformUtility.ScreenPointToLocalPointInRectangle(_passThroughRect, sp, eventCamera, out var local)
                && _passThroughRect.rect.Contains(local));
        }
    }
}
