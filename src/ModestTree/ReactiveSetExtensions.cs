/*
 * Adds Subscribe shortcuts for IReactiveSet, one ignoring the set and one receiving it. Also adds
 * a removal that asserts the item was present.
 */
using System;

namespace ModestTree
{
    public static class ReactiveSetExtensions
    {
        public static IDisposable Subscribe<T>(this IReactiveSet<T> observable, Action action)
        {
            return observable.Subscribe(_ => action());
        }

        public static IDisposable Subscribe<T>(
            this IReactiveSet<T> source, Action<IReactiveSet<T>> action)
        {
            return source.Subscribe(UniRx.Observer.Create(action));
        }

        public static void RemoveWithConfirm<T>(this IReactiveSet<T> set, T item)
        {
            // The assertion fails, naming the item, when Remove reports it was not in the set.
            Assert.That(set.Remove(item), "Failed to remove item '{0}' from IReactiveSet", item);
        }
    }
}
