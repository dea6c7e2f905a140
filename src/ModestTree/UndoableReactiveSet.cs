/*
 * Keeps a hash set that reports additions, removals and whole-set changes through UniRx subjects,
 * and records its contents with an UndoManager so a command can undo or redo them. Each mutating
 * call first runs MarkState, which stores the old contents in the manager's current command once
 * per command, and only while the manager is enabled. When that command commits, OnCommit fills in
 * the new contents; OnUndo and OnRedo restore one of the two recorded states through ApplyChange.
 * ApplyChange compares the target with the current contents, so events fire only for real
 * differences.
 */
using System;
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using ModestTree.Util;
using UniRx;
using Zenject;

namespace ModestTree
{
    // Simple implementation of IReactiveSet
    // Note that it is undoable as well
    public class UndoableReactiveSet<T> : IReactiveSet<T>, ICollection<T>, IUndoableInternal
    {
        /// <summary>
        /// Backing storage; every read such as Count, Contains and enumeration goes straight to it.
        /// </summary>
        readonly HashSet<T> _set = new HashSet<T>();
        /// <summary>
        /// Gets the set itself after any call that actually altered the contents; calls that change
        /// nothing push nothing.
        /// </summary>
        readonly Subject<IReactiveSet<T>> _changedStream = new Subject<IReactiveSet<T>>();
        readonly Subject<T> _addedStream = new Subject<T>();
        readonly Subject<T> _removedStream = new Subject<T>();
        /// <summary>
        /// MarkState requires this manager to have a current command whenever it is enabled, so
        /// mutations must happen inside a command.
        /// </summary>
        UndoManager _manager;

        public UndoableReactiveSet(UndoManager manager)
        {
            _manager = manager;
        }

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

        /// <summary>
        /// Subscribes first and then pushes the current set to this observer only, so it sees the
        /// present state at once and later changes afterwards.
        /// </summary>
        public IDisposable Subscribe(IObserverRx<IReactiveSet<T>> observer)
        {
            var result = _changedStream.Subscribe(observer);
            observer.OnNext(this);
            return result;
        }

        /// <summary>
        /// The change was stored by MarkState with only OldState set; at commit, NewState is filled
        /// from the contents as they stand after every edit made in this command.
        /// </summary>
        void IUndoableInternal.OnCommit(object oldChange)
        {
            Assert.That(oldChange != null);

            var change = (Change<HashSet<T>>)oldChange;
            change.NewState = this.ToHashSet<T>();
        }

        /// <summary>
        /// Redo and undo replace the whole contents with the recorded state, raising added and
        /// removed events for the difference.
        /// </summary>
        void IUndoableInternal.OnRedo(object oldChange)
        {
            Assert.IsNotNull(oldChange);

            var change = (Change<HashSet<T>>)oldChange;
            ApplyChange(change.NewState);
        }

        void IUndoableInternal.OnUndo(object oldChange)
        {
            Assert.IsNotNull(oldChange);

            var change = (Change<HashSet<T>>)oldChange;
            ApplyChange(change.OldState);
        }

        /// <summary>
        /// Duplicates in the input collapse into one entry. Example: the set holds {1,2} and
        /// Replace([2,3,3]) is called; 3 is reported as added, 1 as removed, and the changed event
        /// fires once.
        /// </summary>
        public void Replace(IEnumerable<T> values)
        {
            MarkState();
            ApplyChange(values.ToHashSet<T>());
        }

        void ApplyChange(HashSet<T> newSet)
        {
            // With the same items in any order, the method returns without raising any event.
            if (_set.SetEquals(newSet))
            {
                return;
            }

            // The two temporary sets come from a pool and go back when the block is disposed. Both
            // differences are taken before _set is overwritten, because afterwards the two sets
            // would be equal and the differences empty.
            using (var block = DisposeBlock.Spawn())
            {
                var addedElements = block.Spawn(HashSetPool<T>.Instance);
                var removedElements = block.Spawn(HashSetPool<T>.Instance);

                addedElements.AddRange(newSet.Except(_set));
                removedElements.AddRange(_set.Except(newSet));

                // Clearing and refilling keeps the same readonly HashSet instance instead of
                // replacing it.
                _set.Clear();
                _set.AddRange(newSet);

                // Events fire only after _set holds the new contents: added items first, then
                // removed items, then one changed event.
                foreach (var element in addedElements)
                {
                    _addedStream.OnNext(element);
                }

                foreach (var element in removedElements)
                {
                    _removedStream.OnNext(element);
                }
            }

            _changedStream.OnNext(this);
        }

        /// <summary>
        /// Only the first mutation within a command stores state, because later ones find this set
        /// already in CurrentCommand; while the manager is disabled nothing is recorded.
        /// </summary>
        void MarkState()
        {
            // We don't want to store the intial state until the first command
            if (_manager.IsEnabled)
            {
                _manager.AssertHasCommand();

                if (!_manager.CurrentCommand.Contains(this))
                {
                    var change = new Change<HashSet<T>>();

                    // Taking OldState from the previous command's NewState for this set makes this
                    // command start from exactly where that one ended; if that command did not
                    // touch the set, the current contents are used instead.
                    if (_manager.PreviousCommand != null)
                    {
                        var previousChange = _manager.PreviousCommand.TryGetChanges(this);

                        if (previousChange != null)
                        {
                            change.OldState = ((Change<HashSet<T>>)previousChange).NewState;
                        }
                    }

                    if (change.OldState == null)
                    {
                        change.OldState = this.ToHashSet<T>();
                    }

                    _manager.CurrentCommand.Add(this, change);
                }
            }
        }

        #region ICollection implementation

        public int Count
        {
            get
            {
                return _set.Count;
            }
        }

        public void Clear()
        {
            // Goes through Replace, so clearing is recorded and raises one removed event per item;
            // on an empty set no event fires.
            Replace(Enumerable.Empty<T>());
        }

        public bool Contains(T item)
        {
            return _set.Contains(item);
        }

        public bool Remove(T item)
        {
            // State is marked before checking whether the item is present, so even a Remove that
            // fails still registers this set in the current command.
            MarkState();
            if (_set.Remove(item))
            {
                _removedStream.OnNext(item);
                _changedStream.OnNext(this);
                return true;
            }
            return false;
        }

        bool ICollection<T>.IsReadOnly
        {
            get
            {
                return ((ICollection<T>)_set).IsReadOnly;
            }
        }

        public void CopyTo(T[] array, int arrayIndex)
        {
            _set.CopyTo(array, arrayIndex);
        }

        /// <summary>
        /// Adding an item that is already present records state but raises no event.
        /// </summary>
        public void Add(T item)
        {
            MarkState();

            if (_set.Add(item))
            {
                _addedStream.OnNext(item);
                _changedStream.OnNext(this);
            }
        }

        #endregion

        #region IEnumerable
        IEnumerator IEnumerable.GetEnumerator()
        {
            return _set.GetEnumerator();
        }

        public virtual IEnumerator<T> GetEnumerator()
        {
            return _set.GetEnumerator();
        }
        #endregion
    }
}
