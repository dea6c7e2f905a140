/*
 * Places children left to right and wraps to a new row when a child would overflow the available
 * width, then returns the size the content needs. A bitmask marks which children may shrink to fit
 * the space left on the current row. ApplyLayout lays out the direct children, reruns layout
 * inside any child that has its own wrapping handler, and then sizes itself from the result.
 */
using System.Collections.Generic;
using System.Linq;
using ModestTree.Dalrelor;
using UnityEngine;

namespace ModestTree.Util
{
    public class WrappingHorizontalLayoutHandler : MgHorizontalLayoutHandler
    {
        /// <summary>
        /// Bit i set means the child at index i may be narrowed; only indices 0 to 31 have their
        /// own bit.
        /// </summary>
        private int _resizableChildrenBitwise;

        public int ResizableChildrenBitwise
        {
            get => _resizableChildrenBitwise;
            set
            {
                if (_resizableChildrenBitwise != value)
                {
                    _resizableChildrenBitwise = value;
                }
            }
        }

        public void SetChildIsResizable(int childIndex, bool isResizable)
        {
            // The bit is cleared first and set again only when resizable, so one call can both set
            // and unset it; for example, mask 0b101 with (2, false) becomes 0b001.
            _resizableChildrenBitwise &= ~(1 << childIndex);
            if (isResizable)
            {
                _resizableChildrenBitwise |= 1 << childIndex;
            }
        }
        public bool IsChildResizable(int i)
        {
            return (_resizableChildrenBitwise & (1 << i)) > 0;
        }

        public override void ApplyLayout()
        {
            var sizes = LayoutChildren(RectChildren, true);
            LayoutSelf(sizes);
        }

        public Vector2 LayoutChildren(IEnumerable<RectTransform> children,
            bool recurseChildren = false,
            float parentWidth = -1)
        {
            // A negative width means none was given. The handler then uses its own width, or its
            // parent's width when the parent is a RectTransform without a sequential layout
            // handler.
            if (parentWidth < 0)
            {
                parentWidth = RectTransform.rect.width;
                if ((RectTransform.parent.transform as RectTransform) != null
                 && !RectTransform.parent!.TryGetComponent<MgSequentialLayoutHandler>(out _))
                {
                    parentWidth = (RectTransform.parent.transform as RectTransform).rect.width;
                }
            }
            // Children start at PaddingStart, so that padding comes off the usable width.
            var containerWidth = parentWidth - PaddingStart;
            float maxRowWidth = 0;
            
            // Reset cell position and row info
            var cellXPos   = 0f;
            var rowHeight  = 0f;
            var rowYOffset = Indent;
            
            var childList = children.ToList();
            // The index counts inactive children too, so resizable bits follow sibling order, not
            // visible position.
            for (int childIndex = 0; childIndex < childList.Count; childIndex++)
            {
                var child = childList[childIndex];
                if (child.gameObject.activeSelf == false)
                    continue;

                if (cellXPos > 0)
                {
                    cellXPos += Spacing;
                }
                var childWidth = Mathf.Min(child.rect.width, containerWidth);
                if (IsChildResizable(childIndex))
                {
                    // Example: with containerWidth 300, cellXPos 250 and a resizable child 120
                    // wide, the width becomes min(120, max(50, 80)) = 80. Then 250 + 80 - 300 = 30
                    // exceeds 0.5, so the child wraps and gets min(120, 300) = 120 on the new row.
                    childWidth = Mathf.Min(childWidth, Mathf.Max(containerWidth - cellXPos, 80));
                }

                // An overshoot of up to half a unit still keeps the child on the current row.
                if (cellXPos + childWidth - containerWidth > .5f)
                {
                    // Rows stack downward from Indent, and each new row starts below the tallest
                    // child of the previous row.
                    rowYOffset += rowHeight;

                    rowHeight  = 0f;
                    cellXPos   = 0f;
                    childWidth = Mathf.Min(child.rect.width, containerWidth);
                }

                child.SetInsetAndSizeFromParentEdge(
                    RectTransform.Edge.Left,
                    PaddingStart + cellXPos,
                    childWidth);

                // Text children get their preferred text height; others keep their current height.
                var childHeight = GetPreferredHeight(child);
                child.SetInsetAndSizeFromParentEdge(
                    RectTransform.Edge.Top, 
                    rowYOffset,
                    childHeight);
                
                // child.rect.height already holds the height just set, so the row height tracks
                // the tallest child placed so far.
                rowHeight  = Mathf.Max(child.rect.height, rowHeight);
                cellXPos   += childWidth;
                maxRowWidth = Mathf.Max(maxRowWidth,  cellXPos);
            }

            // Nested handlers run after this level has set their widths, so they wrap against the
            // new sizes.
            if (recurseChildren)
            {
                foreach (var child in childList)
                {
                    if (child.TryGetComponent<WrappingHorizontalLayoutHandler>(out var childLayoutHandler))
                    {
                        childLayoutHandler.ApplyLayout();
                    }
                }
            }
            
            // Example: with PaddingStart 10, widest row 250, parentWidth 240, Indent 5 and two
            // rows of height 20, the result is (240, 45).
            return new Vector2(
                Mathf.Min(maxRowWidth + PaddingStart, parentWidth),
                rowYOffset + rowHeight);
        }
        private float GetPreferredHeight(RectTransform child)
        {
            if (child.TryGetComponent<IMgText>(out var component))
            {
                // Text height is measured against the child's own width.
                return component.GetPreferredHeightForText(
                    component.Text, 
                    child.rect.width);
            }
            return child.rect.height;
        }
    }
}
