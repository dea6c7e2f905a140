/*
 * Builds a menu of window types that can still be opened, shows it, and hands the picked window
 * back through an enumerator. Show first counts the windows in the dock, from every tab group in
 * the flattened node tree and from the four pin lists, but only those with a non-zero Limit. Each
 * id the factory offers becomes a menu entry unless its counted instances have reached their
 * limit, and picking an entry creates the window in that entry's callback. The enumerator yields
 * null each frame while the menu is open, then yields the created window, or null if nothing was
 * picked.
 */
using System;
using ModestTree.Util;
using System.Collections.Generic;
using UnityEngine;

namespace ModestTree.DorriZa
{
    public class TabAddMenuHandler
    {
        readonly ILocalizer _localizer;
        readonly DockTabFactory _dockTabFactory;
        readonly WindowMenu _menuHandler;
        readonly DockRoot _dockRoot;

        public TabAddMenuHandler(
            WindowMenu menuHandler,
            DockTabFactory dockTabFactory,
            ILocalizer localizer,
            DockRoot dockRoot)
        {
            _localizer = localizer;
            _dockTabFactory = dockTabFactory;
            _menuHandler = menuHandler;
            _dockRoot = dockRoot;
        }

        public IEnumerator<IWindow> Show(Vector2 canvasPosition)
        {
            var allowedWindowsMenu = new WindowMenuItem
            {
                Text = "",
                IsEnabled = true,
            };

            IWindow window = null;

            // Both dictionaries ignore case, so ids that differ only in letter case share one
            // count and one limit.
            var windowCount = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            var windowLimit = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            var dockNodes = new List<DockNode>();
            _dockRoot.RootNode.FlattenNodes(dockNodes);
            foreach (var dockNode in dockNodes)
            {
                if (dockNode is DockTabGroup)
                {
                    foreach (var win in (dockNode as DockTabGroup).Windows)
                    {
                        AddWindowId(win, windowCount, windowLimit);
                    }
                }
            }
            foreach (var pin in _dockRoot.LeftPins)
            {
                AddWindowId(pin.Window, windowCount, windowLimit);
            }
            foreach (var pin in _dockRoot.RightPins)
            {
                AddWindowId(pin.Window, windowCount, windowLimit);
            }
            foreach (var pin in _dockRoot.TopPins)
            {
                AddWindowId(pin.Window, windowCount, windowLimit);
            }
            foreach (var pin in _dockRoot.BottomPins)
            {
                AddWindowId(pin.Window, windowCount, windowLimit);
            }

            foreach (var windowId in _dockTabFactory.WindowIds)
            {
                // Ids with no recorded limit are always offered. Example: an id with Limit 1 and
                // one open instance has limit 1 and count 1, and 1 > 1 is false, so it is left out
                // of the menu.
                if (!windowLimit.ContainsKey(windowId) || windowLimit[windowId] > windowCount[windowId])
                {
                    var menuItem = new WindowMenuItem
                    {
                        Text = _localizer.Localize(_dockTabFactory.GetTitle(windowId)),
                        IsEnabled = true,
                        Callback = () =>
                        {
                            // Only one callback is expected per Show; a second one would trip this
                            // assert before it could overwrite the first window.
                            Assert.IsNull(window);
                            window = _dockTabFactory.CreateWindow(windowId);
                        }
                    };
                    allowedWindowsMenu.Children.Add(menuItem);
                }
            }

            _menuHandler.ShowMenu(allowedWindowsMenu, canvasPosition);
            while (_menuHandler.IsOpen)
            {
                yield return null;
            }
            yield return window;
        }

        void AddWindowId(IWindow window, Dictionary<string, int> windowCount, Dictionary<string, int> windowLimit)
        {
            // A Limit of 0 means unlimited here, so such windows are not counted at all. The limit
            // stored for an id comes from the first instance seen, and later instances only raise
            // the count.
            if(window.Limit != 0)
            {
                if (!windowCount.ContainsKey(window.Id))
                {
                    windowCount.Add(window.Id, 1);
                    windowLimit.Add(window.Id, window.Limit);
                }
                else
                {
                    windowCount[window.Id] = windowCount[window.Id] + 1;
                }
            }
        }
    }
}
