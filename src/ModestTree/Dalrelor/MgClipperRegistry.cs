/*
 * Holds a single, lazily created registry of clippers. Register and Unregister add and remove
 * entries, and Cull calls PerformClipping on each registered clipper in the set's index order.
 * Null clippers are ignored on registration.
 */
using UnityEngine;

namespace ModestTree.Dalrelor
{
	public class MgClipperRegistry
	{
		private static MgClipperRegistry s_Instance;

		private readonly MgIndexedSet<IMgClipper> _clippers = new MgIndexedSet<IMgClipper>();

		public static MgClipperRegistry instance
		{
			get
			{
				if (s_Instance == null)
				{
					s_Instance = new MgClipperRegistry();
				}
				return s_Instance;
			}
		}

		protected MgClipperRegistry()
		{
		}

		public void Cull()
		{
			for (int i = 0; i < _clippers.Count; i++)
			{
				_clippers[i].PerformClipping();
			}
		}

		public static void Register(IMgClipper c)
		{
			if (c != null)
			{
				instance._clippers.Add(c);
			}
		}

		public static void Unregister(IMgClipper c)
		{
			instance._clippers.Remove(c);
		}
	}
}
