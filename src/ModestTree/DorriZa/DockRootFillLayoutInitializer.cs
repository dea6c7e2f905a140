/*
 * Sets up the window hierarchy once at startup. The dock root and then the window menu are pushed
 * onto the window stack. The window manager then gets the main canvas's RectTransform as its
 * container and the stack as its root window. Finally the dock root receives a new root node from
 * the factory.
 */
using ModestTree.Dalrelor;
using UnityEngine;
using Zenject;

namespace ModestTree.DorriZa
{
    // Initialize this first because it estsablishes the view and controller hierarchies
    public class DockRootFillLayoutInitializer : IInitializable
    {
        readonly IFactory<DockNode> _rootNodeFactory;
        readonly WindowManager _windowManager;
        readonly MgCanvas _mainCanvas;
        readonly WindowMenu _windowMenu;
        readonly WindowStack _windowStack;
        readonly DockRoot _dockRoot;

        public DockRootFillLayoutInitializer(
            DockRoot dockRoot,
            WindowStack windowStack,
            WindowMenu windowMenu,
            MgCanvas mainCanvas,
            WindowManager windowManager,
            IFactory<DockNode> rootNodeFactory)
        {
            _rootNodeFactory = rootNodeFactory;
            _windowManager = windowManager;
            _mainCanvas = mainCanvas;
            _windowMenu = windowMenu;
            _windowStack = windowStack;
            _dockRoot = dockRoot;
        }

        public void Initialize()
        {
            // The dock root is pushed before the menu, so the two sit in the stack in that order.
            _windowStack.PushWindow(_dockRoot);
            _windowStack.PushWindow(_windowMenu);

            _windowManager.Container = _mainCanvas.GetComponent<RectTransform>();
            _windowManager.RootWindow = _windowStack;
            // The dock root must not have a root node yet, so a second Initialize on the same dock
            // root fails this assert.
            Assert.IsNull(_dockRoot.RootNode);
            _dockRoot.RootNode = _rootNodeFactory.Create();
        }
    }
}
