/*
 * Describes one context menu entry: its display text, a delegate asked whether the entry is
 * enabled, and the action run when it is selected.
 */
using System;

namespace ModestTree.DorriZa
{
    public class ContextMenuActionItem
    {
        public string DisplayName;
        public Func<bool> IsEnabled;
        public Action OnSelected;

        public ContextMenuActionItem(string display, Func<bool> isEnabledDelegate, Action onSelected)
        {
            DisplayName = display;
            IsEnabled = isEnabledDelegate;
            OnSelected = onSelected;
        }

        public ContextMenuActionItem(string display, Action onSelected)
        {
            DisplayName = display;
            IsEnabled = AlwaysEnabledDefault;
            OnSelected = onSelected;
        }

        /// <summary>
        /// This shared delegate always returns true, so items built by the two-argument constructor
        /// are always enabled.
        /// </summary>
        static readonly Func<bool> AlwaysEnabledDefault = () => true;
    }
}
