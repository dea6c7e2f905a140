/*
 * Declares a read-only list that, beyond indexed reads, exposes observable streams for whole-list
 * changes and for each add, remove and clear.
 */
using System.Collections.Generic;
using UniRx;

namespace ModestTree
{
    public interface IReactiveReadOnlyList<T> : IReadOnlyList<T>
    {
        IObservableRx<IReadOnlyList<T>> ChangedStream { get; }
        IObservableRx<IReadOnlyList<T>> ChangedStartWithStream { get; }

        IObservableRx<CollectionAddEvent<T>> AddStream { get; }
        IObservableRx<CollectionRemoveEvent<T>> RemoveStream { get; }
        IObservableRx<Unit> ClearStream { get; }
    }
}
