using UnityEngine;

namespace ModestTree
{
    /// <summary>
    /// Places a RectTransform along one axis through its RectLocals: the given edge lies offset
    /// from the anchor and the rect is size long (or keeps its current length).
    /// </summary>
    public static class RectTransformExtensions
    {
        public static void SetRect(this RectTransform transform, HorzAnchor anchor, HorzEdge edge, float offset)
        {
            SetRect(transform, anchor, edge, offset, transform.rect.width);
        }

        public static void SetRect(this RectTransform transform, HorzAnchor anchor, HorzEdge edge, float offset, float size)
        {
            var locals = transform.GetLocals();
            locals.SetRect(anchor, edge, offset, size);
            transform.SetLocals(locals);
        }

        public static void SetRect(this RectTransform transform, VertAnchor anchor, VertEdge edge, float offset)
        {
            SetRect(transform, anchor, edge, offset, transform.rect.height);
        }

        public static void SetRect(this RectTransform transform, VertAnchor anchor, VertEdge edge, float offset, float size)
        {
            var locals = transform.GetLocals();
            locals.SetRect(anchor, edge, offset, size);
            transform.SetLocals(locals);
        }

        /// <summary>
        /// Stretches the rect over the whole of its parent.
        /// </summary>
        public static void FillToParent(this RectTransform transform)
        {
            transform.anchorMin = Vector2.zero;
            transform.anchorMax = Vector2.one;
            transform.sizeDelta = Vector2.zero;
            transform.anchoredPosition = Vector2.zero;
        }
    }
}
