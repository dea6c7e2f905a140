/*
 * Keeps a list whose edits are recorded with an UndoManager. Each edit marks a snapshot before
 * changing the items, then fires the item and change streams. The manager calls back through
 * IUndoableInternal to commit, undo or redo, and undo and redo replace the whole contents with a
 * stored copy and report only the difference. The IList members route untyped editors through the
 * same path.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UniRx;

namespace ModestTree.Util
{
    /// <summary>
    /// List whose changes are undoable: a command keeps the items before its first change and after
    /// its commit; undo and redo put those items back, telling each item that goes on RemoveStream
    /// and each that comes on AddStream. Stream fires on every change, undo and redo included.
    /// </summary>
    public class UndoableList<T> : IUndoableInternal, IEnumerable<T>, IList
    {
        readonly UndoManager _manager;
        readonly List<T> _items = new List<T>();
        readonly Subject<T> _addStream = new Subject<T>();
        readonly Subject<T> _removeStream = new Subject<T>();
        readonly Subject _stream = new Subject();

        public UndoableList(UndoManager manager)
        {
            _manager = manager;
        }

        public IObservableRx<T> AddStream
        {
            get { return _addStream; }
        }

        public IObservableRx<T> RemoveStream
        {
            get { return _removeStream; }
        }

        public IObservableRx<Unit> Stream
        {
            get { return _stream; }
        }

        public int Count
        {
            get { return _items.Count; }
        }

        public T this[int index]
        {
            get { return _items[index]; }
            set
            {
                // Setting is a removal then an insert. Observers see the old item on RemoveStream,
                // the new one on AddStream, and Stream fires twice.
                RemoveAt(index);
                Insert(index, value);
            }
        }

        public void Add(T item)
        {
            Insert(_items.Count, item);
        }

        public void Insert(int index, T item)
        {
            // Marking comes before the edit so the captured state is the list before it.
            // _items.ToList yields a fresh copy, not a view of the live list.
            UndoSnapshot.Mark(_manager, this, _items.ToList);
            _items.Insert(index, item);
            _addStream.OnNext(item);
            _stream.OnNext();
        }

        public void RemoveAt(int index)
        {
            UndoSnapshot.Mark(_manager, this, _items.ToList);
            // Read before removal so it can be reported.
            var item = _items[index];
            _items.RemoveAt(index);
            _removeStream.OnNext(item);
            _stream.OnNext();
        }

        public void Clear()
        {
            UndoSnapshot.Mark(_manager, this, _items.ToList);
            // Goes through Restore, so each distinct removed item is reported once and Stream
            // fires once, not once per item.
            Restore(new List<T>());
        }

        /// <summary>
        /// The change must be the Change&lt;List&lt;T&gt;&gt; made for this list. NewState is
        /// stored as a copy, so later edits leave it unchanged.
        /// </summary>
        void IUndoableInternal.OnCommit(object change)
        {
            ((Change<List<T>>)change).NewState = _items.ToList();
        }

        void IUndoableInternal.OnUndo(object change)
        {
            Restore(((Change<List<T>>)change).OldState);
        }

        void IUndoableInternal.OnRedo(object change)
        {
            Restore(((Change<List<T>>)change).NewState);
        }

        void Restore(List<T> items)
        {
            // Except is a set difference by default equality. Duplicates count once and an item in
            // both lists is not reported, so going from [a, a, b] to [a] reports only b as
            // removed.
            var removed = _items.Except(items).ToList();
            var added = items.Except(_items).ToList();

            // The list holds its new items before anyone hears of the change.
            _items.Clear();
            // The contents are copied in, so the stored state list is never shared with the live
            // list.
            _items.AddRange(items);

            foreach (var item in removed)
            {
                _removeStream.OnNext(item);
            }

            foreach (var item in added)
            {
                _addStream.OnNext(item);
            }

            _stream.OnNext();
        }

        public IEnumerator<T> GetEnumerator()
        {
            return _items.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        // The untyped list the property editors take: its changes go through the members above.
        object IList.this[int index]
        {
            get { return this[index]; }
            set { this[index] = (T)value; }
        }

        bool IList.IsFixedSize
        {
            get { return false; }
        }

        bool IList.IsReadOnly
        {
            get { return false; }
        }

        bool ICollection.IsSynchronized
        {
            get { return false; }
        }

        object ICollection.SyncRoot
        {
            get { return ((ICollection)_items).SyncRoot; }
        }

        int IList.Add(object value)
        {
            Add((T)value);
            // The index the item was added at.
            return _items.Count - 1;
        }

        void IList.Insert(int index, object value)
        {
            Insert(index, (T)value);
        }

        void IList.Remove(object value)
        {
            // Only the first equal item is removed. A value not in the list changes nothing and
            // marks no snapshot.
            var index = ((IList)_items).IndexOf(value);

            if (index >= 0)
            {
                RemoveAt(index);
            }
        }

        bool IList.Contains(object value)
        {
            return ((IList)_items).Contains(value);
        }

        int IList.IndexOf(object value)
        {
            return ((IList)_items).IndexOf(value);
        }

        void ICollection.CopyTo(Array array, int index)
        {
            ((ICollection)_items).CopyTo(array, index);
        }
    }
}
