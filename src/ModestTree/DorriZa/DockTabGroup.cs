/*
 * Shows a set of windows as tabs in one leaf of the dock layout, with a tab well along the top and
 * the selected window's content below it. The public add, insert and detach methods only edit the
 * window list and invalidate the window manager's layout. PerformDockLayout later creates the
 * border panel and tab group if needed, grows or shrinks the pooled tab buttons to one per window,
 * sizes the tabs and lays out the windows. Tab button events (right clicks, right double clicks,
 * drag hover) change the selected index or the dock root's full-screen window. An empty group
 * removes and disposes itself during layout optimization.
 */
using System;
using System.Collections.Generic;
using ModestTree.Util;
using UnityEngine;
using UniRx;
using ModestTree.Dalrelor;
using ModestTree.Util.Debugging;
using Zenject;

namespace ModestTree.DorriZa
{
	public class DockTabGroup : DockNodeBase
	{
		/// <summary>
		/// Windows in tab order; after InitializeTabWell, _tabs holds exactly one pooled button for
		/// each entry at the same index.
		/// </summary>
		readonly List<IWindow> _windows = new List<IWindow>();
		readonly List<TabView> _tabs = new List<TabView>();

		readonly ILocalizer _localizer;
		readonly WindowManager _windowManager;
		readonly TabGroupRegistry _tabGroupRegistry;
		readonly TabButtonRegistry _tabButtonRegistry;

		readonly DisposeGroup _subscriptions;

		readonly MgInputManager _inputManager;
		readonly IUiFactory _uiFactory;
		readonly CommonWindowSettings _windowSettings;

		TabGroup _tabGroup;

		/// <summary>
		/// Index into _windows of the shown tab; it can fall out of range after removals until
		/// PerformDockLayout clamps it.
		/// </summary>
		int _selectedTabIndex;
		IWindow _fullScreenWindow;

		MgMonoControl _rootPanel;
		TabGroupBorderView _tabGroupBorder;

		/// <summary>
		/// Tab currently hovered during a drag, and the seconds spent on it; null once the hover
		/// ends or the tab has been selected.
		/// </summary>
		int? _currentDragTabIndex;
		float _dragTabElapsed;

		public DockTabGroup(
			DockRoot root,
			TabButtonRegistry tabButtonRegistry, TabGroupRegistry tabGroupRegistry,
			WindowManager windowManager,
			ILocalizer localizer, MgInputManager inputManager,
			IUiFactory uiFactory, CommonWindowSettings windowSettings)
			: base(root)
		{
			_localizer = localizer;
			_windowManager = windowManager;
			_tabGroupRegistry = tabGroupRegistry;
			_tabButtonRegistry = tabButtonRegistry;
			_inputManager = inputManager;
			_uiFactory = uiFactory;
			_windowSettings = windowSettings;

			_subscriptions = new DisposeGroup();

			// The selected tab button can sometimes have a different color for when
			// the window inside has keyboard focus
			inputManager.FocusChangeStream.Subscribe(_ => UpdateTabButtonColors()).AddTo(_subscriptions);
		}

		/// <summary>
		/// Returns the window at the selected index, or null when that index lies outside the list,
		/// for example when the group is empty.
		/// </summary>
		public IWindow TryGetFocusedWindow()
		{
			for (int i = 0; i < _windows.Count; i++)
			{
				if (i == _selectedTabIndex)
				{
					return _windows[i];
				}
			}
			return null;
		}

		public int WindowCount
		{
			get
			{
				return _windows.Count;
			}
		}

		public List<IWindow> Windows
		{
			get
			{
				return _windows;
			}
		}

		/// <summary>
		/// Setting the current index does nothing and an out-of-range index only logs a warning;
		/// otherwise the new index takes effect on the next dock layout, which activates that
		/// window and deactivates the rest.
		/// </summary>
		public int SelectedWindow
		{
			get
			{
				return _selectedTabIndex;
			}
			set
			{
				if (_selectedTabIndex == value)
				{
					return;
				}

				if (value < 0 || value >= _windows.Count)
				{
					Log.Warn("Unable to select window, invalid window index '{0}'.", value);
					return;
				}

				_selectedTabIndex = value;
				_windowManager.InvalidateLayout();
			}
		}

		public IWindow GetWindow(int index)
		{
			return _windows[index];
		}

		/// <summary>
		/// Changes only the window list; the tab buttons catch up on the next PerformDockLayout,
		/// which the invalidation triggers.
		/// </summary>
		public void AddWindow(IWindow window)
		{
			_windows.Add(window);
			_windowManager.InvalidateLayout();
		}

