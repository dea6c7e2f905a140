/*
 * Keyed store of values that raises Added and Removed with the affected value, not its key.
 */
using System;
using System.Collections.Generic;
using ModestTree;

namespace ModestTree.Util
{
    public interface IRegistry<TKey, TValue>
    {
        event Action<TValue> Added;
        event Action<TValue> Removed;
        IEnumerable<TValue> Entries { get; }
        void Remove(TKey id);

        void Add(TKey id, TValue value);

        TValue Get(TKey id);
    }
}
