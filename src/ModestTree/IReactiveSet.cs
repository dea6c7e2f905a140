/*
 * Declares a mutable set that publishes observable streams for whole-set changes and for each
 * added or removed item, and supports bulk replacement.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UniRx;

namespace ModestTree
{
    public interface IReactiveSet<T> : ICollection<T>
    {
        IObservableRx<IReactiveSet<T>> ChangedStream { get; }
        IObservableRx<T> RemovedStream { get; }
        IObservableRx<T> AddedStream { get; }

        void Replace(IEnumerable<T> values);

        IDisposable Subscribe(IObserverRx<IReactiveSet<T>> observer);
    }
}
