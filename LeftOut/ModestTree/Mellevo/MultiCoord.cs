/*
 * Stores one layout coordinate as either an absolute value or a fraction of a parent value, and
 * converts between the two forms on demand. The struct keeps no reference to a parent, so each
 * conversion method takes the parent size as an argument. A nested serializer writes and restores
 * the two fields by name.
 */
using ModestTree.Util;
using UnityEngine;
using Zenject;
using ModestTree;

namespace ModestTree.Mellevo
{
    [System.Serializable]
    public struct MultiCoord
    {
        /// <summary>
        /// The chained this() call zeroes the auto-property backing fields so the struct
        /// constructor may assign them.
        /// </summary>
        public MultiCoord(float value, bool isRelative)
            : this()
        {
            Value = value;
            IsRelative = isRelative;
        }

        public float Value { get; private set; }
        public bool IsRelative { get; private set; }

        public bool IsAbsolute
        {
            get { return !IsRelative; }
        }

        /// <summary>
        /// Example: Relative(0.25) with a parent of 200 gives 50, while an absolute value comes
        /// back unchanged.
        /// </summary>
        public float GetAbsolute(float parentValue)
        {
            if (IsRelative)
            {
                return Value * parentValue;
            }

            return Value;
        }

        /// <summary>
        /// Absolute values are divided by the parent, so a parent of zero gives infinity or NaN
        /// rather than an exception.
        /// </summary>
        public float GetRelative(float parentValue)
        {
            if (IsRelative)
            {
                return Value;
            }

            return Value / parentValue;
        }

        /// <summary>
        /// Unlike the Absolute factory, the converted value is not rounded: Relative(0.333) with a
        /// denominator of 100 becomes 33.3.
        /// </summary>
        public MultiCoord ToAbsolute(float denominator)
        {
            if (IsRelative)
            {
                return new MultiCoord(Value * denominator, false);
            }

            return this;
        }

        public MultiCoord ToRelative(float denominator)
        {
            if (!IsRelative)
            {
                return new MultiCoord(Value / denominator, true);
            }

            return this;
        }

        /// <summary>
        /// Floats are compared exactly, so relative 0.5 and absolute 0.5 differ, and values that
        /// only nearly match are unequal.
        /// </summary>
        public static bool operator ==(MultiCoord v1, MultiCoord v2)
        {
            return v1.Value == v2.Value && v1.IsRelative == v2.IsRelative;
        }

        public static bool operator !=(MultiCoord v1, MultiCoord v2)
        {
            return !(v1 == v2);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                var hash = 17;
                hash = hash * 29 + Value.GetHashCode();
                hash = hash * 29 + IsRelative.GetHashCode();
                return hash;
            }
        }

        public override bool Equals(object other)
        {
            return other is MultiCoord && (MultiCoord)other == this;
        }

        public override string ToString()
        {
            return Value + (IsRelative ? "%" : "px");
        }

        public bool Equals(MultiCoord other)
        {
            return other == this;
        }

        /// <summary>
        /// Absolute values are rounded to whole numbers, so 12.6 becomes 13, while relative values
        /// keep their fraction.
        /// </summary>
        public static MultiCoord Absolute(float value)
        {
            return new MultiCoord(Mathf.Round(value), false);
        }

        public static MultiCoord Relative(float value)
        {
            return new MultiCoord(value, true);
        }

        public class MultiCoordValueSerializer : StructSerializer<MultiCoord>
        {
            public override void SerializeConstructor(ref MultiCoord value, ISerializationWriter writer)
            {
                writer.Write("Value", value.Value);
                writer.Write("IsRelative", value.IsRelative);
            }

            /// <summary>
            /// The nested type can assign the private setters directly, and the field names must
            /// match those written by SerializeConstructor.
            /// </summary>
            public override void DeserializeConstructor(out MultiCoord value, int version, ISerializationReader reader)
            {
                value = new MultiCoord();
                value.Value = reader.Read<float>("Value");
                value.IsRelative = reader.Read<bool>("IsRelative");
            }
        }
    }
}
