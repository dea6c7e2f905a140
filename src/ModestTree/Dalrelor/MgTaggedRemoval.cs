using System;
using System.Collections.Generic;
using System.Linq;

namespace ModestTree.Dalrelor
{
	public partial class MgBoard
	{
		/// <summary>
		/// Removes every item whose main tag equals the given tag; true when at least one went.
		/// </summary>
		public bool RemoveItem<T>(T tag) => MgTaggedRemoval.DisposeTagged(_items, x => x.Tags, x => x.Dispose(), tag) > 0;
	}

	public partial class MgList
	{
		/// <summary>
		/// Removes every row whose main tag equals the given tag and returns how many went.
		/// </summary>
		public int RemoveRow<T>(T tag) => MgTaggedRemoval.DisposeTagged(_rows, x => x.Tags, x => x.Dispose(), tag);
	}

	static class MgTaggedRemoval
	{
		/// <summary>
		/// Disposing an item takes it out of its owner's list, so the matches are copied first.
		/// </summary>
		public static int DisposeTagged<TItem, T>(IEnumerable<TItem> items, Func<TItem, MgTags> tags, Action<TItem> dispose, T tag)
		{
			var matches = items.Where(x => Equals(tags(x).MainTag, tag)).ToList();
			foreach (var item in matches)
			{
				dispose(item);
			}
			return matches.Count;
		}
	}
}
