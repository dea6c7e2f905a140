using System.Collections.Generic;
using UnityEngine;

namespace ModestTree.DorriZa
{
	// Abstract nodes that act as the dockable areas.
	// An 'output node' is a node within the dock canvas suitable for outputting IWindow
	//  objects.
	public abstract class DockNode
	{
		// Last known layout position, set from PerformDockLayout()
		public Rect DockBounds = new Rect(0, 0, 150, 150);

		public abstract DockNode DockParent { get; }
		public abstract void AssignParent(DockNode newParent);
		public abstract void DetachParent(DockNode oldParent);
		public abstract void Dispose(bool optimizedAway);
		public abstract void DetachChild(DockNode child);
		public abstract void ReplaceChild(DockNode oldChild, DockNode newChild);
		public abstract void PerformDockLayout();

		// Returns true if an optimization was made
		public abstract bool OptimizeDockLayout();

		// For dragging purposes
		public abstract DockNode FindNode(IWindow window);

		// For mouse raycast
		public abstract DockNode FindNode(Vector2 pos);

		// For sorting
		public abstract void FlattenNodes(List<DockNode> allNodes);
	}
}
