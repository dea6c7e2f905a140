/*
 * A scrollable control: a content rect inside a viewport, enable flags for each axis, scrollbars
 * with visibility modes and spacing, anchoring edges, and a scroll position given both in pixels
 * and as normalized values.
 */
using ModestTree.Dalrelor.Unity;
using Assert = ModestTree.Assert;
using UnityEngine.UI;
using UnityEngine;
using UnityEngine.EventSystems;

namespace ModestTree.Dalrelor
{
    public interface IMgScrollPanel
        : IMgControl
    {
        RectTransform Content { get; set; }
        RectTransform Viewport { get; set; }

        bool Vertical { get; set; }
        bool Horizontal { get; set; }

        /// <summary>
        /// Each axis has its own IMgScrollbar, paired with the visibility mode and spacing declared
        /// below for the same axis.
        /// </summary>
        IMgScrollbar VerticalScrollbar { get; set; }
        IMgScrollbar HorizontalScrollbar { get; set; }

        MgScrollbarVisibility VerticalScrollbarVisibility { get; set; }
        MgScrollbarVisibility HorizontalScrollbarVisibility { get; set; }

        MgScrollPanelVerticalEdge VerticalEdge { get; set; }
        MgScrollPanelHorizontalEdge HorizontalEdge { get; set; }

        float VerticalPixelScrollValue { get; set; }
        float HorizontalPixelScrollValue { get; set; }

        float VerticalScrollbarSpacing { get; set; }
        float HorizontalScrollbarSpacing { get; set; }

        float VerticalNormalizedPosition { get; set; }
        float HorizontalNormalizedPosition { get; set; }
        /// <summary>
        /// Holds both axes in one Vector2, alongside the separate per-axis properties above.
        /// </summary>
        UnityEngine.Vector2 NormalizedPosition { get; set; }

        /// <summary>
        /// These share the names of Unity's ILayoutController methods, though this interface does
        /// not extend it.
        /// </summary>
        void SetLayoutHorizontal();
        void SetLayoutVertical();
    }
}
