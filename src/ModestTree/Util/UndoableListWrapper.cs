/*
 * Holds a list inside an Undoable and reports its changes as per-item add and remove events. Add,
 * Remove, Clear and the Value setter store a new list rather than editing the old one.
 * FlushDeltaEvents diffs the current list against the snapshot taken by Initialize or by the last
 * flush that found a change. Initialize must run before the first flush.
 */
using System.Collections.Generic;
using System.Linq;
using ModestTree.Util;
using UniRx;
using Zenject;

namespace ModestTree.Util
{
    public class UndoableListWrapper<TValue>
    {
        readonly Subject<TValue> _addedItemStream = new Subject<TValue>();
        readonly Subject<TValue> _removedItemStream = new Subject<TValue>();

        [Inject]
        readonly Undoable<IReadOnlyList<TValue>> _undoable;

        /// <summary>
        /// Baseline for FlushDeltaEvents, set by Initialize and then only by a flush that found a
        /// different list reference.
        /// </summary>
        IReadOnlyList<TValue> _lastValue;

        [Inject]
        public void Initialize()
        {
            _lastValue = _undoable.Value;
            Assert.IsNotNull(_lastValue);
        }

        public IObservableRx<IReadOnlyList<TValue>> ChangedStream
        {
            get
            {
                return _undoable.ChangedStream;
            }
        }

        // Aggregates the changes into individual add/remove events
        // Note that this might not necessarily be the most efficient
        // way to do the things (for example adding multiple items)
        // So even if you use this, try to use Add/Remove methods
        // and avoid setting the value here if possible
        public IObservableRx<TValue> AddedStream
        {
            get
            {
                return _addedItemStream;
            }
        }

        public IObservableRx<TValue> RemovedStream
        {
            get
            {
                return _removedItemStream;
            }
        }

        public IReadOnlyList<TValue> Value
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
            // Copying into a fresh list changes the stored reference and leaves the previous list
            // intact as the earlier value.
            var newList = Value.ToList();
            newList.RemoveWithConfirm(value);
            _undoable.Value = newList;
        }

        public void Add(TValue value)
        {
            var newList = Value.ToList();
            newList.Add(value);
            _undoable.Value = newList;
        }

        public void Clear()
        {
            // Skipping an already empty list keeps the stored reference, so no change is recorded
            // and a later flush sees nothing.
            if (_undoable.Value.Any())
            {
                _undoable.Value = new List<TValue>();
            }
        }

        public void FlushDeltaEvents()
        {
            // This compares references, not contents, so a new list holding the same items gets
            // past this check and then yields no events.
            if (_lastValue == _undoable.Value)
            {
                // Nothing has changed
                return;
            }

            using (var block = DisposeBlock.Spawn())
            {
                var added = block.Spawn<HashSet<TValue>>(HashSetPool<TValue>.Instance);
                var removed = block.Spawn<HashSet<TValue>>(HashSetPool<TValue>.Instance);

                // Except works as a set difference, so duplicates collapse. For example, [a, b]
                // becoming [b, c] gives added {c} and removed {a}, while [a, a] becoming [a] gives
                // nothing.
                added.AddRange(Value.Except(_lastValue));
                removed.AddRange(_lastValue.Except(Value));

                // Moving the baseline before publishing means a subscriber that flushes again sees
                // no change.
                _lastValue = Value;

                foreach (var value in added)
                {
                    _addedItemStream.OnNext(value);
                }

                foreach (var value in removed)
                {
                    _removedItemStream.OnNext(value);
                }
            }
        }
    }
}