		public void InsertWindow(int index, IWindow window)
		{
			_windows.Insert(index, window);
			_windowManager.InvalidateLayout();
		}

		/// <summary>
		/// Removing a window that is not in the list leaves it unchanged but still invalidates the
		/// layout.
		/// </summary>
		public void DetachWindow(IWindow window)
		{
			_windows.Remove(window);
			_windowManager.InvalidateLayout();
		}

		public void DetachWindow(int index)
		{
			_windows.RemoveAt(index);
			_windowManager.InvalidateLayout();
		}

		/// <summary>
		/// optimizedAway is true when OptimizeDockLayout removes an empty group, so no windows may
		/// remain; otherwise each window is disposed here.
		/// </summary>
		public override void Dispose(bool optimizedAway)
		{
			Assert.That(!HasDisposed);

			if (optimizedAway)
			{
				Assert.That(_windows.Count == 0);
			}
			else
			{
				foreach (var window in _windows)
				{
					window.Dispose();
				}

				_windows.Clear();
			}

			// Every child except the tab well view is unparented first, so destroying the root
			// panel does not destroy the windows' views with it.
			foreach (var child in _rootPanel.RectTransform.GetChildren())
			{
				if (_tabGroup != null && child != _tabGroup.View.RectTransform)
				{
					child.transform.SetParent(null, false);
				}
			}

			GameObject.Destroy(_rootPanel.gameObject);

			DestroyTabWell();

			// Ends the focus-change subscription made in the constructor.
			_subscriptions.Flush();

			base.Dispose(optimizedAway);
		}

		/// <summary>
		/// Lazily creates the border view, whose root becomes the focusable panel tagged with this
		/// group, and allocates the tab group from its registry.
		/// </summary>
		void InitializeRootPanels()
		{
			if (_rootPanel == null)
			{
				_tabGroupBorder = _uiFactory.Create().CreateView<TabGroupBorderView>();
				_rootPanel = _tabGroupBorder.Root;
				_rootPanel.MainTag = this;
				_rootPanel.UseRaycastEvent = false;
				_rootPanel.IsFocusable = true;
			}

			if (_tabGroup == null)
			{
				_tabGroup = _tabGroupRegistry.Alloc(TabGroupTypes.TabGroup);
				// Window picks from the tab group's menu go to AddWindowViaMenu; DestroyTabWell
				// unhooks this before freeing the group.
				_tabGroup.WindowAdded += AddWindowViaMenu;
				_tabGroup.View.RectTransform.name = "Tab Well";
			}
		}

		// Called when the user selects a window from the open tab context menu
		void AddWindowViaMenu(IWindow window)
		{
			AddWindow(window);
			// Focus the new tab
			SelectedWindow = WindowCount - 1;
		}

