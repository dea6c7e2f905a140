/*
 * Keyed store of values that raises Added after each insert and Removed after each removal, and
 * exposes a live view of the stored values.
 */
using System;
using System.Collections.Generic;

namespace ModestTree.Util
{
    public class Registry<TKey, TValue> : IRegistry<TKey, TValue>
    {
        /// <summary>
        /// Starting each event with an empty delegate lets Add and Remove raise it without a null
        /// check.
        /// </summary>
        public event Action<TValue> Added = delegate {};
        public event Action<TValue> Removed = delegate {};

        protected Dictionary<TKey, TValue> _map = new Dictionary<TKey, TValue>();

        public IEnumerable<TValue> Entries
        {
            get
            {
                return _map.Values;
            }
        }

        public TValue Get(TKey id)
        {
            return _map[id];
        }

        public void Add(TKey id, TValue value)
        {
            _map.Add(id, value);
            Added(value);
        }

        public void Remove(TKey id)
        {
            var value = _map[id];
            Assert.That(_map.Remove(id));
            Removed(value);
        }
    }
}
