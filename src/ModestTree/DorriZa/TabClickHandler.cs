/*
 * Turns mouse clicks on tab buttons into window actions. A middle click closes a closable window,
 * a right click opens a menu with Close (only when closable) and Maximize, and the tab's close
 * button closes it. The handler follows the tab registry, hooking each tab as it is added and
 * unhooking it as it is removed, and Initialize also hooks tabs that already exist. Each hooked
 * button carries its TabView as a tag under TagId, which is how a click handler finds out which
 * tab was hit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Zenject;
using ModestTree.Dalrelor;
using ModestTree.Util;

namespace ModestTree.DorriZa
{
    public class TabClickHandler : IInitializable, IDisposable
    {
        const string TagId = "MwTabClickHandler";

        readonly List<TabView> _watchedTabs = new List<TabView>();
        readonly WindowMenuBuilderFromPath _menuBuilder;
        readonly WindowMenu _windowMenu;
        readonly WindowManager _windowManager;
        readonly DockRoot _dockRoot;
        readonly EventManager _eventManager;
        readonly TabButtonRegistry _tabRegistry;

        public TabClickHandler(
            TabButtonRegistry tabRegistry,
            EventManager eventManager,
            DockRoot dockRoot,
            WindowManager windowManager,
            WindowMenu windowMenu,
            WindowMenuBuilderFromPath menuBuilder)
        {
            _menuBuilder = menuBuilder;
            _windowMenu = windowMenu;
            _windowManager = windowManager;
            _dockRoot = dockRoot;
            _eventManager = eventManager;
            _tabRegistry = tabRegistry;
        }

        public void Initialize()
        {
            _tabRegistry.TabAdded += _eventManager.Add<TabView>(WatchTab);
            _tabRegistry.TabRemoved += _eventManager.Add<TabView>(UnwatchTab);
            foreach (var tab in _tabRegistry.AllTabs)
            {
                WatchTab(tab);
            }
        }

        public void Dispose()
        {
            _tabRegistry.TabAdded -= _eventManager.Remove<TabView>(WatchTab);
            _tabRegistry.TabRemoved -= _eventManager.Remove<TabView>(UnwatchTab);
            // ToList copies the list because UnwatchTab removes from _watchedTabs during the loop.
            foreach (var tab in _watchedTabs.ToList())
            {
                UnwatchTab(tab);
            }
            _eventManager.Dispose();
        }

        void WatchTab(TabView tab)
        {
            _watchedTabs.Add(tab);
            tab.Button.MouseClick += _eventManager.Add<MgMouseClickArgs>(OnButtonClick);
            tab.Button.AddTag(TagId, tab);

            tab.CloseButton.MouseClick += _eventManager.Add<MgMouseClickArgs>(OnCloseButtonClick);
            tab.CloseButton.AddTag(TagId, tab);
        }

        void UnwatchTab(TabView tab)
        {
            _watchedTabs.RemoveWithConfirm(tab);
            tab.Button.MouseClick -= _eventManager.Remove<MgMouseClickArgs>(OnButtonClick);
            tab.Button.RemoveTag(TagId);

            tab.CloseButton.MouseClick -= _eventManager.Remove<MgMouseClickArgs>(OnCloseButtonClick);
            tab.CloseButton.RemoveTag(TagId);
        }

        void OnButtonClick(MgMouseClickArgs args)
        {
            // Left clicks are not handled here and are left unused.
            if(args.Button == MouseButtons.Middle)
            {
                args.Use();
                var tab = args.Control.GetTag<TabView>(TagId);
                if(tab.Window.IsCloseable)
                {
                    CloseTab(tab);
                }
            }
            else if (args.Button == MouseButtons.Right)
            {
                args.Use();
                var tab = args.Control.GetTag<TabView>(TagId);
                OpenMenu(tab, args.GetMouseCanvasPosition(tab.Button.MgCanvas));
            }
        }

        void OnCloseButtonClick(MgMouseClickArgs args)
        {
            // Unlike the middle click, the close button does not check IsCloseable before closing.
            args.Use();
            var tab = args.Control.GetTag<TabView>(TagId);
            CloseTab(tab);
        }

        void OpenMenu(TabView tab, Vector2 pos)
        {
            // The shared builder is cleared first so that items from an earlier menu are not
            // carried over.
            _menuBuilder.Clear();
            if(tab.Window.IsCloseable)
            {
                Log.Info(tab.Window + " Window is closable: " + tab.Label.text);
                _menuBuilder.AddItem("Close", () => CloseTab(tab));
            }
            _menuBuilder.AddItem("Maximize", () => MaximizeTab(tab));
            _windowMenu.ShowMenu(_menuBuilder.BuildMenu(), pos);
        }

        void MaximizeTab(TabView tab)
        {
            // Sets the full-screen window, then invalidates the layout so the window manager
            // redoes it.
            _dockRoot.FullScreenWindow = tab.Window;
            _windowManager.InvalidateLayout();
        }

        void CloseTab(TabView tab)
        {
            // The window is detached from the dock before it is disposed. The layout is compacted
            // and invalidated only after the tree no longer holds the window.
            _dockRoot.DetachWindow(tab.Window);
            tab.Window.Dispose();
            _dockRoot.OptimizeDockLayout();
            _windowManager.InvalidateLayout();
        }
    }
}
