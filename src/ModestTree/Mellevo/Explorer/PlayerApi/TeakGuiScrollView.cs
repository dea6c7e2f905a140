/*
 * Draws a scrolling container and renders its child elements inside it. Children use coordinates
 * inside the scroll area. Each time the child list changes, the scrolled content area is
 * recomputed as the box that holds every child rect together with the origin.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ModestTree.Mellevo.Explorer.PlayerApi
{
    /// <summary>
    /// A scroll view, knows as a container that allows scrolling it's rect, shifting all elements added to it.
    /// </summary>
    public class TeakGuiScrollView : ITeakGuiElement
    {
        private readonly List<ITeakGuiElement> _children = new List<ITeakGuiElement>();
        /// <summary>
        /// The content area passed to BeginScrollView. It is only recomputed when children are
        /// added, removed or cleared, so moving or resizing a child afterwards does not change it.
        /// </summary>
        private Rect _innerRect = Rect.zero;

        public TeakGuiScrollView()
        {
            Id = Guid.NewGuid();
        }

        public Guid Id { get; private set; }

        public string Name { get; set; }

        public Rect Rect { get; set; }

        public Vector2 ScrollPosition { get; set; }

        public bool AlwaysShowHorizontal { get; set; }

        public bool AlwaysShowVertical { get; set; }

        public bool DisplayBackground { get; set; }

        [TeakIgnore]
        public void Render()
        {
            // BeginScrollView returns the position changed by user scrolling, and it is stored
            // back so that the scroll position carries over between frames.
            ScrollPosition = GUI.BeginScrollView(Rect, ScrollPosition, _innerRect, AlwaysShowHorizontal, AlwaysShowVertical);

            if (DisplayBackground)
            {
                GUI.Box(_innerRect, GUIContent.none);
            }

            for (var i = 0; i < _children.Count; i++)
            {
                _children[i].Render();
            }

            // Must pair with BeginScrollView; every child Render call runs between the two calls.
            GUI.EndScrollView();
        }

        public void AddChild(ITeakGuiElement child)
        {
            _children.Add(child);
            CalculateInternalRect();
        }

        public void RemoveChild(ITeakGuiElement child)
        {
            _children.Remove(child);
            CalculateInternalRect();
        }

        public void ClearChildren()
        {
            _children.Clear();
            CalculateInternalRect();
        }

        [TeakIgnore]
        private void CalculateInternalRect()
        {
            if (_children.Count == 0)
            {
                _innerRect = Rect.zero;
            }

            // The bounds start at 0, so the origin is always inside the result. For example, one
            // child at Rect(10,20,30,40) gives Rect(0,0,40,60). With no children the loop does not
            // run and the result is a zero rect.
            float minX = 0f;
            float maxX = 0f;
            float minY = 0f;
            float maxY = 0f;
            foreach (var child in _children)
            {
                var childRect = child.Rect;

                minX = Mathf.Min(minX, childRect.xMin);
                maxX = Mathf.Max(maxX, childRect.xMax);
                minY = Mathf.Min(minY, childRect.yMin);
                maxY = Mathf.Max(maxY, childRect.yMax);
            }
            _innerRect = Rect.MinMaxRect(minX, minY, maxX, maxY);
        }
    }
}
