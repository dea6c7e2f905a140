using System.Collections.Generic;

namespace ModestTree.Util
{
    /// <summary>
    /// A dictionary whose indexer makes and stores a new value for a key it does not hold yet.
    /// </summary>
    public class AutoCreateDictionary<TKey, TValue> : Dictionary<TKey, TValue>
        where TValue : new()
    {
        public new TValue this[TKey key]
        {
            get
            {
                if (!TryGetValue(key, out var value))
                {
                    value = new TValue();
                    Add(key, value);
                }

                return value;
            }
            set { base[key] = value; }
        }
    }
}
