using System;
using System.Collections.Generic;
using UniRx;
using Zenject;

namespace ModestTree
{
    // IMPORTANT NOTE: This file should not use unity classes such as Debug.Log since it uses .NET Core
    public class ReactiveList<T> : IReactiveReadOnlyList<T>
    {
        UniRx.Subject<IReadOnlyList<T>> _changeStream;
        UniRx.Subject<UniRx.CollectionAddEvent<T>> _addStream;
        UniRx.Subject<UniRx.CollectionRemoveEvent<T>> _removedStream;
        UniRx.Subject<UniRx.Unit> _clearStream;

        /// <summary>
        /// Rented from ListPool and returned on Dispose, so the list must not be used after
        /// disposal.
        /// </summary>
        List<T> _collection;

        [NonSerialized]
        bool _disposed = false;

        public int Count
        {
            get { return _collection.Count; }
        }

        public T this[int index]
        {
            get { return _collection[index]; }
        }

        // You can register here to be fired only when the collection changes at the top level
        // In this case, you won't be notified when any of the items inside the collection are modified
        // This also won't be fired initially
        // This is a Reactive stream that you can use to create more advanced logic that uses
        // the composition features of reactive
        // For example, using the UniRx.Linq stuff, you could create a stream that sums values
        // in a list based on a specific sub property
        public UniRx.IObservableRx<IReadOnlyList<T>> ChangedStream
        {
            get
            {
                // Created on first access; if nothing has subscribed yet, changes are simply not
                // published.
                return _changeStream ?? (_changeStream = new UniRx.Subject<IReadOnlyList<T>>());
            }
        }

        // Same as ChangedStream but fires initially
        public UniRx.IObservableRx<IReadOnlyList<T>> ChangedStartWithStream
        {
            get
            {
                if (_changeStream == null)
                {
                    _changeStream = new UniRx.Subject<IReadOnlyList<T>>();
                }
                // Prepends the list itself, so subscribers get the current contents straight away
                // and then every later change.
                return _changeStream.StartWith(this);
            }
        }

        // fires when individual items are added to the collection
        public UniRx.IObservableRx<UniRx.CollectionAddEvent<T>> AddStream
        {
            get
            {
                return _addStream ?? (_addStream = new UniRx.Subject<UniRx.CollectionAddEvent<T>>());
            }
        }

        // fires when individual items are removed to the collection
        public UniRx.IObservableRx<UniRx.CollectionRemoveEvent<T>> RemoveStream
        {
            get
            {
                return _removedStream ?? (_removedStream = new UniRx.Subject<UniRx.CollectionRemoveEvent<T>>());
            }
        }

        // fires when Clear() is called only
        public UniRx.IObservableRx<UniRx.Unit> ClearStream
        {
            get
            {
                return _clearStream ?? (_clearStream = new UniRx.Subject<UniRx.Unit>());
            }
        }

        public ReactiveList()
        {
            // Using pooled memory here in case we are creating reactive lists back-to-back
            _collection = ListPool<T>.Instance.Spawn();
        }

        public ReactiveList(IEnumerable<T> items) : this()
        {
            if (items == null)
            {
                throw new ArgumentNullException("items");
            }

            foreach (var item in items)
            {
                _collection.Add(item);
            }
        }

        // Copy the given list so that we aren't tied to a pooled list that may be released later
        public ReactiveList(List<T> list) : this()
        {
            // Throws on a null list from AddRange.
            _collection.AddRange(list);
        }

