/*
 * Holds the UI pieces of one tab group's decoration. Zenject constructs the view with a tab group
 * type. It then calls Initialize, which builds the matching layout and fills the tagged properties
 * by their tag names. Initialize also records the root's locals and the add button's width as they
 * stood right after building.
 */
using System;
using ModestTree.Dalrelor;
using ModestTree.Util;
using UnityEngine;
using Zenject;

namespace ModestTree.DorriZa
{
    public class TabGroupView
    {
        /// <summary>
        /// Selects which layout is built: the enum name, lowercased, is used as the key inside
        /// "WindowDockDecorations".
        /// </summary>
        readonly TabGroupTypes _tabType;
        readonly UiBuilder _uiBuilder;

        public TabGroupView(UiBuilder uiBuilder, TabGroupTypes tabType)
        {
            _tabType = tabType;
            _uiBuilder = uiBuilder;
        }

        [UiTagRootAttribute]
        public RectTransform RectTransform
        {
            get; private set;
        }

        [UiTagAttribute("TabsPanel")]
        public RectTransform TabsPanel
        {
            get; private set;
        }

        [UiTagAttribute("Background")]
        public MgImage Background
        {
            get; private set;
        }

        [UiTagAttribute("AddButtonPH")]
        public MgButton OpenTabButton
        {
            get; private set;
        }

        [UiTagAttribute("FocusedTabColors")]
        public MgColorBlock FocusedTabColors
        {
            get; private set;
        }

        [UiTagAttribute("DefaultTabColors")]
        public MgColorBlock DefaultTabColors
        {
            get; private set;
        }

        [UiTagAttribute("ActiveTabColors")]
        public MgColorBlock ActiveTabColors
        {
            get; private set;
        }

        [UiTagAttribute("TabWithoutTextWidth")]
        public float TabWithoutTextWidth
        {
            get; private set;
        }

        [UiTagAttribute("TabSpacing")]
        public float TabSpacing
        {
            get; private set;
        }

        public RectLocals DefaultLocals
        {
            get;
            private set;
        }

        public float DefaultOpenTabButtonWidth
        {
            get;
            private set;
        }

        /// <summary>
        /// Because of [Inject], Zenject calls this after construction, and the tagged properties
        /// are empty until it has run.
        /// </summary>
        [Inject]
        public void Initialize()
        {
            // For example, a type value named Vertical would build the layout keyed "vertical".
            var registry = _uiBuilder.BuildUi(new UiKeyPair("WindowDockDecorations", _tabType.ToString().ToLower()));

            registry.PopulateView(this);

            // These are captured before any later layout changes touch the root or the button, so
            // they hold the values as built.
            DefaultLocals = registry.RootInfo.Locals;
            DefaultOpenTabButtonWidth = OpenTabButton.RectTransform.rect.width;
        }

        public class Factory : PlaceholderFactory<TabGroupTypes, TabGroupView> { }
    }
}
