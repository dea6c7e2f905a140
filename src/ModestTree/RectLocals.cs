using UnityEngine;

namespace ModestTree
{
    /// <summary>
    /// A RectTransform's local layout values (anchors, size delta, anchored position, pivot), kept
    /// apart from the transform so they can be computed, saved and applied later. ParentSize is
    /// the size of the parent rect they are laid out in; it matters only for stretched or
    /// proportional anchors.
    /// </summary>
    public struct RectLocals
    {
        public Vector2 AnchorMin;
        public Vector2 AnchorMax;
        public Vector2 SizeDelta;
        public Vector2 AnchoredPosition;
        public Vector2 Pivot;
        public Vector2 ParentSize;

        /// <summary>
        /// Places the rect horizontally: the given edge lies offset from the anchor (Left and
        /// Center measure rightwards, Right and CenterInverse leftwards) and the rect is size wide.
        /// A centred or stretched rect measures from the parent's side that the edge names.
        /// </summary>
        public void SetRect(HorzAnchor anchor, HorzEdge edge, float offset, float size)
        {
            float anchorMin, anchorMax;
            switch (anchor)
            {
                case HorzAnchor.Left: anchorMin = anchorMax = 0; break;
                case HorzAnchor.Center: anchorMin = anchorMax = 0.5f; break;
                case HorzAnchor.Right: anchorMin = anchorMax = 1; break;
                default: anchorMin = 0; anchorMax = 1; break;
            }
            var reference = anchor == HorzAnchor.Stretch || anchor == HorzAnchor.Proportional || anchor == HorzAnchor.Center
                ? (edge == HorzEdge.Right ? 1 : edge == HorzEdge.Left ? 0 : 0.5f)
                : anchorMin;
            SetAxis(0, anchor == HorzAnchor.Proportional, anchorMin, anchorMax,
                EdgeStart(reference * ParentSize.x, (int)edge, offset, size), size);
        }

        /// <summary>
        /// Places the rect vertically and size high: the given edge lies offset from the parent's
        /// side of that name (Bottom measures up from its bottom, Top down from its top); a centred
        /// edge lies offset from the anchor, or from the middle of a centred or stretched rect
        /// (Center upwards, CenterInverse downwards). Rows laid out against their anchor alone,
        /// with no parent size (MgTreeList's, MgList's), lie inside from a top or bottom anchor,
        /// whichever of the two edges is named.
        /// </summary>
        public void SetRect(VertAnchor anchor, VertEdge edge, float offset, float size)
        {
            float anchorMin, anchorMax;
            switch (anchor)
            {
                case VertAnchor.Bottom: anchorMin = anchorMax = 0; break;
                case VertAnchor.Center: anchorMin = anchorMax = 0.5f; break;
                case VertAnchor.Top: anchorMin = anchorMax = 1; break;
                default: anchorMin = 0; anchorMax = 1; break;
            }
            var sideEdge = edge == VertEdge.Top || edge == VertEdge.Bottom;
            if (ParentSize.y == 0 && sideEdge && (anchor == VertAnchor.Top || anchor == VertAnchor.Bottom))
            {
                edge = anchor == VertAnchor.Top ? VertEdge.Top : VertEdge.Bottom;
            }
            var reference = sideEdge ? (edge == VertEdge.Top ? 1 : 0)
                : anchor == VertAnchor.Stretch || anchor == VertAnchor.Proportional ? 0.5f
                : anchorMin;
            SetAxis(1, anchor == VertAnchor.Proportional, anchorMin, anchorMax,
                EdgeStart(reference * ParentSize.y, (int)edge, offset, size), size);
        }

        // Edges are numbered alike in HorzEdge and VertEdge: near side, Center, CenterInverse,
        // far side. Returns where the rect starts, measured from the parent's near side.
        static float EdgeStart(float reference, int edge, float offset, float size)
        {
            switch (edge)
            {
                case 0: return reference + offset;
                case 1: return reference + offset - size / 2;
                case 2: return reference - offset - size / 2;
                default: return reference - offset - size;
            }
        }

        void SetAxis(int axis, bool proportional, float anchorMin, float anchorMax, float start, float size)
        {
            var parentSize = ParentSize[axis];
            if (proportional && parentSize > 0)
            {
                anchorMin = start / parentSize;
                anchorMax = (start + size) / parentSize;
            }
            var offsetMin = start - anchorMin * parentSize;
            var offsetMax = start + size - anchorMax * parentSize;
            AnchorMin[axis] = anchorMin;
            AnchorMax[axis] = anchorMax;
            SizeDelta[axis] = offsetMax - offsetMin;
            AnchoredPosition[axis] = offsetMin + SizeDelta[axis] * Pivot[axis];
        }

        public Vector2 GetSize()
        {
            return SizeDelta + Vector2.Scale(AnchorMax - AnchorMin, ParentSize);
        }

        /// <summary>
        /// The rect in the parent's space, measured from the parent's bottom-left corner.
        /// </summary>
        public Rect GetRect()
        {
            var size = GetSize();
            var offsetMin = AnchoredPosition - Vector2.Scale(SizeDelta, Pivot);
            return new Rect(offsetMin + Vector2.Scale(AnchorMin, ParentSize), size);
        }
    }

    public static class RectLocalsExtensions
    {
        public static RectLocals GetLocals(this RectTransform source)
        {
            var parent = source.parent as RectTransform;
            return new RectLocals
            {
                AnchorMin = source.anchorMin,
                AnchorMax = source.anchorMax,
                SizeDelta = source.sizeDelta,
                AnchoredPosition = source.anchoredPosition,
                Pivot = source.pivot,
                ParentSize = parent == null ? Vector2.zero : parent.rect.size,
            };
        }

        public static void SetLocals(this RectTransform source, RectLocals locals)
        {
            source.anchorMin = locals.AnchorMin;
            source.anchorMax = locals.AnchorMax;
            source.pivot = locals.Pivot;
            source.sizeDelta = locals.SizeDelta;
            source.anchoredPosition = locals.AnchoredPosition;
        }
    }
}
