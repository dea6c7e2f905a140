/*
 * Presents an undoable read-only collection as a set by replacing the whole collection on each
 * edit, so the underlying Undoable sees every edit as one value change. Editing raises no per-item
 * added or removed events. FlushDeltaEvents produces those later by diffing the current value
 * against the value at the last flush that found a change.
 */
using System.Collections.Generic;
using System.Linq;
using ModestTree;
using ModestTree.Util;
using UniRx;
using Zenject;

namespace ModestTree.Util
{
    public class UndoableSetWrapper<TValue>
    {
        [Inject]
        readonly Undoable<IReadOnlyCollection<TValue>> _undoable;

        /// <summary>
        /// Baseline for FlushDeltaEvents; it is replaced only when a flush finds a change.
        /// </summary>
        IReadOnlyCollection<TValue> _lastValue;

        /// <summary>
        /// Runs after field injection, so _undoable is available here. The baseline must be
        /// non-null because the diff enumerates it.
        /// </summary>
        [Inject]
        public void Initialize()
        {
            _lastValue = _undoable.Value;
            Assert.IsNotNull(_lastValue);
        }

        public IObservableRx<IReadOnlyCollection<TValue>> ChangedStream
        {
            get
            {
                return _undoable.ChangedStream;
            }
        }

        readonly Subject<TValue> _addedItemStream = new Subject<TValue>();
        public IObservableRx<TValue> AddedStream
        {
            get
            {
                return _addedItemStream;
            }
        }

        readonly Subject<TValue> _removedItemStream = new Subject<TValue>();
        public IObservableRx<TValue> RemovedStream
        {
            get
            {
                return _removedItemStream;
            }
        }

        public IReadOnlyCollection<TValue> Value
        {
            get
            {
                return _undoable.Value;
            }
            set
            {
                _undoable.Value = value;
            }
        }

        public void Remove(TValue value)
        {
            // A fresh copy is edited, so the previous value is never mutated and the assignment is
            // a new instance. An absent item fails the assertion.
            var newList = Value.ToHashSet();
            newList.RemoveWithConfirm(value);
            _undoable.Value = newList;
        }

        public void Add(TValue value)
        {
            var newList = Value.ToHashSet();

            // Adding an item that is already present assigns nothing, so no change is recorded.
            if (newList.Add(value))
            {
                _undoable.Value = newList;
            }
        }

        public void Clear()
        {
            _undoable.Value = new HashSet<TValue>();
        }

        /// <summary>
        /// Detects a change by reference, which works because every edit above assigns a new
        /// collection. Example: a last value of {a,b} and a current value of {b,c} emits c as
        /// added, then a as removed.
        /// </summary>
        public void FlushDeltaEvents()
        {
            // Only flush delta events if the values have changed
            if (_lastValue != _undoable.Value)
            {
                using (var block = DisposeBlock.Spawn())
                {
                    // Both pooled sets are returned when the block is disposed.
                    var removedItems = block.Spawn(HashSetPool<TValue>.Instance);
                    var addedItems = block.Spawn(HashSetPool<TValue>.Instance);

                    addedItems.AddRange(Value.Except(_lastValue));
                    removedItems.AddRange(_lastValue.Except(Value));

                    // The baseline moves before the streams fire, so a handler that flushes again
                    // sees no change.
                    _lastValue = Value;

                    foreach (var item in addedItems)
                    {
                        _addedItemStream.OnNext(item);
                    }

                    foreach (var item in removedItems)
                    {
                        _removedItemStream.OnNext(item);
                    }
                }
            }
        }
    }
}
