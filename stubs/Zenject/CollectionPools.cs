// Replacement of the DI container the program was written for: shared pools of collections
// (ListPool, HashSetPool, DictionaryPool), emptied when given back and handed out again, and
// DisposeBlock, which gives back at its end what was spawned through it and disposes what was
// added to it, then returns to its own pool.
using System;
using System.Collections.Generic;

namespace Zenject
{
    public class ListPool<T> : StaticMemoryPool<List<T>>
    {
        public static ListPool<T> Instance { get; } = new ListPool<T>();

        public ListPool()
            : base(null, list => list.Clear())
        {
        }
    }

    public class HashSetPool<T> : StaticMemoryPool<HashSet<T>>
    {
        public static HashSetPool<T> Instance { get; } = new HashSetPool<T>();

        public HashSetPool()
            : base(null, set => set.Clear())
        {
        }
    }

    public class DictionaryPool<TKey, TValue> : StaticMemoryPool<Dictionary<TKey, TValue>>
    {
        public static DictionaryPool<TKey, TValue> Instance { get; } = new DictionaryPool<TKey, TValue>();

        public DictionaryPool()
            : base(null, dictionary => dictionary.Clear())
        {
        }
    }

    public class DisposeBlock : IDisposable
    {
        static readonly StaticMemoryPool<DisposeBlock> _pool =
            new StaticMemoryPool<DisposeBlock>(null, block => block.Clear());

        readonly List<IDisposable> _disposables = new List<IDisposable>();
        readonly List<Action> _despawns = new List<Action>();

        public static DisposeBlock Spawn()
        {
            return _pool.Spawn();
        }

        // The item goes back to the pool when the block is disposed.
        public TValue Spawn<TValue>(StaticMemoryPool<TValue> pool)
            where TValue : class, new()
        {
            var item = pool.Spawn();
            _despawns.Add(() => pool.Despawn(item));
            return item;
        }

        public void AddRange<TValue>(IEnumerable<TValue> disposables)
            where TValue : IDisposable
        {
            foreach (var disposable in disposables)
            {
                _disposables.Add(disposable);
            }
        }

        public void Dispose()
        {
            foreach (var disposable in _disposables)
            {
                disposable.Dispose();
            }
            foreach (var despawn in _despawns)
            {
                despawn();
            }
            _pool.Despawn(this);
        }

        void Clear()
        {
            _disposables.Clear();
            _despawns.Clear();
        }
    }
}