        public IEnumerator<T> GetEnumerator()
        {
            return _collection.GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public void Clear()
        {
            // Count is taken before clearing so that clearing an empty list still fires
            // ClearStream but not ChangedStream.
            var count = Count;
            _collection.Clear();
            if (_clearStream != null)
            {
                _clearStream.OnNext(UniRx.Unit.Default);
            }
            if (count > 0)
            {
                if (_changeStream != null)
                {
                    _changeStream.OnNext(this);
                }
            }
        }

        // Note that calling Add a bunch of times is very expensive in this case
        // Instead, it is much more efficient to create a List of the values you want
        // and then set it using SetRange
        public void Add(T item)
        {
            // The index is taken before Add, so a list of 3 items reports index 3 for the new
            // item.
            var index = _collection.Count;
            _collection.Add(item);

            if (_addStream != null)
            {
                _addStream.OnNext(new UniRx.CollectionAddEvent<T>(index, item));
            }

            if (_changeStream != null)
            {
                _changeStream.OnNext(this);
            }
        }

        /// <summary>
        /// Fires one add event per item but only one change event at the end, even when items is
        /// empty.
        /// </summary>
        public void AddRange(IEnumerable<T> items)
        {
            foreach (var item in items)
            {
                var index = _collection.Count;
                _collection.Add(item);

                if (_addStream != null)
                {
                    _addStream.OnNext(new UniRx.CollectionAddEvent<T>(index, item));
                }
            }

            if (_changeStream != null)
            {
                _changeStream.OnNext(this);
            }
        }

        /// <summary>
        /// Fires a clear event, then one add event per item, then exactly one change event; the
        /// change event fires even when items is empty.
        /// </summary>
        public void SetRange(IEnumerable<T> items)
        {
            _collection.Clear();
            if (_clearStream != null)
            {
                _clearStream.OnNext(UniRx.Unit.Default);
            }

            foreach (var item in items)
            {
                var index = _collection.Count;
                _collection.Add(item);

                if (_addStream != null)
                {
                    _addStream.OnNext(new UniRx.CollectionAddEvent<T>(index, item));
                }
            }

            if (_changeStream != null)
            {
                _changeStream.OnNext(this);
            }
        }

        public void Remove(int index)
        {
            // The value is read before RemoveAt so the remove event can carry it; an index out of
            // range throws before anything changes.
            var value = this[index];
            _collection.RemoveAt(index);

            if (_removedStream != null)
            {
                _removedStream.OnNext(new UniRx.CollectionRemoveEvent<T>(index, value));
            }

            if (_changeStream != null)
            {
                _changeStream.OnNext(this);
            }
        }

        /// <summary>
        /// Removes only the first matching item and does nothing when none is found. Calling Equals
        /// on a null element throws.
        /// </summary>
        public void Remove(T itemToRemove)
        {
            int foundIndex = -1;

            for (int i = 0; i < _collection.Count; i++)
            {
                if (_collection[i].Equals(itemToRemove))
                {
                    foundIndex = i;
                    break;
                }
            }

            if (foundIndex != -1)
            {
                this.Remove(foundIndex);
            }
        }

        public void Dispose()
        {
            Dispose(true);
        }

        void Dispose(bool disposing)
        {
            // A second Dispose does nothing, so the list is never returned to the pool twice.
            if (!_disposed)
            {
                if (disposing)
                {
                    // Completes every subject first, so subscribers see OnCompleted before the
                    // list goes back to the pool.
                    DisposeSubject(ref _changeStream);
                    DisposeSubject(ref _addStream);
                    DisposeSubject(ref _removedStream);
                    DisposeSubject(ref _clearStream);
                }

                _disposed = true;

                // Could still be used after disposal if they hold a reference
                // But...how likely is that?
                ListPool<T>.Instance.Despawn(_collection);
                _collection = null;
            }
        }

        /// <summary>
        /// The finally block disposes and nulls the subject even if a subscriber throws in
        /// OnCompleted; passing it by ref nulls the field itself.
        /// </summary>
        void DisposeSubject<TSubject>(ref UniRx.Subject<TSubject> subject)
        {
            if (subject != null)
            {
                try
                {
                    subject.OnCompleted();
                }
                finally
                {
                    subject.Dispose();
                    subject = null;
                }
            }
        }
    }
}
