using System;
using System.Collections;
using System.Collections.Generic;

namespace ModestTree.Dalrelor
{
    // Keeps a Dictionary of items and their indexes, making List index lookup O(1)
    // and keeping Contains() O(1), while maintaining a List of items that can be
    // indexed into, and keeps indexes up-to-date.
    // It can be an efficient set if the set is changed less than accessed.
    // This is meant for UI, so if it has many adds or removes, or doesn't
    // keep a similar access profile as a normal List, it should probably
    // be scrapped for a more specialized Mgui data structure.
    internal class MgIndexedSet<T> : IList<T>
    {
        private readonly List<T> _list = new List<T>();
        private Dictionary<T, int> _dictionary = new Dictionary<T, int>();

        /// <summary>
        /// Adding an item that is already present does nothing. Each item therefore holds exactly
        /// one slot, and its dictionary value always equals its list index.
        /// </summary>
        public void Add(T item)
        {
            if (_dictionary.ContainsKey(item))
            {
                return;
            }

            _list.Add(item);
            _dictionary.Add(item, _list.Count - 1);
            return;
        }

        public bool Remove(T item)
        {
            var index = -1;
            if (!_dictionary.TryGetValue(item, out index))
            {
                return false;
            }

            RemoveAt(index);
            return true;
        }

        public IEnumerator<T> GetEnumerator()
        {
            return _list.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public void Clear()
        {
            _list.Clear();
            _dictionary.Clear();
        }

        public bool Contains(T item)
        {
            return _dictionary.ContainsKey(item);
        }

        public void CopyTo(T[] array, int arrayIndex)
        {
            _list.CopyTo(array, arrayIndex);
        }

        public int Count
        {
            get { return _list.Count; }
        }

        public bool IsReadOnly
        {
            get { return false; }
        }

        public int IndexOf(T item)
        {
            int index = -1;
            if (!_dictionary.TryGetValue(item, out index))
            {
                return -1;
            }
            return index;
        }

        public void Insert(int index, T item)
        {
            throw new System.NotSupportedException(
                "Random Insertion is semantically invalid, "
                    + "since this structure does not guarantee ordering.");
        }

        /// <summary>
        /// Removal fills the freed slot with the last item, so it costs O(1) but does not keep
        /// order. For example, removing index 0 from [a, b, c] gives [c, b], and c is re-indexed to
        /// 0.
        /// </summary>
        public void RemoveAt(int index)
        {
            var item = _list[index];
            _dictionary.Remove(item);

            // Avoid Move() and remove last.
            var last = _list.Count - 1;
            if (index == last)
            {
                _list.RemoveAt(index);
                return;
            }

            // Swap item for last
            var lastItem = _list[last];
            _list[index] = lastItem;
            _dictionary[lastItem] = index;
            _list.RemoveAt(last);
        }

        public T this[int index]
        {
            get { return _list[index]; }
            set
            {
                // The new value must not already be in the set at another index, because
                // Dictionary.Add throws if it is.
                var oldItem = _list[index];
                _dictionary.Remove(oldItem);
                _list[index] = value;
                _dictionary.Add(value, index);
            }
        }

        public void RemoveAll(Predicate<T> match)
        {
            int index = 0;
            // The index only advances when nothing was removed. Remove moves the last item into
            // the current slot, and that item still has to be tested.
            while (index < _list.Count)
            {
                var item = _list[index];
                if (match(item))
                {
                    Remove(item);
                }
                else
                {
                    index++;
                }
            }
        }

        public void Sort(Comparison<T> sortLayoutFunction)
        {
            _list.Sort(sortLayoutFunction);
            // Sorting moves items, so every dictionary entry is rewritten to its new list index.
            for (int i = 0; i < _list.Count; i++)
            {
                var item = _list[i];
                _dictionary[item] = i;
            }
        }
    }
}