		/// <summary>
		/// Runs on each dock layout pass: ensures the panels and one tab button per window exist,
		/// fills DockBounds with the root panel, puts the tab well along its top edge and the tabs
		/// from the left, and lays out the windows in the content area below the well.
		/// </summary>
		public override void PerformDockLayout()
		{
			InitializeRootPanels();
			InitializeTabWell();

			Assert.That(_windows.Count == _tabs.Count);
			// Pulls the selected index back into the range of existing tabs after removals, e.g.
			// index 4 with 3 tabs becomes 2.
			_selectedTabIndex = Mathf.Clamp(_selectedTabIndex, 0, _tabs.Count - 1);

			// Root panel
			_rootPanel.RectTransform.SetParent(DockRoot.LayoutTransform, false);
			_rootPanel.RectTransform.SetRect(
				HorzAnchor.Stretch, 0,
				DockBounds.x, DockBounds.width);
			_rootPanel.RectTransform.SetRect(
				VertAnchor.Stretch, 0,
				DockBounds.y, DockBounds.height);

			var tabWellHeight = _tabGroup.View.DefaultLocals.GetSize().y;

			// Tab well
			var tabWellRect = new Rect(0, DockBounds.height - tabWellHeight, DockBounds.width, tabWellHeight);

			_tabGroup.View.RectTransform.SetParent(_rootPanel.RectTransform, false);
			_tabGroup.View.RectTransform.SetRect(
				HorzAnchor.Center, 0,
				tabWellRect.x, tabWellRect.width);
			_tabGroup.View.RectTransform.SetRect(
				VertAnchor.Top, 0, tabWellRect.y, tabWellRect.height);

			// Content area lies inside the border padding and below the tab well; e.g. bounds
			// 400×300, well 20 and paddings of 2 on the left, right and bottom give a 396×278 rect
			// at (2, 2).
			var contentRect = new Rect(
				_tabGroupBorder.LeftPadding,
				_tabGroupBorder.BottomPadding,
				DockBounds.width - _tabGroupBorder.LeftPadding - _tabGroupBorder.RightPadding,
				DockBounds.height - tabWellHeight - _tabGroupBorder.BottomPadding);

			var openTabButtonWidth = _tabGroup.View.DefaultOpenTabButtonWidth;

			bool enableOpenTabButton = true;

			// When the dock is small then we need to collapse the open-tabs button
			if (DockBounds.width < openTabButtonWidth)
			{
				// The button shrinks to the full dock width, and below 6 units its graphic is
				// turned off as well.
				openTabButtonWidth = DockBounds.width;

				if (DockBounds.width < 6.0f)
				{
					// The button is too small to even display it's own background so disable it as well
					enableOpenTabButton = false;
				}
			}

			_tabGroup.View.OpenTabButton.targetGraphic.enabled = enableOpenTabButton;

			_tabGroup.View.OpenTabButton.RectTransform.SetRect(
				HorzAnchor.Right, HorzEdge.Right, 0, openTabButtonWidth);

			if (_windows.Count > 0)
			{
				var tabSpacing = _tabGroup.View.TabSpacing;

				// Width left for tabs after the open-tab button, one unit of margin and one
				// spacing per tab; e.g. width 300, button 20, 3 tabs and spacing 2 leave 273, so
				// 120-wide default tabs shrink to 91 each at x = 0, 93 and 186.
				var remainingWidth = DockBounds.width - openTabButtonWidth - 1.0f - _windows.Count * tabSpacing;

				var desiredTabWidth = _tabs[0].DefaultLocals.GetRect().width;

				if (remainingWidth < _windows.Count * desiredTabWidth)
				{
					desiredTabWidth = remainingWidth / _windows.Count;
				}

				// Goes negative when the dock is narrower than the button plus spacings; clamping
				// collapses the tabs to zero width.
				if (desiredTabWidth < 0)
				{
					desiredTabWidth = 0;
				}

				float curPos = 0;

				for (int i = 0; i < _windows.Count; i++)
				{
					var window = _windows[i];

					var tabRectTransform = _tabs[i].RectTransform;
					var oldRect = tabRectTransform.rect;

					tabRectTransform.SetParent(_tabGroup.View.TabsPanel, false);

					tabRectTransform.SetRect(
						HorzAnchor.Left, 0, curPos, desiredTabWidth);
					// Tabs keep their previous height and sit on the bottom of the tabs panel.
					tabRectTransform.SetRect(
						VertAnchor.Bottom, 0, 0, oldRect.height);

					curPos += desiredTabWidth + tabSpacing;

					// Close button no wider than the tab minus two units, and zero for
					// non-closeable windows, which also zeroes its mask and background.
					var closeButtonWidth = Mathf.Min(_tabs[i].CloseButton.RectTransform.rect.width, desiredTabWidth - 2);

					// A pooled tab button may have been left in either state, so the close button
					// is reactivated for closeable windows.
					_tabs[i].CloseButton.gameObject.SetActive(window.IsCloseable);

					if (!window.IsCloseable)
					{
						closeButtonWidth = 0.0f;
					}

					_tabs[i].CloseMask.SetRect(
						HorzAnchor.Right, HorzEdge.Right, 1, closeButtonWidth);

					_tabs[i].CloseBackground.RectTransform.SetRect(
						HorzAnchor.Right, HorzEdge.Right, 1, closeButtonWidth);

					var iconPositionX = _tabs[i].IconPositionX;
					var desiredIconWidth = _tabs[i].Icon.RectTransform.rect.width;

					// Width the icon needs with equal margins on both sides; in a narrower tab the
					// icon is centred with at least one unit of margin and shrunk to fit, e.g. tab
					// 10, icon 16, margin 4 gives margin 1 and width 8.
					var closeButtonPositionX = desiredIconWidth + iconPositionX * 2.0f;

					if (desiredTabWidth < closeButtonPositionX)
					{
						iconPositionX = Mathf.Max(1, (int)((desiredTabWidth - desiredIconWidth) / 2.0f));
						desiredIconWidth = Mathf.Max(0, desiredTabWidth - iconPositionX * 2.0f);
					}

					_tabs[i].IconMask.SetRect(
						HorzAnchor.Left, 0,
						iconPositionX, desiredIconWidth);

					// The GameObject takes the raw title, while the label shows its localized
					// text.
					_tabs[i].RectTransform.gameObject.name = window.Title;
					_tabs[i].Label.text = _localizer.Localize(window.Title);
					_tabs[i].Window = window;

					// The dock root's full-screen window is neither activated nor laid out here;
					// each other window is activated only if selected and is laid out into
					// contentRect.
					if (DockRoot.FullScreenWindow != window)
					{
						bool isSelected = i == _selectedTabIndex;

						window.SetActive(isSelected);
						window.PerformLayout(this, _rootPanel.RectTransform, contentRect);
					}
				}
			}

			// Colors are refreshed after each layout as well as on every focus change.
			UpdateTabButtonColors();
		}

