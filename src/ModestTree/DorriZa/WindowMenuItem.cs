using System;
using System.Collections.Generic;

namespace ModestTree.DorriZa
{
    /// <summary>
    /// One entry of a WindowMenu. An item with children opens them as a submenu; a leaf runs its
    /// Callback when picked. The root item itself is never shown, only its children.
    /// </summary>
    public class WindowMenuItem
    {
        public string Text;
        public bool IsEnabled;
        public Action Callback;
        public readonly List<WindowMenuItem> Children = new List<WindowMenuItem>();

        /// <summary>
        /// For callers that pick from a list by position: the callback hears the index given here.
        /// </summary>
        public void SetCallback(Action<int> callback, int index)
        {
            Callback = () => callback(index);
        }
    }
}
