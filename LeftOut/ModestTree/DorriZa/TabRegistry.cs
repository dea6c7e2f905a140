using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using System.Linq;
using ModestTree.Dalrelor;
using ModestTree.Util;
using ModestTree.Mellevo.Explorer;
using Zenject;

namespace  ModestTree.DorriZa
{
	// Owns a collection of all instantiated mw dock tabs (and groups)
	//
	// In addition, this can actually be a somewhat handy class to debug all tabs
	public class TabRegistry : IDisposable
	{
		private readonly List<TabView> _allTabs = new();
		private readonly List<TabGroup> _allTabGroups = new();

		private readonly IUiBuilder _uiBuilder;
		private readonly TabGroup.Factory _tabGroupFactory;

		private TabView _selectedTab;

		public event Action<TabView> TabAdded = _ => {};
		public event Action<TabView> TabRemoved = _ => {};
		public event Action<TabView> SelectedTabChanged = _ => {};

		public event Action<TabGroup> TabGroupAdded = _ => {};
		public event Action<TabGroup> TabGroupRemoved = _ => {};

		public TabRegistry(TabGroup.Factory tabGroupFactory, IUiBuilder uiBuilder)
		{
			_uiBuilder = uiBuilder;
			_tabGroupFactory = tabGroupFactory;
		}

		public TabView SelectedTab => _selectedTab;

		/// <summary>
		/// Tabs and groups still in the lists at disposal were never freed through FreeTabButton or
		/// FreeGroup, so each one is logged as a warning.
		/// </summary>
		public void Dispose()
		{
			foreach (var tab in _allTabs)
			{
				if (tab != null)
				{
					Log.Warn($"Tab `{tab.Label.Text}` was not returned to MwDockTabRegistry");
				}
			}

			foreach (var group in _allTabGroups)
			{
				if (group != null)
				{
					Log.Warn($"Tab Group `{group.View.TabsPanel.name}` was not returned to MwDockTabRegistry");
				}
			}
		}

		public void SetSelectedTab(TabView tab)
		{
			if (_selectedTab != tab)
			{
				_selectedTab = tab;
				SelectedTabChanged(tab);
			}
		}

		public IEnumerable<TabView> AllTabs => _allTabs;

		/// <summary>
		/// The key is lowercased before the build, so "Foo" and "foo" give the same decoration key.
		/// </summary>
		public TabView AllocTabButton(string uiKey)
		{
			// the settings editor displays lowercase keys, so make sure that they are lowercase
			uiKey = uiKey.ToLower(); 

			var ui = _uiBuilder.BuildUi(
				new UiKeyPair("WindowDockDecorations", uiKey));

			// Builds a new instance of the UIMScript for this tab
			var layoutTab = ui.CreateView<TabView>();

			// Ensure that this is inactive on start, since we no longer use construction-time comp transplantation,
			// which diasbles the canvas in ModestGui initializers
			layoutTab.BackgroundInActive.gameObject.SetActive(false);

			layoutTab.DefaultLocals = ui.RootInfo.Locals;

			layoutTab.Button.transition = ModestTree.Dalrelor.Unity.MgSelectable.Transition.ColorTint;

			// In some cases (SideBarActivation), the background button has no background, and we don't want transition changes
			if (!layoutTab.Button.HasComp<Graphic>())
			{
				// A clear image gives the color-tint transition a graphic to target without
				// drawing any background.
				layoutTab.Button.GetOrAddComp<Image>().color = Color.clear;
			}

			// TabAdded fires before the tab enters AllTabs, so handlers do not see the new tab in
			// that list yet.
			TabAdded(layoutTab);
			_allTabs.Add(layoutTab);

			return layoutTab;
		}

		/// <summary>
		/// Clearing the selection first means SelectedTabChanged(null) fires while the tab is still
		/// registered. The view object is destroyed before the tab is disposed.
		/// </summary>
		public void FreeTabButton(TabView tab)
		{
			if (_selectedTab == tab)
			{
				SetSelectedTab(null);
			}

			// Make sure that icon does not hold a reference to an unused texture by replacing it with an empty texture
			tab.Icon.Sprite = null;

			// RemoveWithConfirm is used, so freeing a tab that is not registered here is not
			// silently ignored.
			_allTabs.RemoveWithConfirm(tab);
			TabRemoved(tab);
			UnityEngine.Object.Destroy(tab.RectTransform.gameObject);
			tab.Dispose();
		}

		// For Debugging Only
		public IEnumerable<TabGroup> AllTabGroups => _allTabGroups;

		public TabGroup AllocGroup(TabGroupTypes type)
		{
			var group = _tabGroupFactory.Create(type);

			_allTabGroups.Add(group);
			TabGroupAdded(group);

			return group;
		}

		public void FreeGroupView(TabGroupView view)
		{
			// Single throws when no group or more than one group owns this view.
			FreeGroup(_allTabGroups.Where(x => x.View == view).Single());
		}

		public void FreeGroup(TabGroup tab)
		{
			_allTabGroups.RemoveWithConfirm(tab);
			TabGroupRemoved(tab);
			tab.Dispose();
		}
	}
}
