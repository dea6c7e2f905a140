/*
 * Wraps a Guid as a typed identifier with value equality, ordering and conversions, plus a nested
 * serializer that stores it as the Guid's string form and parses it back on read.
 */
using System;
using ModestTree.Util;

namespace ModestTree.Mellevo.Explorer
{
    public struct StateId : IEquatable<StateId>, IComparable<StateId>
    {
        readonly Guid _value;

        public StateId(Guid value)
        {
            _value = value;
        }

        public static readonly StateId Empty = new StateId(Guid.Empty);

        /// <summary>
        /// Throws for text that Guid.Parse rejects, such as null or malformed input; any string
        /// from ToString parses back to an equal id.
        /// </summary>
        public static StateId Parse(string value)
        {
            return new StateId(Guid.Parse(value));
        }

        public static StateId NewStateId()
        {
            return new StateId(Guid.NewGuid());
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
            if (obj is StateId)
            {
                var idObj = (StateId)obj;
                // A boxed raw Guid is not a StateId, so Equals(object) returns false for it even
                // though the values convert implicitly.
                return Equals(idObj);
            }
            return false;
        }

        public bool Equals(StateId other)
        {
            // other becomes a Guid through the implicit operator, so this compares the same field
            // as == and !=.
            return _value.Equals((Guid)other);
        }

        public int CompareTo(StateId other)
        {
            return _value.CompareTo(other._value);
        }

        /// <summary>
        /// Turning a Guid into a StateId needs a cast, while StateId turns into Guid implicitly.
        /// </summary>
        public static explicit operator StateId(Guid value)
        {
            return new StateId(value);
        }

        public static implicit operator Guid(StateId value)
        {
            return value._value;
        }

        public static bool operator ==(StateId lhs, StateId rhs)
        {
            return lhs._value == rhs._value;
        }

        public static bool operator !=(StateId lhs, StateId rhs)
        {
            return lhs._value != rhs._value;
        }

        public class Serializer : StructSerializer<StateId>
        {
            public override void SerializeConstructor(ref StateId value, ISerializationWriter writer)
            {
                // Writes the text from ToString, which DeserializeConstructor reads back through
                // Parse.
                writer.WritePrimitive(value.ToString());
            }

            public override void DeserializeConstructor(out StateId value, int version, ISerializationReader reader)
            {
                // The version argument is not used, so every version is read the same way.
                value = StateId.Parse(reader.ReadPrimitive<string>());
            }
        }
    }
}
