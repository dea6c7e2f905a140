/*
 * Makes a Guid into its own key type for sources, kept apart from EntryKey even when both hold the
 * same Guid. Hashing, equality, operators and sort order all come from the one wrapped value, so
 * they never disagree.
 */
using System;
using ModestTree.Util;

namespace ModestTree.Mellevo
{
    [Serializable]
    public partial struct SourceKey
        : IEquatable<SourceKey>
        , IComparable<SourceKey>
    {
        readonly Guid _value;

        public SourceKey(Guid value)
        {
            _value = value;
        }

        public static readonly SourceKey Empty = new SourceKey(Guid.Empty);

        /// <summary>
        /// Each call wraps a new Guid.NewGuid value, so any two calls give different keys.
        /// </summary>
        public static SourceKey NewSourceKey()
        {
            return new SourceKey(Guid.NewGuid());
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
            if (obj is SourceKey)
            {
                var rhs = (SourceKey)obj;
                // Only a boxed SourceKey can compare equal here. Null or any other type, even an
                // EntryKey with the same Guid, returns false.
                return Equals(rhs);
            }
            return false;
        }

        public bool Equals(SourceKey other)
        {
            // The cast unwraps other through the implicit operator below.
            return _value.Equals((Guid)other);
        }

        public int CompareTo(SourceKey other)
        {
            return _value.CompareTo(other._value);
        }

        #region Operators

        /// <summary>
        /// A raw Guid becomes a key only through an explicit cast, while a key turns into a Guid
        /// implicitly.
        /// </summary>
        public static explicit operator SourceKey(Guid value)
        {
            return new SourceKey(value);
        }

        public static implicit operator Guid(SourceKey value)
        {
            return value._value;
        }

        public static bool operator ==(SourceKey lhs, SourceKey rhs)
        {
            return lhs._value == rhs._value;
        }

        public static bool operator !=(SourceKey lhs, SourceKey rhs)
        {
            return lhs._value != rhs._value;
        }

        #endregion
    }
}
