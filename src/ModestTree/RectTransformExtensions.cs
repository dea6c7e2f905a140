using UnityEngine;

namespace ModestTree
{
    /// <summary>
    /// Places a RectTransform along one axis through its RectLocals: the given edge lies offset
    /// from the anchor and the rect is size long (or keeps its current length).
    /// </summary>
    public static class RectTransformExtensions
    {
        public static void SetRect(this RectTransform transform, HorzAnchor anchor, HorzEdge edge, float offset = 0)
        {
            SetRect(transform, anchor, edge, offset, transform.rect.width);
        }

        public static void SetRect(this RectTransform transform, HorzAnchor anchor, HorzEdge edge, float offset, float size)
        {
            var locals = transform.GetLocals();
            locals.SetRect(anchor, edge, offset, size);
            transform.SetLocals(locals);
        }

        public static void SetRect(this RectTransform transform, VertAnchor anchor, VertEdge edge, float offset = 0)
        {
            SetRect(transform, anchor, edge, offset, transform.rect.height);
        }

        public static void SetRect(this RectTransform transform, VertAnchor anchor, VertEdge edge, float offset, float size)
        {
            var locals = transform.GetLocals();
            locals.SetRect(anchor, edge, offset, size);
            transform.SetLocals(locals);
        }

        // The rect's position and length along the axis: x and width, or y and height.
        public static void SetRect(this RectTransform transform, HorzAnchor anchor, HorzEdge edge, Rect bounds)
        {
            SetRect(transform, anchor, edge, bounds.x, bounds.width);
        }

        // The bounds run up from the parent's bottom whichever edge is named: the rect is anchored
        // by that edge and then moved to start at bounds.y.
        public static void SetRect(this RectTransform transform, VertAnchor anchor, VertEdge edge, Rect bounds)
        {
            var locals = transform.GetLocals();
            locals.SetRect(anchor, edge, 0, bounds.height);
            locals.AnchoredPosition.y += bounds.y - locals.GetRect().y;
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

        /// <summary>
        /// The rect that the transform's world corners span (x and y at the lower left corner).
        /// </summary>
        public static Rect GetWorldCornersRect(this RectTransform transform)
        {
            var corners = new Vector3[4];
            transform.GetWorldCorners(corners);
            return Rect.MinMaxRect(corners[0].x, corners[0].y, corners[2].x, corners[2].y);
        }
    }
}
