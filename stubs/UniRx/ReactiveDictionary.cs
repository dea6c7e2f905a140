// Replacement of the reactive library's ReactiveDictionary<TKey, TValue>: a dictionary that
// reports each add, removal, replacement, clear (reset) and count change as streams.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UniRx
{
    public readonly record struct DictionaryAddEvent<TKey, TValue>(TKey Key, TValue Value);

    public readonly record struct DictionaryRemoveEvent<TKey, TValue>(TKey Key, TValue Value);

    public readonly record struct DictionaryReplaceEvent<TKey, TValue>(TKey Key, TValue OldValue, TValue NewValue);

    public interface IReadOnlyReactiveDictionary<TKey, TValue> : IEnumerable<KeyValuePair<TKey, TValue>>
    {
        int Count { get; }
        TValue this[TKey key] { get; }
        bool ContainsKey(TKey key);
        bool TryGetValue(TKey key, out TValue value);
        IObservableRx<DictionaryAddEvent<TKey, TValue>> ObserveAdd();
        IObservableRx<DictionaryRemoveEvent<TKey, TValue>> ObserveRemove();
        IObservableRx<DictionaryReplaceEvent<TKey, TValue>> ObserveReplace();
        IObservableRx<Unit> ObserveReset();
        IObservableRx<int> ObserveCountChanged();
    }

    public class ReactiveDictionary<TKey, TValue> : IDictionary<TKey, TValue>, IReadOnlyReactiveDictionary<TKey, TValue>
    {
        readonly Dictionary<TKey, TValue> _inner = new Dictionary<TKey, TValue>();
        readonly Subject<DictionaryAddEvent<TKey, TValue>> _added = new Subject<DictionaryAddEvent<TKey, TValue>>();
        readonly Subject<DictionaryRemoveEvent<TKey, TValue>> _removed = new Subject<DictionaryRemoveEvent<TKey, TValue>>();
        readonly Subject<DictionaryReplaceEvent<TKey, TValue>> _replaced = new Subject<DictionaryReplaceEvent<TKey, TValue>>();
        readonly Subject<Unit> _reset = new Subject<Unit>();
        readonly Subject<int> _countChanged = new Subject<int>();

        public int Count
        {
            get { return _inner.Count; }
        }

        public bool IsReadOnly
        {
            get { return false; }
        }

        public ICollection<TKey> Keys
        {
            get { return _inner.Keys; }
        }

        public ICollection<TValue> Values
        {
            get { return _inner.Values; }
        }

        /// <summary>Setting a key that is there replaces its value; a new key is added.</summary>
        public TValue this[TKey key]
        {
            get { return _inner[key]; }
            set
            {
                TValue oldValue;
                if (_inner.TryGetValue(key, out oldValue))
                {
                    _inner[key] = value;
                    _replaced.OnNext(new DictionaryReplaceEvent<TKey, TValue>(key, oldValue, value));
                }
                else
                {
                    Add(key, value);
                }
            }
        }

        public void Add(TKey key, TValue value)
        {
            _inner.Add(key, value);
            _added.OnNext(new DictionaryAddEvent<TKey, TValue>(key, value));
            _countChanged.OnNext(Count);
        }

        public bool Remove(TKey key)
        {
            TValue value;
            if (!_inner.TryGetValue(key, out value))
            {
                return false;
            }
            _inner.Remove(key);
            _removed.OnNext(new DictionaryRemoveEvent<TKey, TValue>(key, value));
            _countChanged.OnNext(Count);
            return true;
        }

        /// <summary>Empties the dictionary and reports a reset (not one removal per entry).</summary>
        public void Clear()
        {
            var hadItems = _inner.Count > 0;
            _inner.Clear();
            _reset.OnNext(Unit.Default);
            if (hadItems)
            {
                _countChanged.OnNext(0);
            }
        }

        public bool ContainsKey(TKey key)
        {
            return _inner.ContainsKey(key);
        }

        public bool TryGetValue(TKey key, out TValue value)
        {
            return _inner.TryGetValue(key, out value);
        }

        public IObservableRx<DictionaryAddEvent<TKey, TValue>> ObserveAdd()
        {
            return _added;
        }

        public IObservableRx<DictionaryRemoveEvent<TKey, TValue>> ObserveRemove()
        {
            return _removed;
        }

        public IObservableRx<DictionaryReplaceEvent<TKey, TValue>> ObserveReplace()
        {
            return _replaced;
        }

        public IObservableRx<Unit> ObserveReset()
        {
            return _reset;
        }

        /// <summary>
        /// There is no notifyCurrentCount flag here, unlike UniRx, so subscribers get only later
        /// counts.
        /// </summary>
        public IObservableRx<int> ObserveCountChanged()
        {
            return _countChanged;
        }

        void ICollection<KeyValuePair<TKey, TValue>>.Add(KeyValuePair<TKey, TValue> item)
        {
            Add(item.Key, item.Value);
        }

        bool ICollection<KeyValuePair<TKey, TValue>>.Contains(KeyValuePair<TKey, TValue> item)
        {
            return ((ICollection<KeyValuePair<TKey, TValue>>)_inner).Contains(item);
        }

        void ICollection<KeyValuePair<TKey, TValue>>.CopyTo(KeyValuePair<TKey, TValue>[] array, int arrayIndex)
        {
            ((ICollection<KeyValuePair<TKey, TValue>>)_inner).CopyTo(array, arrayIndex);
        }

        bool ICollection<KeyValuePair<TKey, TValue>>.Remove(KeyValuePair<TKey, TValue> item)
        {
            TValue value;
            if (TryGetValue(item.Key, out value) && EqualityComparer<TValue>.Default.Equals(value, item.Value))
            {
                return Remove(item.Key);
            }
            return false;
        }

        public IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator()
        {
            return _inner.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
