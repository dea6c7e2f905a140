// Replacement of the reactive library's core interfaces (namespace UniRx): streams, observers and
// subjects, written from what the program's code calls.
using System;

namespace UniRx
{
    /// <summary>A stream of values; each subscription gets its own observer calls.</summary>
    public interface IObservableRx<out T>
    {
        IDisposable Subscribe(IObserverRx<T> observer);
    }

    /// <summary>Receives a stream's values, then at most one OnError or OnCompleted.</summary>
    public interface IObserverRx<in T>
    {
        void OnNext(T value);
        void OnError(Exception error);
        void OnCompleted();
    }

    /// <summary>Both ends of a stream: what is pushed in as an observer goes out to subscribers.</summary>
    public interface ISubject<T> : IObserverRx<T>, IObservableRx<T>
    {
    }

    /// <summary>A stream that holds a value of its own (a reactive property).</summary>
    public interface IOptimizedObservable<out T> : IObservableRx<T>
    {
    }
}
