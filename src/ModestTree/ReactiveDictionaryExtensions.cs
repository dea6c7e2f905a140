/*
 * Adds two Subscribe shortcuts to IRxDictionary. One runs a parameterless action and ignores the
 * dictionary. The other wraps an action that takes the dictionary in a UniRx observer.
 */
using System;

namespace ModestTree
{
    public static class ReactiveDictionaryExtensions
    {
        public static IDisposable Subscribe<TKey, TValue>(
            this IRxDictionary<TKey, TValue> observable, Action action)
        {
            return observable.Subscribe(_ => action());
        }

        public static IDisposable Subscribe<TKey, TValue>(
            this IRxDictionary<TKey, TValue> source, Action<IRxDictionary<TKey, TValue>> action)
        {
            return source.Subscribe(UniRx.Observer.Create(action));
        }
    }
}
