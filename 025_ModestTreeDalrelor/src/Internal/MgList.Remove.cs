using System.Linq;

namespace ModestTree.Dalrelor
{
    public partial class MgList
    {
        /// <summary>
        /// Removes every row whose main tag equals the given tag and returns how many went.
        /// </summary>
        public int RemoveRow<T>(T tag)
        {
            var removed = _rows.Where(x => Equals(x.Tags.MainTag, tag)).ToList();
            foreach (var row in removed)
            {
                row.Dispose();
            }
            return removed.Count;
        }
    }
}
