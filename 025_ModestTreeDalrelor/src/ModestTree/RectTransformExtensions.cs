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

        public static void FillToParent(RectTransform transform)
        {
            UnityComponentExtensions.FillToParent(transform);
        }

        /// <summary>
        /// Sets the size along the axis with the current anchors and moves the rect so that its
        /// lower edge (left or bottom) stays where it was.
        /// </summary>
        public static void SetSizeAndPositionWithCurrentAnchors(this RectTransform transform, RectTransform.Axis axis, float size)
        {
            var i = (int)axis;
            var grow = size - transform.rect.size[i];
            transform.SetSizeWithCurrentAnchors(axis, size);
            var position = transform.anchoredPosition;
            position[i] += grow * transform.pivot[i];
            transform.anchoredPosition = position;
        }
    }
}
