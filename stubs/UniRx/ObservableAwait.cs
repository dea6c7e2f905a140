// Replacement of the reactive library's awaiting of a stream (its first value, as ToTask gives
// it) and FirstOrDefault with a condition.
using System;
using System.Runtime.CompilerServices;

namespace UniRx
{
    public static partial class Observable
    {
        public static TaskAwaiter<T> GetAwaiter<T>(this IObservableRx<T> source)
        {
            return source.ToTask().GetAwaiter();
        }

        /// <summary>The first value that meets the condition, or default(T) if none comes before completion.</summary>
        public static IObservableRx<T> FirstOrDefault<T>(this IObservableRx<T> source, Func<T, bool> predicate)
        {
            return FirstCore(source.Where(predicate), false);
        }
    }
}
