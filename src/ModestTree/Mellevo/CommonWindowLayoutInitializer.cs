/*
 * Builds the main window layout and hands it to the window manager. A bottom split puts the status
 * bar below, and its top half is a second split with the ribbon above the content area. The two
 * menu windows are pushed onto the window stack after that layout, and the stack then becomes the
 * manager's root window, drawn into the canvas tagged "WindowCanvas". Each split's fixed size is
 * taken from the view's current height, so the status bar and ribbon views must already be
 * populated when Initialize runs.
 */
using UnityEngine;
using ModestTree.Dalrelor;
using ModestTree.DorriZa;
using ModestTree;
using UniRx.Triggers;
using UnityEngine.Events;
using UniRx;
using Zenject;

namespace ModestTree.Mellevo
{
    public class CommonWindowLayoutInitializer : IInitializable
    {
        readonly WindowManager _windowManager;
        readonly WindowStack _windowStack;
        readonly MgCanvas _mainCanvas;
        readonly IWindow _contentRoot;
        readonly FixedVerticalSplitWindow.Factory _fixedVerticalSplitFactory;
        readonly StatusBarWindowView _statusWindow;
        readonly RibbonWindowView _ribbonWindow;
        readonly WindowMenu _windowMenu;
        readonly CommonFileMenuView _fileMenuView;

        public CommonWindowLayoutInitializer(
            WindowManager windowManager,
            WindowStack windowStack,
            [Inject(Id = "WindowCanvas")]
            MgCanvas mainCanvas,
            [InjectOptional]
            IWindow contentRoot,
            DockRoot dockRoot,
            FixedVerticalSplitWindow.Factory fixedVerticalSplitFactory,
            StatusBarWindowView statusWindow,
            RibbonWindowView ribbonWindow,
            WindowMenu windowMenu,
            CommonFileMenuView fileMenuView)
        {
            _windowManager = windowManager;
            _windowStack = windowStack;
            _mainCanvas = mainCanvas;
            // If no IWindow is bound, the dock root becomes the content area under the ribbon.
            _contentRoot = contentRoot ?? dockRoot;
            _fixedVerticalSplitFactory = fixedVerticalSplitFactory;
            _statusWindow = statusWindow;
            _ribbonWindow = ribbonWindow;
            _windowMenu = windowMenu;
            _fileMenuView = fileMenuView;
        }

        public void Initialize()
        {
            // The split tree is pushed first. The window menu and file menu views follow it on the
            // stack.
            _windowStack.PushWindow(CreateStatusBarSplit());
            _windowStack.PushWindow(_windowMenu);
            _windowStack.PushWindow(_fileMenuView);

            _windowManager.Container = _mainCanvas.GetComponent<RectTransform>();
            _windowManager.RootWindow = _windowStack;
        }

        FixedVerticalSplitWindow CreateStatusBarSplit()
        {
            var bottomSplit = _fixedVerticalSplitFactory.Create();
            bottomSplit.BottomWindow = _statusWindow;
            bottomSplit.TopWindow = CreateRibbonSplit();
            // Reading Height goes through the view's RootPanel, which is only set once the view's
            // own Initialize has populated it.
            bottomSplit.BottomSize = _statusWindow.Height;
            return bottomSplit;
        }

        FixedVerticalSplitWindow CreateRibbonSplit()
        {
            var topSplit = _fixedVerticalSplitFactory.Create();
            topSplit.TopWindow = _ribbonWindow;
            topSplit.BottomWindow = _contentRoot;
            topSplit.TopSize = _ribbonWindow.Height;
            // The ribbon keeps this split so that its Show and Hide can change TopSize between
            // full and compact heights.
            _ribbonWindow.VerticalWindow = topSplit;
            return topSplit;
        }
    }
}
