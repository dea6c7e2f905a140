/*
 * Layers child windows in one panel, each filling the stack's full bounds. List order is draw
 * order: each child's depth is its index, so the last window pushed or moved to the top gets the
 * highest sibling index. The panel is created on the first layout. Subclasses can change how each
 * child is placed by overriding SetLayout, which reads the shared child rect.
 */
using System.Collections.Generic;
using ModestTree.Dalrelor;
using UnityEngine;
using Zenject;

namespace ModestTree.DorriZa
{
    public class WindowStack : WindowBase
    {
        protected readonly List<IWindow> _windows = new List<IWindow>();

        protected RectTransform _mainPanel;

        /// <summary>
        /// Names the stack's panel when a subclass creates it.
        /// </summary>
        public string Name
        {
            get; set;
        }

        public override RectTransform MainPanel
        {
            get { return _mainPanel; }
        }

        public override void Dispose()
        {
            // Each child is disposed before the list is cleared, so a disposed child is never laid
            // out again.
            foreach (var w in _windows)
            {
                w.Dispose();
            }
            _windows.Clear();

            // The panel exists only after a first PerformLayout, which is why it is checked for
            // null.
            if (_mainPanel != null)
            {
                Object.Destroy(_mainPanel.gameObject);
            }

            base.Dispose();
        }

        public void PushWindow(IWindow window)
        {
            // Duplicates are not checked, so pushing the same window twice lists it twice.
            _windows.Add(window);
        }

        public void RemoveWindow(IWindow window)
        {
            _windows.Remove(window);
        }

        public void MoveToTop(IWindow window)
        {
            // Removing and then adding moves the window to the end. If it was not in the list,
            // Remove does nothing and the window is simply added.
            _windows.Remove(window);
            _windows.Add(window);
        }

        public override void PerformLayout(object parent, RectTransform container, Rect bounds)
        {
            if (_mainPanel == null)
            {
                // The panel must exist before the base layout parents and positions it.
                _mainPanel = new GameObject("Window Stack").AddComponent<RectTransform>();
            }

            base.PerformLayout(parent, container, bounds);

            // Children get a rect at the origin with the stack's size, so each one covers the
            // stack's panel. Example: bounds at x 40, y 10 with size 300 by 200 give each child 0,
            // 0, 300, 200.
            _childBounds = new Rect(0, 0, bounds.width, bounds.height);

            for (int i = 0; i < _windows.Count; i++)
            {
                SetLayout(i);
            }
        }

        protected Rect _childBounds;

        /// <summary>
        /// Runs for each index from 0 upward. It sets the child's depth and lays it out using the
        /// shared _childBounds computed just before the loop.
        /// </summary>
        protected virtual void SetLayout(int index)
        {
            _windows[index].SetDepth(index);
            _windows[index].PerformLayout(this, _mainPanel, _childBounds);
        }

        public class Factory : PlaceholderFactory<WindowStack>
        {
        }
    }
}
