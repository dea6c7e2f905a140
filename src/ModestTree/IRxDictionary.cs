/*
 * Declares a dictionary that publishes observable streams for added and removed key-value pairs
 * and for whole-dictionary changes, and accepts observers of the dictionary itself.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UniRx;

namespace ModestTree
{
    public interface IRxDictionary<TKey, TValue> : IDictionary<TKey, TValue>
    {
        IObservableRx<KeyValuePair<TKey, TValue>> AddedKeyStream { get; }
        IObservableRx<KeyValuePair<TKey, TValue>> RemovedKeyStream { get; }
        IObservableRx<IRxDictionary<TKey, TValue>> ChangedStream { get; }

        IDisposable Subscribe(IObserverRx<IRxDictionary<TKey, TValue>> observer);
    }
}
