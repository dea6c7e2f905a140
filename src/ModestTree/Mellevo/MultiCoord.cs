/*
 * Holds a single coordinate as a float that is either an absolute amount or a fraction of some
 * parent value. Callers convert between the two forms by multiplying or dividing by that parent
 * value, either to a raw float or to a new MultiCoord. Equality and hashing use both the value and
 * the relative flag, so 100 absolute and 100 relative are never equal. A nested serializer writes
 * and reads the two properties by name.
 */
using System;
using ModestTree.Util;
using UnityEngine;

namespace ModestTree.Mellevo
{
    [Serializable]
    public struct MultiCoord
    {
        public MultiCoord(float value, bool isRelative)
            : this()
        {
            Value = value;
            IsRelative = isRelative;
        }

        public float Value
        {
            get;
            private set;
        }

        public bool IsRelative
        {
            get;
            private set;
        }

        public bool IsAbsolute
        {
            get
            {
                return !IsRelative;
            }
        }

        /// <summary>
        /// An absolute value is returned unchanged; a relative one is scaled, e.g. 0.5 with parent
        /// 200 gives 100.
        /// </summary>
        public float GetAbsolute(float parentValue)
        {
            if (!IsRelative)
            {
                return Value;
            }

            return Value * parentValue;
        }

        /// <summary>
        /// Float division means a zero parent gives infinity or NaN for an absolute value rather
        /// than throwing.
        /// </summary>
        public float GetRelative(float parentValue)
        {
            if (!IsRelative)
            {
                return Value / parentValue;
            }

            return Value;
        }

        public class MultiCoordValueSerializer : StructSerializer<MultiCoord>
        {
            public override void SerializeConstructor(ref MultiCoord value, ISerializationWriter writer)
            {
                writer.Write("Value", value.Value);
                writer.Write("IsRelative", value.IsRelative);
            }

            public override void DeserializeConstructor(out MultiCoord value, int version, ISerializationReader reader)
            {
                // Starting from default gives a fully assigned struct, so the private setters can
                // then be called from this nested class.
                value = default(MultiCoord);
                value.Value = reader.Read<float>("Value", false);
                value.IsRelative = reader.Read<bool>("IsRelative", false);
            }
        }

        // Convert this relative value to an absolute value
        public MultiCoord ToAbsolute(float denominator)
        {
            if (!IsRelative)
            {
                return this;
            }

            // The product is not rounded, unlike values built through Absolute.
            return new MultiCoord(Value * denominator, false);
        }

        public MultiCoord ToRelative(float denominator)
        {
            if (!IsRelative)
            {
                return new MultiCoord(Value / denominator, true);
            }

            return this;
        }

        public static bool operator ==(MultiCoord v1, MultiCoord v2)
        {
            // Values are compared exactly, with no tolerance.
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
                int hash = 17;
                int valueHash = hash * 29 + this.Value.GetHashCode();
                return valueHash * 29 + this.IsRelative.GetHashCode();
            }
        }

        public override bool Equals(object other)
        {
            return other is MultiCoord && ((MultiCoord)other) == this;
        }

        public override string ToString()
        {
            // Relative values print as the stored fraction, so 0.5 relative shows as "0.5%".
            return Value.ToString() + (IsRelative ? "%" : "px");
        }

        public bool Equals(MultiCoord other)
        {
            return other == this;
        }

        /// <summary>
        /// Mathf.Round sends halfway values to the even integer, so 2.5 becomes 2 and 3.5 becomes
        /// 4.
        /// </summary>
        public static MultiCoord Absolute(float value)
        {
            // Always round when setting absolute values
            return new MultiCoord(Mathf.Round(value), false);
        }

        public static MultiCoord Relative(float value)
        {
            return new MultiCoord(value, true);
        }
    }
}
