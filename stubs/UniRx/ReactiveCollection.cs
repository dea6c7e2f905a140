// Replacement of the reactive library's ReactiveCollection<T>: a list that reports each add,
// removal and count change as streams.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace UniRx
{
    public readonly record struct CollectionAddEvent<T>(int Index, T Value);

    public readonly record struct CollectionRemoveEvent<T>(int Index, T Value);

    public interface IReadOnlyReactiveCollection<T> : IEnumerable<T>
    {
        int Count { get; }
        T this[int index] { get; }
        IObservableRx<CollectionAddEvent<T>> ObserveAdd();
        IObservableRx<CollectionRemoveEvent<T>> ObserveRemove();
        IObservableRx<int> ObserveCountChanged(bool notifyCurrentCount = false);
    }

    public interface IReactiveCollection<T> : IList<T>, IReadOnlyReactiveCollection<T>
    {
        new int Count { get; }
        new T this[int index] { get; set; }
    }

    /// <summary>
    /// SetItem is not overridden here, so assigning by index sends no event, whereas UniRx sends a
    /// replace event.
    /// </summary>
    public class ReactiveCollection<T> : Collection<T>, IReactiveCollection<T>
    {
        readonly Subject<CollectionAddEvent<T>> _added = new Subject<CollectionAddEvent<T>>();
        readonly Subject<CollectionRemoveEvent<T>> _removed = new Subject<CollectionRemoveEvent<T>>();
        readonly Subject<int> _countChanged = new Subject<int>();

        protected override void InsertItem(int index, T item)
        {
            base.InsertItem(index, item);
            _added.OnNext(new CollectionAddEvent<T>(index, item));
            _countChanged.OnNext(Count);
        }

        protected override void RemoveItem(int index)
        {
            var item = this[index];
            base.RemoveItem(index);
            _removed.OnNext(new CollectionRemoveEvent<T>(index, item));
            _countChanged.OnNext(Count);
        }

        /// <summary>Each item taken out by Clear is reported as removed, last first.</summary>
        protected override void ClearItems()
        {
            // UniRx reports Clear as one reset and a count change; this stub has no reset stream
            // and sends one removal per item, highest index first.
            if (Count == 0)
            {
                return;
            }

            var items = new List<T>(this);
            base.ClearItems();
            for (var index = items.Count - 1; index >= 0; index--)
            {
                _removed.OnNext(new CollectionRemoveEvent<T>(index, items[index]));
            }
            _countChanged.OnNext(Count);
        }

        public IObservableRx<CollectionAddEvent<T>> ObserveAdd()
        {
            return _added;
        }

        public IObservableRx<CollectionRemoveEvent<T>> ObserveRemove()
        {
            return _removed;
        }

        /// <summary>The count after each change; with notifyCurrentCount, the present count first.</summary>
        public IObservableRx<int> ObserveCountChanged(bool notifyCurrentCount = false)
        {
            if (!notifyCurrentCount)
            {
                return _countChanged;
            }
            return Observable.Create<int>(observer =>
            {
                observer.OnNext(Count);
                return _countChanged.Subscribe(observer);
            });
        }
    }
}
