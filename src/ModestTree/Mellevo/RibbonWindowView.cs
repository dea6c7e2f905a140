using UnityEngine;
using ModestTree.Dalrelor;
using ModestTree.DorriZa;
using Zenject;
using ModestTree.Util;
using ModestTree;

namespace ModestTree.Mellevo
{
    /// <summary>
    /// Provide a UI including a place for the file menu button along with other common buttons and entries
    /// Also display inside a tab, other tab options relating to loaded modules
    /// (In other words, the file menu button button and other buttons can not be removed or hidden)
    ///
    /// Has a window that can compact/hide tab option in order to smoothly and gracefully move between larger and smaller display
    ///
    /// Uses a <see cref="RibbonTabViewBase"/> <see cref="RibbonMiniButtonsViewBase"/> to handle displaying other modules
    /// Use the "RibbonTabView" <see cref="UiTagAttribute"/> with a <see cref="MgMonoControl"/> to make it the tab area
    /// Use the "MiniButtonsRoot" <see cref="UiTagAttribute"/> with a <see cref="RectTransform"/> to make it a Mini-Button Area
    /// *Optionally* rafactor and use the RibbonTabViewBase and RibbonMiniButtonsViewBase classes if new navigation abilities are not needed
    /// </summary>
    public class RibbonWindowView : WindowBase, IInitializable
    {
        [InjectAttribute]
        WindowManager _windowManager;

        [InjectAttribute]
        IUiFactory _uiFactory;

        [InjectOptionalAttribute]
        RibbonTabViewBase _tabView;

        [InjectOptionalAttribute]
        RibbonMiniButtonsViewBase _miniButtonView;

        float _fullSize;
        float _compactSize;

        [UiTagRoot]
        public MgMonoControl RootPanel
        {
            get;
            private set;
        }

        [UiTagAttribute("FileButton")]
        public MgButton FileButton
        {
            get;
            private set;
        }

        [UiTagAttribute("Ribbon")]
        public MgMonoControl RibbonTab
        {
            get;
            private set;
        }

        [UiTagAttribute("pnl_MiniButtons")]
        public RectTransform MiniButtonsRoot
        {
            get;
            private set;
        }

        [UiTagAttribute("CurrentFileName")]
        public MgText CurrentFileName
        {
            get;
            private set;
        }

        [UiTagAttribute("HideRibbon")]
        public MgToggle HideRibbon
        {
            get;
            private set;
        }

        [UiTagAttribute("togglebackground")]
        public MgMonoControl ToggleBackground
        {
            get;
            private set;
        }

        [UiTagAttribute("IsReadOnly")]
        public MgText ReadOnlyText
        {
            get;
            private set;
        }

        public override RectTransform MainPanel
        {
            get
            {
                return RootPanel.RectTransform;
            }
        }

        public float Height
        {
            get
            {
                return MainPanel.rect.height;
            }
        }

        public FixedVerticalSplitWindow VerticalWindow
        {
            get;
            set;
        }

        public RibbonTabViewBase TabView
        {
            get
            {
                return _tabView;
            }
        }

        public RibbonMiniButtonsViewBase MiniButtonView
        {
            get
            {
                return _miniButtonView;
            }
        }

        public void Initialize()
        {
            // Populates tagged properties first; everything below reads them.
            _uiFactory.Create().PopulateView(this);

            if (_tabView != null)
            {
                _tabView.RootPanel.RectTransform.SetParent(RibbonTab.RectTransform);
                _tabView.RootPanel.RectTransform.FillToParent();
            }

            if (_miniButtonView != null)
            {
                _miniButtonView.RootPanel.RectTransform.SetParent(MiniButtonsRoot);
                _miniButtonView.RootPanel.RectTransform.FillToParent();
            }

            // Sizes are measured once here; layout changes to the ribbon afterwards are not picked
            // up.
            _fullSize = this.RootPanel.RectTransform.rect.height;
            // Compact height drops only the toggle background's height, e.g. 120 - 80 = 40.
            _compactSize = _fullSize - ToggleBackground.RectTransform.rect.height;
        }

        public void Show()
        {
            // VerticalWindow must be set by the layout initializer before Show or Hide is called.
            RibbonTab.gameObject.SetActive(true);
            VerticalWindow.TopSize = _fullSize;
            _windowManager.InvalidateLayout();
        }

        public void Hide()
        {
            RibbonTab.gameObject.SetActive(false);
            VerticalWindow.TopSize = _compactSize;
            _windowManager.InvalidateLayout();
        }
    }
}
