/*
 * Creates tab button views from the UI builder and keeps the list of live ones. It raises TabAdded
 * and TabRemoved so other handlers can hook or unhook each tab, and every allocated tab must be
 * freed before disposal.
 */
using System;
using System.Collections.Generic;
using ModestTree.Util;

namespace ModestTree.DorriZa
{
    public class TabButtonRegistry : IDisposable
    {
        readonly UiBuilder _uiBuilder;
        readonly List<TabView> _allTabs = new List<TabView>();

        public TabButtonRegistry(
            UiBuilder uiBuilder)
        {
            _uiBuilder = uiBuilder;
        }

        public event Action<TabView> TabAdded = (x) => { };
        public event Action<TabView> TabRemoved = (x) => { };

        public IEnumerable<TabView> AllTabs
        {
            get
            {
                return _allTabs;
            }
        }

        public void Dispose()
        {
            Assert.That(_allTabs.Count == 0, "Tab was not returned to MwTabButtonRegistry");
        }

        public TabView AllocTabButton(string uiKey)
        {
            // The key is lowered before lookup, so callers may pass it in any letter case.
            uiKey = uiKey.ToLower();
            var uiReg = _uiBuilder.BuildUi(new UiKeyPair("WindowDockDecorations", uiKey));

            var tab = uiReg.CreateView<TabView>();
            tab.BackgroundInActive.gameObject.SetActive(false);
            tab.DefaultLocals = uiReg.RootInfo.Locals;
            // This allows tabs to control their own coloring
            tab.Button.transition = ModestTree.Dalrelor.MgSelectable.Transition.None;
            // The event fires before the tab joins AllTabs, so listeners see the new tab only
            // through the argument.
            TabAdded(tab);
            _allTabs.Add(tab);
            return tab;
        }

        public void FreeTabButton(TabView tab)
        {
            tab.Icon.sprite = null;
            _allTabs.RemoveWithConfirm(tab);
            // Listeners are told before the GameObject is destroyed, so they can still unhook from
            // a live button.
            TabRemoved(tab);
            UnityEngine.Object.Destroy(tab.RectTransform.gameObject);
        }
    }
}
