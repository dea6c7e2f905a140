/*
 * Sets up the window hierarchy at startup, without creating a dock root node. The dock root is
 * pushed onto the window stack, then the window menu. The window manager gets the RectTransform of
 * the canvas bound with id "WindowCanvas" as its container, and the stack as its root window.
 */
using ModestTree.Dalrelor;
using UnityEngine;
using Zenject;

namespace ModestTree.DorriZa
{
    // Initialize this first because it estsablishes the view and controller hierarchies
    public class WindowLayoutInitializerDockRootAndMenu : IInitializable
    {
        readonly MgCanvas _mainCanvas;
        readonly WindowManager _windowManager;
        readonly WindowStack _windowStack;
        readonly DockRoot _dockRoot;
        readonly WindowMenu _windowMenu;

        /// <summary>
        /// The canvas must be bound with the id "WindowCanvas"; an unnamed MgCanvas binding will
        /// not satisfy this parameter.
        /// </summary>
        public WindowLayoutInitializerDockRootAndMenu(
            [Inject(Id = "WindowCanvas")]MgCanvas mainCanvas,
            WindowManager windowManager,
            WindowMenu windowMenu,
            WindowStack windowStack,
            DockRoot dockRoot)
        {
            _mainCanvas = mainCanvas;
            _dockRoot = dockRoot;
            _windowManager = windowManager;
            _windowMenu = windowMenu;
            _windowStack = windowStack;
        }

        public void Initialize()
        {
            _windowStack.PushWindow(_dockRoot);
            _windowStack.PushWindow(_windowMenu);

            _windowManager.Container = _mainCanvas.GetComponent<RectTransform>();
            _windowManager.RootWindow = _windowStack;
        }
    }
}
