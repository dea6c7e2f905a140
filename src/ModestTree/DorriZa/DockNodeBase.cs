/*
 * Holds the bookkeeping every dock node shares: the owning root, a single parent link and a
 * disposed flag. Asserts keep the rules: a node is attached only while it has no parent, is
 * detached only by its current parent, and is disposed once and only after being detached.
 */
namespace ModestTree.DorriZa
{
	// Helper base class for common fuction
	public abstract class DockNodeBase : DockNode
	{
		readonly DockRoot _dockRoot;
		DockNode _parent;
		bool _hasDisposed;

		public DockNodeBase(DockRoot root)
		{
			_dockRoot = root;
		}

		protected bool HasDisposed
		{
			get
			{
				return _hasDisposed;
			}
		}

		public DockRoot DockRoot
		{
			get
			{
				return _dockRoot;
			}
		}

		public override DockNode DockParent
		{
			get
			{
				return _parent;
			}
		}

		public override void AssignParent(DockNode newParent)
		{
			Assert.IsNull(_parent);
			Assert.IsNotNull(newParent);
			_parent = newParent;

			// Assert we don't have a cycle
			DockNode slow = this;
			var fast = DockParent;

			while (fast != null)
			{
				Assert.IsNotEqual(slow, fast, "cycle in dock hiearchy");
				fast = fast.DockParent;
				Assert.IsNotEqual(slow, fast, "cycle in dock hiearchy");

				if (fast != null)
				{
					fast = fast.DockParent;
					slow = slow.DockParent;
				}
			}
		}

		public override void DetachParent(DockNode oldParent)
		{
			Assert.IsEqual(_parent, oldParent);
			_parent = null;
		}

		public override void Dispose(bool optimizedAway)
		{
			Assert.That(!_hasDisposed);
			Assert.That(_parent == null);
			_hasDisposed = true;
		}
	}
}
