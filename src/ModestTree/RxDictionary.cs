/*
 * Wraps a plain Dictionary and raises Subject notifications from inside each mutating call:
 * per-key additions and removals first, then the whole dictionary on ChangedStream, which
 * Subscribe also exposes. Each notification fires after _items already holds the change, so a
 * handler sees the new state. Reads pass straight through to _items.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UniRx;

namespace ModestTree
{
    /// <summary>
    /// A dictionary that tells of its changes: an added key, a removed key (also when a value is
    /// replaced or the dictionary cleared), and after every change the dictionary itself.
    /// </summary>
    public class RxDictionary<TKey, TValue> : IRxDictionary<TKey, TValue>
    {
        readonly Dictionary<TKey, TValue> _items = new Dictionary<TKey, TValue>();
        readonly Subject<KeyValuePair<TKey, TValue>> _addedKeyStream = new Subject<KeyValuePair<TKey, TValue>>();
        readonly Subject<KeyValuePair<TKey, TValue>> _removedKeyStream = new Subject<KeyValuePair<TKey, TValue>>();
        readonly Subject<IRxDictionary<TKey, TValue>> _changedStream = new Subject<IRxDictionary<TKey, TValue>>();

        public IObservableRx<KeyValuePair<TKey, TValue>> AddedKeyStream
        {
            get { return _addedKeyStream; }
        }

        public IObservableRx<KeyValuePair<TKey, TValue>> RemovedKeyStream
        {
            get { return _removedKeyStream; }
        }

        public IObservableRx<IRxDictionary<TKey, TValue>> ChangedStream
        {
            get { return _changedStream; }
        }

        /// <summary>
        /// Subscribing to the dictionary itself means subscribing to ChangedStream. The Subject
        /// replays nothing, so only later changes arrive.
        /// </summary>
        public IDisposable Subscribe(IObserverRx<IRxDictionary<TKey, TValue>> observer)
        {
            return _changedStream.Subscribe(observer);
        }

        public virtual TValue this[TKey key]
        {
            get { return _items[key]; }
            set
            {
                // Replacing a value is reported as a removal of the old pair, then an addition,
                // then one change, even when the new value equals the old. A new key reports only
                // the addition.
                if (_items.TryGetValue(key, out var old))
                {
                    _items.Remove(key);
                    _removedKeyStream.OnNext(new KeyValuePair<TKey, TValue>(key, old));
                }

                _items.Add(key, value);
                _addedKeyStream.OnNext(new KeyValuePair<TKey, TValue>(key, value));
                _changedStream.OnNext(this);
            }
        }

        /// <summary>
        /// Keys and Values are the live read-only views of _items, so they reflect later changes.
        /// </summary>
        public ICollection<TKey> Keys
        {
            get { return _items.Keys; }
        }

        public ICollection<TValue> Values
        {
            get { return _items.Values; }
        }

        public int Count
        {
            get { return _items.Count; }
        }

        public bool IsReadOnly
        {
            get { return false; }
        }

        /// <summary>
        /// A duplicate key throws from _items.Add before any event fires.
        /// </summary>
        public virtual void Add(TKey key, TValue value)
        {
            _items.Add(key, value);
            _addedKeyStream.OnNext(new KeyValuePair<TKey, TValue>(key, value));
            _changedStream.OnNext(this);
        }

        public void Add(KeyValuePair<TKey, TValue> item)
        {
            Add(item.Key, item.Value);
        }

        public virtual bool Remove(TKey key)
        {
            // Nothing is reported for a missing key.
            if (!_items.TryGetValue(key, out var value))
            {
                return false;
            }

            _items.Remove(key);
            _removedKeyStream.OnNext(new KeyValuePair<TKey, TValue>(key, value));
            _changedStream.OnNext(this);
            return true;
        }

        public bool Remove(KeyValuePair<TKey, TValue> item)
        {
            // Removes only when both the key and the value match, as compared by the inner
            // dictionary's collection Contains.
            return Contains(item) && Remove(item.Key);
        }

        public virtual void Clear()
        {
            // An empty dictionary reports nothing, not even a change.
            if (_items.Count == 0)
            {
                return;
            }

            // The pairs are copied before clearing so each can be reported as removed;
            // ChangedStream then fires once for the whole clear.
            var removed = new List<KeyValuePair<TKey, TValue>>(_items);
            _items.Clear();

            foreach (var pair in removed)
            {
                _removedKeyStream.OnNext(pair);
            }

            _changedStream.OnNext(this);
        }

        public bool ContainsKey(TKey key)
        {
            return _items.ContainsKey(key);
        }

        public bool Contains(KeyValuePair<TKey, TValue> item)
        {
            return ((ICollection<KeyValuePair<TKey, TValue>>)_items).Contains(item);
        }

        public bool TryGetValue(TKey key, out TValue value)
        {
            return _items.TryGetValue(key, out value);
        }

        public void CopyTo(KeyValuePair<TKey, TValue>[] array, int arrayIndex)
        {
            ((ICollection<KeyValuePair<TKey, TValue>>)_items).CopyTo(array, arrayIndex);
        }

        public IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator()
        {
            return _items.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
