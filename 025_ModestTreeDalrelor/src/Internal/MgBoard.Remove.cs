using System.Linq;

namespace ModestTree.Dalrelor
{
	public partial class MgBoard
	{
		/// <summary>
		/// Removes every item whose main tag equals the given tag; true when at least one went.
		/// </summary>
		public bool RemoveItem<T>(T tag)
		{
			var removed = _items.Where(x => Equals(x.Tags.MainTag, tag)).ToList();
			foreach (var item in removed)
			{
				item.Dispose();
			}
			return removed.Count > 0;
		}
	}
}
