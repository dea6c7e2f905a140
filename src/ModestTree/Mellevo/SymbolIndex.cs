/*
 * Identifies a symbol by assembly and label, and carries an optional name that takes no part in
 * identity. The == operator, both Equals overloads and the hash use only Assembly and Label. So
 * two values that differ only in Name compare equal. The nested Serializer writes all three
 * fields, but reads Name back only for data versions above 225.
 */
using System;
using ModestTree.Util;
using ModestTree;

namespace ModestTree.Mellevo
{
    public struct SymbolIndex : IEquatable<SymbolIndex>
    {
        public readonly string Assembly;

        public readonly string Label;

        public readonly string Name;

        /// <summary>
        /// All three fields are null, so this equals any other value whose Assembly and Label are
        /// both null.
        /// </summary>
        public static readonly SymbolIndex Empty = new SymbolIndex(null, null, null);

        public SymbolIndex(string assembly, string label, string name)
        {
            Assembly = assembly;
            Label = label;
            Name = name;
        }

        /// <summary>
        /// Produces "Assembly:Label" and leaves Name out; a null field concatenates as empty text.
        /// </summary>
        public override string ToString()
        {
            return Assembly + ":" + Label;
        }

        /// <summary>
        /// Folds Assembly and then Label into a multiply-and-add hash, so swapping the two fields
        /// changes the result, and Name is ignored to match ==.
        /// </summary>
        public override int GetHashCode()
        {
            return (unchecked(-1086590719 * -1521134295) + HashOf(Assembly)) * -1521134295 + HashOf(Label);
        }

        /// <summary>
        /// A null field maps to 0 rather than throwing.
        /// </summary>
        private static int HashOf(string value)
        {
            return value == null ? 0 : StringComparer.InvariantCulture.GetHashCode(value);
        }

        public override bool Equals(object other)
        {
            // Null, or any object that is not a boxed SymbolIndex, yields no value and so compares
            // unequal.
            SymbolIndex? symbolIndex = other as SymbolIndex?;
            return symbolIndex.HasValue && this == symbolIndex.Value;
        }

        public bool Equals(SymbolIndex other)
        {
            return this == other;
        }

        public static bool operator ==(SymbolIndex lhs, SymbolIndex rhs)
        {
            return lhs.Assembly == rhs.Assembly && lhs.Label == rhs.Label;
        }

        public static bool operator !=(SymbolIndex lhs, SymbolIndex rhs)
        {
            return !(lhs == rhs);
        }

        public class Serializer : StructSerializer<SymbolIndex>
        {
            public override void DeserializeConstructor(out SymbolIndex value, int version, ISerializationReader reader)
            {
                string assembly = SerializerExtensions.Read<string>(reader, "Assembly", false);
                string label = SerializerExtensions.Read<string>(reader, "Label", false);
                string name = null;
                // Older data has no Name entry, so for version 225 or below Name stays null.
                if (version > 225)
                {
                    name = SerializerExtensions.Read<string>(reader, "Name", false);
                }
                value = new SymbolIndex(assembly, label, name);
            }

            public override void SerializeConstructor(ref SymbolIndex value, ISerializationWriter writer)
            {
                SerializerExtensions.Write<string>(writer, "Assembly", value.Assembly);
                SerializerExtensions.Write<string>(writer, "Label", value.Label);
                SerializerExtensions.Write<string>(writer, "Name", value.Name);
            }
        }
    }
}
