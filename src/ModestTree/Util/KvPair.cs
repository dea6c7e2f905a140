/*
 * Immutable key/value pair compared by value: two pairs are equal when both keys and both values
 * are equal under object.Equals. KvPair.New builds one with its type arguments inferred.
 */
using System;

namespace ModestTree.Util
{
    public class KvPair<T1, T2>
    {
        public readonly T1 Key;
        public readonly T2 Value;

        public KvPair()
        {
            Key = default(T1);
            Value = default(T2);
        }

        public KvPair(T1 key, T2 value)
        {
            Key = key;
            Value = value;
        }

        public override bool Equals(object obj)
        {
            // A non-pair object becomes null through 'as' and so compares unequal.
            return Equals(obj as KvPair<T1, T2>);
        }

        public bool Equals(KvPair<T1, T2> that)
        {
            if (that == null)
            {
                return false;
            }

            return object.Equals(Key, that.Key) && object.Equals(Value, that.Value);
        }

        public override int GetHashCode()
        {
            // A key hash of 2 and a value hash of 3 give 17*2 + 31*3 = 127.
            int hash = 17;
            hash = hash*Key.GetHashCode();
            hash = hash + 31*Value.GetHashCode();
            return hash;
        }
    }

    public static class KvPair
    {
        public static KvPair<T1, T2> New<T1, T2>(T1 first, T2 second)
        {
            return new KvPair<T1, T2>(first, second);
        }
    }
}
