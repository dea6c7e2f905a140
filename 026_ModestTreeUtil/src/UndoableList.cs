using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UniRx;

namespace ModestTree.Util
{
    /// <summary>
    /// List whose changes are undoable: a command keeps the items before its first change and after
    /// its commit; undo and redo put those items back, telling each item that goes on RemoveStream
    /// and each that comes on AddStream.
    /// </summary>
    public class UndoableList<T> : IUndoableInternal, IEnumerable<T>
    {
        readonly UndoManager _manager;
        readonly List<T> _items = new List<T>();
        readonly Subject<T> _addStream = new Subject<T>();
        readonly Subject<T> _removeStream = new Subject<T>();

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

        public int Count
        {
            get { return _items.Count; }
        }

        public void Add(T item)
        {
            UndoSnapshot.Mark(_manager, this, _items.ToList);
            _items.Add(item);
            _addStream.OnNext(item);
        }

        public void Clear()
        {
            UndoSnapshot.Mark(_manager, this, _items.ToList);
            Restore(new List<T>());
        }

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
            var removed = _items.Except(items).ToList();
            var added = items.Except(_items).ToList();

            // The list holds its new items before anyone hears of the change.
            _items.Clear();
            _items.AddRange(items);

            foreach (var item in removed)
            {
                _removeStream.OnNext(item);
            }

            foreach (var item in added)
            {
                _addStream.OnNext(item);
            }
        }

        public IEnumerator<T> GetEnumerator()
        {
            return _items.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