		/// <summary>
		/// For each tab, shows the window's icon or hides it when there is no sprite, and picks
		/// colors: the selected tab uses the focused colors while its window's focus control has
		/// keyboard focus and the active colors otherwise, and only it shows the active background.
		/// The count check covers focus changes that arrive before the buttons have caught up with
		/// the windows.
		/// </summary>
		void UpdateTabButtonColors()
		{
			for (int i = 0; i < _windows.Count; i++)
			{
				if (i >= _tabs.Count)
				{
					break;
				}

				bool selected = i == _selectedTabIndex;

				var window = _windows[i];
				var tabView = _tabs[i];

				tabView.Icon.sprite = window.TryGetIconSprite();
				tabView.Icon.enabled = tabView.Icon.sprite != null;

				if (selected)
				{
					var windowControl = window.TryGetFocusControl();

					if (windowControl != null && windowControl.HasFocus)
					{
						tabView.Button.colors = _tabGroup.View.FocusedTabColors;
					}
					else
					{
						tabView.Button.colors = _tabGroup.View.ActiveTabColors;
					}

					tabView.BackgroundActive.gameObject.SetActive(true);
				}
				else
				{
					tabView.Button.colors = _tabGroup.View.DefaultTabColors;
					tabView.BackgroundActive.gameObject.SetActive(false);
				}
			}
		}

		/// <summary>
		/// A tab group is a leaf holding windows rather than dock nodes, so child operations are
		/// rejected.
		/// </summary>
		public override void DetachChild(DockNode child)
		{
			throw new NotSupportedException();
		}

		public override void ReplaceChild(DockNode oldChild, DockNode newChild)
		{
			throw new NotSupportedException();
		}

		/// <summary>
		/// Any point inside the bounds resolves to this leaf.
		/// </summary>
		public override DockNode FindNode(Vector2 pos)
		{
			if (DockBounds.Contains(pos))
			{
				return this;
			}

			return null;
		}

		public override DockNode FindNode(IWindow window)
		{
			if (_windows.Contains(window))
			{
				return this;
			}

			return null;
		}

		public override void FlattenNodes(List<DockNode> allNodes)
		{
			allNodes.Add(this);
		}

		/// <summary>
		/// An empty group detaches from its parent and disposes with optimizedAway true; returning
		/// true reports that the tree changed.
		/// </summary>
		public override bool OptimizeDockLayout()
		{
			if (_windows.Count == 0)
			{
				DockParent.DetachChild(this);
				Dispose(true);
				return true;
			}

			return false;
		}

		/// <summary>
		/// Brings the pooled buttons to one per window: new ones get all five handlers attached,
		/// and extras are taken from the end with the same handlers removed, so a freed button
		/// keeps no handlers from this group.
		/// </summary>
		void InitializeTabWell()
		{
			while (_tabs.Count < _windows.Count)
			{
				var newTab = _tabButtonRegistry.AllocTabButton("TabButton");

				newTab.Button.MouseClick += TabButtonClicked;
				newTab.Button.DragDestEnter += TabButtonDragEnter;
				newTab.Button.DragDestExit += TabButtonDragExit;
				newTab.Button.DragDestTick += TabButtonDragTick;
				newTab.Button.MouseDoubleClick += TabButtonDoubleClicked;

				_tabs.Add(newTab);
			}

			while (_tabs.Count > _windows.Count)
			{
				var tabToDestroy = _tabs[_tabs.Count - 1];
				_tabs.RemoveAt(_tabs.Count - 1);

				tabToDestroy.Button.MouseClick -= TabButtonClicked;
				tabToDestroy.Button.MouseDoubleClick -= TabButtonDoubleClicked;
				tabToDestroy.Button.DragDestEnter -= TabButtonDragEnter;
				tabToDestroy.Button.DragDestExit -= TabButtonDragExit;
				tabToDestroy.Button.DragDestTick -= TabButtonDragTick;

				_tabButtonRegistry.FreeTabButton(tabToDestroy);
			}
		}

