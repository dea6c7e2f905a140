// Replacement of the reactive library's disposables: Disposable (Create, Empty) and
// CompositeDisposable, a collection of subscriptions disposed together.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UniRx
{
    public static class Disposable
    {
        /// <summary>Does nothing when disposed.</summary>
        public static readonly IDisposable Empty = new ActionDisposable(null);

        /// <summary>Runs the action on the first Dispose only.</summary>
        public static IDisposable Create(Action dispose)
        {
            if (dispose == null)
            {
                throw new ArgumentNullException("dispose");
            }
            return new ActionDisposable(dispose);
        }

        sealed class ActionDisposable : IDisposable
        {
            Action _dispose;

            public ActionDisposable(Action dispose)
            {
                _dispose = dispose;
            }

            public void Dispose()
            {
                var dispose = System.Threading.Interlocked.Exchange(ref _dispose, null);
                if (dispose != null)
                {
                    dispose();
                }
            }
        }
    }

    /// <summary>
    /// Holds subscriptions and disposes them together. Clear disposes the held items and stays
    /// usable; after Dispose every item added is disposed at once.
    /// </summary>
    public sealed class CompositeDisposable : ICollection<IDisposable>, IDisposable
    {
        readonly object _gate = new object();
        readonly List<IDisposable> _items;
        bool _isDisposed;

        public CompositeDisposable()
        {
            _items = new List<IDisposable>();
        }

        public CompositeDisposable(params IDisposable[] disposables)
            : this((IEnumerable<IDisposable>)disposables)
        {
        }

        public CompositeDisposable(IEnumerable<IDisposable> disposables)
        {
            if (disposables == null)
            {
                throw new ArgumentNullException("disposables");
            }
            _items = new List<IDisposable>(disposables);
        }

        public int Count
        {
            get
            {
                lock (_gate)
                {
                    return _items.Count;
                }
            }
        }

        public bool IsDisposed
        {
            get { return _isDisposed; }
        }

        public bool IsReadOnly
        {
            get { return false; }
        }

        public void Add(IDisposable item)
        {
            if (item == null)
            {
                throw new ArgumentNullException("item");
            }

            lock (_gate)
            {
                if (!_isDisposed)
                {
                    _items.Add(item);
                    return;
                }
            }
            item.Dispose();
        }

        /// <summary>Takes the item out and disposes it; false if it was not held.</summary>
        public bool Remove(IDisposable item)
        {
            if (item == null)
            {
                throw new ArgumentNullException("item");
            }

            lock (_gate)
            {
                if (_isDisposed || !_items.Remove(item))
                {
                    return false;
                }
            }
            item.Dispose();
            return true;
        }

        public void Clear()
        {
            IDisposable[] items;
            lock (_gate)
            {
                items = _items.ToArray();
                _items.Clear();
            }

            foreach (var item in items)
            {
                item.Dispose();
            }
        }

        public void Dispose()
        {
            lock (_gate)
            {
                if (_isDisposed)
                {
                    return;
                }
                _isDisposed = true;
            }
            Clear();
        }

        public bool Contains(IDisposable item)
        {
            lock (_gate)
            {
                // A null item gives false here, whereas UniRx throws ArgumentNullException.
                return _items.Contains(item);
            }
        }

        public void CopyTo(IDisposable[] array, int arrayIndex)
        {
            lock (_gate)
            {
                _items.CopyTo(array, arrayIndex);
            }
        }

        public IEnumerator<IDisposable> GetEnumerator()
        {
            lock (_gate)
            {
                return new List<IDisposable>(_items).GetEnumerator();
            }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
