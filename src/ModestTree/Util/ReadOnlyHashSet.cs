using System.Collections;
using System.Collections.Generic;

namespace ModestTree.Util
{
    /// <summary>
    /// A read-only view of a hash set; lookups use the set's own comparer.
    /// </summary>
    public class ReadOnlyHashSet<T> : IReadOnlyCollection<T>
    {
        readonly HashSet<T> _set;

        public ReadOnlyHashSet(HashSet<T> set)
        {
            _set = set;
        }

        public int Count
        {
            get { return _set.Count; }
        }

        public bool Contains(T item)
        {
            return _set.Contains(item);
        }

        public IEnumerator<T> GetEnumerator()
        {
            return _set.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