		void TabButtonDragExit(MgDragExitArgs args)
		{
			_currentDragTabIndex = null;
			_dragTabElapsed = 0.0f;
		}

		/// <summary>
		/// Entering a tab during a drag starts the hover timer for that tab.
		/// </summary>
		void TabButtonDragEnter(MgDragEnterArgs args)
		{
			args.Use();
			_currentDragTabIndex = GetIndexForTabControl(args.DragDest);
			_dragTabElapsed = 0.0f;
		}

		/// <summary>
		/// Adds frame time while a tab is hovered; once past DragSelectTime the tab is selected and
		/// the index cleared, so it fires only once per entry.
		/// </summary>
		void TabButtonDragTick(MgDragTickArgs args)
		{
			if (_currentDragTabIndex != null)
			{
				_dragTabElapsed += Time.deltaTime;

				if (_dragTabElapsed > _windowSettings.DragSelectTime)
				{
					SelectTab(_currentDragTabIndex.Value);
					_currentDragTabIndex = null;
				}
			}
		}

		/// <summary>
		/// Returns every tab button and the tab group to their registries and resets the tab group
		/// field to null.
		/// </summary>
		void DestroyTabWell()
		{
			while (_tabs.Count > 0)
			{
				var tabToDestroy = _tabs[_tabs.Count - 1];
				_tabs.RemoveAt(_tabs.Count - 1);

				tabToDestroy.Button.MouseClick -= TabButtonClicked;
				tabToDestroy.Button.MouseDoubleClick -= TabButtonDoubleClicked;
				tabToDestroy.Button.DragDestEnter -= TabButtonDragEnter;
				tabToDestroy.Button.DragDestExit -= TabButtonDragExit;
				tabToDestroy.Button.DragDestTick -= TabButtonDragTick;

				_tabButtonRegistry.FreeTabButton(tabToDestroy);
			}

			if (_tabGroup != null)
			{
				_tabGroup.WindowAdded -= AddWindowViaMenu;
				_tabGroupRegistry.Free(_tabGroup);
				_tabGroup = null;
			}
		}

		/// <summary>
		/// A right double click makes the tab's window the dock root's full-screen window and
		/// invalidates the layout.
		/// </summary>
		void TabButtonDoubleClicked(MgMouseClickArgs args)
		{
			if (args.Button == MouseButtons.Right)
			{
				args.Use();
				var index = GetIndexForTabControl(args.Control);
				DockRoot.FullScreenWindow = _windows[index];
				_windowManager.InvalidateLayout();
			}
		}

		/// <summary>
		/// Maps a button back to its tab index by reference; a control not owned by this group
		/// fails an assertion.
		/// </summary>
		int GetIndexForTabControl(IMgControl tabControl)
		{
			for (int i = 0; i < _tabs.Count; i++)
			{
				if (_tabs[i].Button == tabControl)
				{
					return i;
				}
			}
			throw Assert.CreateException();
		}

		/// <summary>
		/// Only right-button clicks select a tab.
		/// </summary>
		void TabButtonClicked(MgMouseClickArgs args)
		{
			if (args.Button == MouseButtons.Right)
			{
				args.Use();
				SelectTab(GetIndexForTabControl(args.Control));
			}
		}

		/// <summary>
		/// Writes the index directly, bypassing the SelectedWindow checks, moves keyboard focus to
		/// the window when its control is focusable, and lays the group out at once; the final loop
		/// shows only the selected window, including a full-screen one the layout skipped.
		/// </summary>
		void SelectTab(int tabIndex)
		{
			_selectedTabIndex = tabIndex;

			var focusControl = _windows[tabIndex].TryGetFocusControl();

			if (focusControl != null && focusControl.IsFocusable)
			{
				_inputManager.SetFocus(focusControl);
			}

			PerformDockLayout();

			for (int i = 0; i < _windows.Count; i++)
			{
				bool visible = i == _selectedTabIndex;
				_windows[i].SetActive(visible);
			}
		}

		/// <summary>
		/// Zenject factory, so groups are created with their constructor dependencies injected.
		/// </summary>
		public class Factory : PlaceholderFactory<DockTabGroup>
		{
		}
	}
}
