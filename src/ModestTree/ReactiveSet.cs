/*
 * A HashSet-backed set that publishes notifications through three subjects. Add, AddRange, Remove
 * and Replace change the set, then emit per-item added or removed events followed by a single
 * change event. Nothing is emitted when the contents stay the same. Clear goes through Replace.
 * Subscribe pushes the current set at once and then every later change.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UniRx;
using Zenject;

namespace ModestTree
{
    public class ReactiveSet<T> : IReactiveSet<T>
    {
        readonly HashSet<T> _set = new HashSet<T>();

        /// <summary>
        /// Each change event carries the set itself rather than a snapshot, so subscribers read its
        /// contents as they are when they enumerate it.
        /// </summary>
        readonly Subject<IReactiveSet<T>> _changedStream = new Subject<IReactiveSet<T>>();
        readonly Subject<T> _addedStream = new Subject<T>();
        readonly Subject<T> _removedStream = new Subject<T>();

        public IObservableRx<IReactiveSet<T>> ChangedStream
        {
            get
            {
                return _changedStream;
            }
        }

        public IObservableRx<T> AddedStream
        {
            get
            {
                return _addedStream;
            }
        }

        public IObservableRx<T> RemovedStream
        {
            get
            {
                return _removedStream;
            }
        }

        public int Count
        {
            get
            {
                return _set.Count;
            }
        }

        /// <summary>
        /// HashSet implements IsReadOnly explicitly, so the cast is needed to reach it.
        /// </summary>
        bool ICollection<T>.IsReadOnly
        {
            get
            {
                return ((ICollection<T>)_set).IsReadOnly;
            }
        }

        /// <summary>
        /// The observer is registered before the initial value is pushed, so a change made from
        /// inside that first call is also delivered to it.
        /// </summary>
        public IDisposable Subscribe(IObserverRx<IReactiveSet<T>> observer)
        {
            var subscription = _changedStream.Subscribe(observer);

            // Initial value
            observer.OnNext(this);

            return subscription;
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return _set.GetEnumerator();
        }

        public void Replace(IEnumerable<T> values)
        {
            // Copying into a set collapses duplicates. It also keeps the diff below independent of
            // the caller's sequence and of the clearing of _set.
            var valuesSet = values.ToHashSet();

            // Equal contents end the call with no events at all, e.g. replacing {1,2} with
            // [2,1,1].
            if (_set.SetEquals(valuesSet))
            {
                return;
            }

            // The pooled added and removed sets go back to their pools when the block is disposed.
            using (var block = DisposeBlock.Spawn())
            {
                var added = block.Spawn(HashSetPool<T>.Instance);
                var removed = block.Spawn(HashSetPool<T>.Instance);

                // The diffs must be taken before _set is cleared. For example, old {1,2} and new
                // {2,3} give added {3} and removed {1}.
                added.AddRange(valuesSet.Except(_set));
                removed.AddRange(_set.Except(valuesSet));

                // The set is updated before any event fires, so handlers already see the new
                // contents.
                _set.Clear();
                _set.AddRange(valuesSet);

                // All added events fire before the removed events, and the single change event
                // comes after both.
                foreach (var addedVal in added)
                {
                    _addedStream.OnNext(addedVal);
                }

                foreach (var removedVal in removed)
                {
                    _removedStream.OnNext(removedVal);
                }
            }

            _changedStream.OnNext(this);
        }

        public void Clear()
        {
            // On an empty set SetEquals holds, so clearing emits nothing.
            Replace(Enumerable.Empty<T>());
        }

        public bool Contains(T item)
        {
            return _set.Contains(item);
        }

        public bool Remove(T item)
        {
            // An absent item returns false with no events.
            if (_set.Remove(item))
            {
                _removedStream.OnNext(item);
                _changedStream.OnNext(this);
                return true;
            }

            return false;
        }

        public void Add(T item)
        {
            // The add event fires only if the item was not already in the set.
            if (_set.Add(item))
            {
                _addedStream.OnNext(item);
                _changedStream.OnNext(this);
            }
        }

        public void AddRange(IEnumerable<T> items)
        {
            var anyAdded = false;
            foreach (var item in items)
            {
                // Items already present produce no add event, and the change event fires once
                // only if something was added.
                if (_set.Add(item))
                {
                    _addedStream.OnNext(item);
                    anyAdded = true;
                }
            }

            if (anyAdded)
            {
                _changedStream.OnNext(this);
            }
        }

        public virtual IEnumerator<T> GetEnumerator()
        {
            return _set.GetEnumerator();
        }

        public void CopyTo(T[] array, int arrayIndex)
        {
            _set.CopyTo(array, arrayIndex);
        }
    }
}
