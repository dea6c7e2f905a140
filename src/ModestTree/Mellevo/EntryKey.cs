/*
 * Makes a Guid into its own key type for entries, so entry keys are not mixed up with other
 * Guid-based keys. Equality, hashing, ordering and both operators all use the one wrapped Guid, so
 * they always agree with each other.
 */
using System;
using ModestTree.Util;

namespace ModestTree.Mellevo
{
    [Serializable]
    public partial struct EntryKey
        : IEquatable<EntryKey>
        , IComparable<EntryKey>
    {
        readonly Guid _value;

        public EntryKey(Guid value)
        {
            _value = value;
        }

        public static readonly EntryKey Empty = new EntryKey(Guid.Empty);

        public static EntryKey NewAssetKey()
        {
            return new EntryKey(Guid.NewGuid());
        }

        public override string ToString()
        {
            return _value.ToString();
        }

        public override int GetHashCode()
        {
            return _value.GetHashCode();
        }

        public override bool Equals(object obj)
        {
            // A null argument, or any other boxed type, returns false. This includes a SourceKey
            // that holds the same Guid.
            if (obj is EntryKey)
            {
                var rhs = (EntryKey)obj;
                return Equals(rhs);
            }
            return false;
        }

        public bool Equals(EntryKey other)
        {
            // The cast goes through the implicit Guid operator below, so this compares the two
            // wrapped values.
            return _value.Equals((Guid)other);
        }

        public int CompareTo(EntryKey other)
        {
            // Keys sort in the order that Guid.CompareTo gives.
            return _value.CompareTo(other._value);
        }

        #region Operators

        /// <summary>
        /// Turning a Guid into a key needs an explicit cast, but getting the Guid back out is
        /// implicit.
        /// </summary>
        public static explicit operator EntryKey(Guid value)
        {
            return new EntryKey(value);
        }

        public static implicit operator Guid(EntryKey value)
        {
            return value._value;
        }

        public static bool operator ==(EntryKey lhs, EntryKey rhs)
        {
            return lhs._value == rhs._value;
        }

        public static bool operator !=(EntryKey lhs, EntryKey rhs)
        {
            return lhs._value != rhs._value;
        }

        #endregion
    }
}
