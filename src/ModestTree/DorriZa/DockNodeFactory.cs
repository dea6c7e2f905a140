/*
 * Builds dock nodes through their Zenject factories and attaches their initial contents. Flow
 * builders add the given nodes in argument order, tab groups receive the given windows through
 * AddWindow, and the two-argument span builders put the first node on the left or top and the
 * second on the right or bottom. Children are attached through the nodes' Add methods, so their
 * parent links are assigned there, and a node already attached elsewhere fails the parent assert
 * for DockNodeBase-derived nodes.
 */
using ModestTree.Util;
using UnityEngine;

namespace ModestTree.DorriZa
{
	// Helper class to create dock nodes
	public class DockNodeFactory
	{
		readonly DockTabGroup.Factory _dockTabGroupFactory;
		readonly DockVerticalSpan.Factory _dockVerticalSpanFactory;
		readonly DockVerticalFlow.Factory _dockVerticalFlowFactory;
		readonly DockHorizontalSpan.Factory _dockHorizontalSpanFactory;
		readonly DockHorizontalFlow.Factory _dockHorizontalFlowFactory;
		readonly PlaceholderWindow.Factory _placeholderWindowFactory;

		public DockNodeFactory(
			DockTabGroup.Factory dockTabGroupFactory,
			DockVerticalSpan.Factory dockVerticalSpanFactory,
			DockVerticalFlow.Factory dockVerticalFlowFactory,
			DockHorizontalSpan.Factory dockHorizontalSpanFactory,
			DockHorizontalFlow.Factory dockHorizontalFlowFactory,
			PlaceholderWindow.Factory placeholderWindowFactory)
		{
			_placeholderWindowFactory = placeholderWindowFactory;
			_dockHorizontalFlowFactory = dockHorizontalFlowFactory;
			_dockHorizontalSpanFactory = dockHorizontalSpanFactory;
			_dockVerticalFlowFactory = dockVerticalFlowFactory;
			_dockVerticalSpanFactory = dockVerticalSpanFactory;
			_dockTabGroupFactory = dockTabGroupFactory;
		}

		/// <summary>
		/// With no arguments the flow is returned empty.
		/// </summary>
		public DockHorizontalFlow CreateHorizontalFlow(params DockNode[] windows)
		{
			var flow = _dockHorizontalFlowFactory.Create();
			foreach (var window in windows)
			{
				flow.AddChild(window);
			}
			return flow;
		}

		/// <summary>
		/// Returns a span with no children and no fill.
		/// </summary>
		public DockHorizontalSpan CreateHorizontalSpan()
		{
			return _dockHorizontalSpanFactory.Create();
		}

		/// <summary>
		/// Both sides go on the side lists and no fill is set, so a later OptimizeDockLayout can
		/// promote the right node to fill.
		/// </summary>
		public DockHorizontalSpan CreateHorizontalSpan(DockNode windowLeft, DockNode windowRight)
		{
			var span = _dockHorizontalSpanFactory.Create();
			span.AddLeft(windowLeft);
			span.AddRight(windowRight);
			return span;
		}

		public DockVerticalFlow CreateVerticalFlow(params DockNode[] windows)
		{
			var flow = _dockVerticalFlowFactory.Create();
			foreach (var window in windows)
			{
				flow.AddChild(window);
			}
			return flow;
		}

		public DockVerticalSpan CreateVerticalSpan()
		{
			return _dockVerticalSpanFactory.Create();
		}

		public DockVerticalSpan CreateVerticalSpan(DockNode windowTop, DockNode windowBottom)
		{
			var span = _dockVerticalSpanFactory.Create();
			span.AddTop(windowTop);
			span.AddBottom(windowBottom);
			return span;
		}

		public DockTabGroup CreateTabGroup(params IWindow[] windows)
		{
			var tabGroup = _dockTabGroupFactory.Create();

			foreach (var window in windows)
			{
				tabGroup.AddWindow(window);
			}

			return tabGroup;
		}

		/// <summary>
		/// The color comes from RandomEx.NextColor; the other overload takes the color as given.
		/// </summary>
		public PlaceholderWindow CreatePlaceholderWindow(string title)
		{
			return _placeholderWindowFactory.Create(title, RandomEx.NextColor());
		}

		public PlaceholderWindow CreatePlaceholderWindow(string title, Color color)
		{
			return _placeholderWindowFactory.Create(title, color);
		}
	}
}
