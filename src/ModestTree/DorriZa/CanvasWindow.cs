/*
 * Builds a full-screen content root under the given canvas and lays out a list of window stacks
 * inside it. The constructor creates the root and stretches it over the canvas, PushStack appends
 * stacks, and PerformLayout runs the base layout and then lays out every pushed stack, in push
 * order, into that root using the same bounds. Dispose destroys the root object before running the
 * base cleanup.
 */
using System.Collections.Generic;
using ModestTree.Dalrelor;
using UnityEngine;
using Zenject;

namespace ModestTree.DorriZa
{
    // This is like a DockManager but it covers the entire screen and it is not designed to be dockable
    // We are expecting to add multiple of these to the same window in some cases
    public class CanvasWindow : WindowBase
    {
        /// <summary>
        /// Kept in push order, so a stack pushed later is laid out after the ones before it.
        /// </summary>
        readonly List<WindowStack> _windowStacks = new List<WindowStack>();
        readonly IInstantiator _instantiator;
        readonly RectTransform _content;
        readonly MgCanvas _canvas;
        readonly string _title;

        public CanvasWindow(IInstantiator instantiator, MgCanvas canvas, string title)
        {
            _instantiator = instantiator;
            _canvas = canvas;
            _title = title;

            // FillToParent runs after SetParent, so the new root is stretched to cover the whole
            // canvas.
            _content = _instantiator.InstantiateComponentOnNewGameObject<RectTransform>("Content Root");
            _content.SetParent(_canvas.transform);
            _content.FillToParent();
        }

        public override string Title
        {
            get { return _title; }
        }

        public override RectTransform MainPanel
        {
            get { return _content; }
        }

        public void PushStack(WindowStack stack)
        {
            _windowStacks.Add(stack);
        }

        public override void PerformLayout(object parent, RectTransform container, Rect bounds)
        {
            base.PerformLayout(parent, container, bounds);
            foreach (var stack in _windowStacks)
            {
                // Each stack gets the content root as its container rather than the container
                // passed in.
                stack.PerformLayout(parent, MainPanel, bounds);
            }
        }

        public override void Dispose()
        {
            UnityEngine.Object.Destroy(_content.gameObject);
            base.Dispose();
        }

        /// <summary>
        /// Zenject injects the instantiator; callers pass only the canvas and the title.
        /// </summary>
        public class Factory
            : PlaceholderFactory<MgCanvas, string, CanvasWindow>
        {
        }
    }
}
