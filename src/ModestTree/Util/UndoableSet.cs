/*
 * Keeps a hash set whose changes are recorded with an UndoManager and announced through C# events
 * and Rx subjects. While the manager is enabled, Add, Remove and Clear each append a pair of
 * apply/revert actions to this set's ChangesList in the manager's current command, then change the
 * set. OnUndo and OnRedo replay those actions. TriggerChangeEvents then diffs the set against a
 * snapshot taken before replay and raises per-item and whole-set notifications.
 */
using System;
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using ModestTree;
using ModestTree.Util;
using UnityEngine;
using UniRx;

namespace ModestTree.Util
{
    public class UndoableSet<T> : IUndoableInternal, ICollection<T>
    {
        /// <summary>
        /// Supplies IsEnabled and the current command; all change recording goes through it.
        /// </summary>
        UndoManager _manager;

        public UndoableSet(UndoManager manager)
        {
            _manager = manager;
        }

        public event Action Changed;
        public event Action<T> AddedItem;
        public event Action<T> RemovedItem;

        readonly Subject _stream = new Subject();
        public IObservableRx<Unit> Stream
        {
            get
            {
                return _stream;
            }
        }

        readonly Subject<T> _addedStream = new Subject<T>();
        public IObservableRx<T> AddedStream
        {
            get
            {
                return _addedStream;
            }
        }

        readonly Subject<T> _removedStream = new Subject<T>();
        public IObservableRx<T> RemovedStream
        {
            get
            {
                return _removedStream;
            }
        }

        /// <summary>
        /// Backing store. The recorded actions mutate it directly, so replaying them raises no
        /// events of its own.
        /// </summary>
        HashSet<T> _set = new HashSet<T>();

        public int Count
        {
            get
            {
                return _set.Count;
            }
        }

        public bool IsReadOnly
        {
            get
            {
                return false;
            }
        }

        public void Add(T item)
        {
            // Duplicates fail the assertion rather than being ignored as HashSet.Add would ignore
            // them.
            Assert.That(!Contains(item));

            // The change is recorded before it is applied. When the manager is disabled the item
            // is still added, but the add cannot be undone.
            if (_manager.IsEnabled)
            {
                // The first action re-applies the add and the second reverts it.
                GetChangeList().Add(
                    () =>
                    {
                        _set.AddWithConfirm(item);
                    },
                    () =>
                    {
                        _set.RemoveWithConfirm(item);
                    });
            }

            _set.AddWithConfirm(item);

            // Notifications go in this order: the per-item event, the per-item stream, Changed,
            // then the unit stream. Remove, Clear and TriggerChangeEvents use the same order.
            if (AddedItem != null)
            {
                AddedItem(item);
            }

            _addedStream.OnNext(item);

            if (Changed != null)
            {
                Changed();
            }

            _stream.OnNext();
        }

        public void Clear()
        {
            // The snapshot is taken before clearing, so the revert action can restore every item
            // and each removal can be announced.
            var copy = new HashSet<T>(_set);

            if (_manager.IsEnabled)
            {
                // Clear is recorded as a single entry: re-applying it empties the set and
                // reverting it re-adds the snapshot. Example: {a,b} cleared and then undone gives
                // {a,b} again.
                GetChangeList().Add(
                    () =>
                    {
                        _set.Clear();
                    },
                    () =>
                    {
                        foreach (var item in copy)
                        {
                            _set.AddWithConfirm(item);
                        }
                    });
            }

            _set.Clear();

            // The per-item removed stream is pushed for each item, whether or not a RemovedItem
            // handler exists.
            foreach (var item in copy)
            {
                if (RemovedItem != null)
                {
                    RemovedItem(item);
                }

                _removedStream.OnNext(item);
            }

            if (Changed != null)
            {
                Changed();
            }

            _stream.OnNext();
        }

        public void RemoveWithConfirm(T item)
        {
            // Asserts that the item existed; Remove still does its own recording and raises its
            // events.
            Assert.That(Remove(item), "Failed to remove item '{0}' from UndoableSet", item);
        }

        public bool Remove(T item)
        {
            // Removing first means an absent item records nothing, raises no events and returns
            // false.
            var result = _set.Remove(item);

            if (result)
            {
                if (_manager.IsEnabled)
                {
                    GetChangeList().Add(
                        () =>
                        {
                            _set.RemoveWithConfirm(item);
                        },
                        () =>
                        {
                            _set.AddWithConfirm(item);
                        });
                }

                // As in Clear, _removedStream fires whether or not RemovedItem has a handler.
                if (RemovedItem != null)
                {
                    RemovedItem(item);
                }

                _removedStream.OnNext(item);

                if (Changed != null)
                {
                    Changed();
                }

                _stream.OnNext();
            }

            return result;
        }

        void IUndoableInternal.OnCommit(object change)
        {
        }

        void IUndoableInternal.OnUndo(object change)
        {
            // Expects the ChangesList that GetChangeList built for this set.
            var typedChange = (ChangesList)change;

            // The snapshot is taken before replay, so only the net difference is reported
            // afterwards.
            var oldValue = new HashSet<T>(_set);

            // Changes are reverted newest first, so each revert sees the state its change
            // produced. Example: from {a}, a command adds b and then removes a, leaving {b}. Undo
            // re-adds a, then removes b, giving {a}, which is reported as a added and b removed.
            for (int i = typedChange.Count - 1; i >= 0; i--)
            {
                typedChange[i].OldState();
            }

            TriggerChangeEvents(oldValue);
        }

        void IUndoableInternal.OnRedo(object change)
        {
            var typedChange = (ChangesList)change;

            var oldValue = new HashSet<T>(_set);

            // Redo replays the changes in the order they were recorded.
            for (int i = 0; i <= typedChange.Count - 1; i++)
            {
                typedChange[i].NewState();
            }

            TriggerChangeEvents(oldValue);
        }

        void TriggerChangeEvents(HashSet<T> oldValue)
        {
            // Both diffs are always computed, so the streams are pushed even when no handler
            // exists.
            var addedItems = _set.Except(oldValue).ToList();
            // Only the net difference is reported. An item added and removed within one command
            // gets no per-item events, though Changed and the unit stream still fire.
            var removedItems = oldValue.Except(_set).ToList();

            foreach (var addedItem in addedItems)
            {
                if (AddedItem != null)
                {
                    AddedItem(addedItem);
                }

                _addedStream.OnNext(addedItem);
            }

            foreach (var removedItem in removedItems)
            {
                if (RemovedItem != null)
                {
                    RemovedItem(removedItem);
                }

                _removedStream.OnNext(removedItem);
            }

            if (Changed != null)
            {
                Changed();
            }

            _stream.OnNext();
        }

        ChangesList GetChangeList()
        {
            // A command must be open; a change made outside one fails the assertion.
            _manager.AssertHasCommand();

            // Each command holds one ChangesList per set. The first change creates and registers
            // it, and later changes in the same command append to it.
            if (!_manager.CurrentCommand.Contains(this))
            {
                var changes = new ChangesList();
                _manager.CurrentCommand.Add(this, changes);
                return changes;
            }

            return (ChangesList)_manager.CurrentCommand.GetChanges(this);
        }

        public bool Contains(T item)
        {
            return _set.Contains(item);
        }

        public void CopyTo(T[] array, int arrayIndex)
        {
            _set.CopyTo(array, arrayIndex);
        }

        public IEnumerator<T> GetEnumerator()
        {
            return _set.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return _set.GetEnumerator();
        }
    }
}
