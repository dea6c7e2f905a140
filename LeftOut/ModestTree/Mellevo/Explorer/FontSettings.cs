/*
 * Holds optional font overrides (font id, size, colour, style) that can be layered one over
 * another with Apply, and are written and read by the nested Serializer under fixed string keys. A
 * null field means no override, so Apply lets the earlier value stand. Defaults holds a size of 50
 * and black.
 */
using System;
using ModestTree.Util;
using UnityEngine;

namespace ModestTree.Mellevo.Explorer
{
    public class FontSettings
    {
        public Guid Id;
        public Guid? Font;
        public int? Size;
        public Color? Color;
        public Styles? Style;

        /// <summary>
        /// Id is always taken from other, while each nullable field is replaced only when other's
        /// value is non-null; for example, this Size 40 with other Size null stays 40, and with
        /// other Size 60 becomes 60.
        /// </summary>
        public void Apply(FontSettings other)
        {
            Id = other.Id;
            Font = other.Font ?? Font;
            Size = other.Size ?? Size;
            Color = other.Color ?? Color;
            Style = other.Style ?? Style;
        }

        /// <summary>
        /// Resets to the empty state, with a Guid.Empty Id and every override null, so a later
        /// Apply starts from nothing.
        /// </summary>
        public void Clear()
        {
            Id = Guid.Empty;
            Font = null;
            Size = null;
            Color = null;
            Style = null;
        }

        public enum Styles
        {
            Default,
        }

        public static class Defaults
        {
            public readonly static int Size = 50;
            public readonly static Color Color = Color.black;
        }

        public class Serializer : Serializer<FontSettings>
        {
            public override void SerializeConstructor(FontSettings value, ISerializationWriter writer)
            {
                writer.Write("Id", value.Id);

                writer.Write("Font", value.Font);

                writer.Write("Size", value.Size);
                writer.Write("Color", value.Color);
                writer.Write("Style", value.Style);
            }

            /// <summary>
            /// The keys read here must match those written in SerializeConstructor, or data already
            /// saved under the old key no longer loads into the field.
            /// </summary>
            public override FontSettings DeserializeConstructor(int version, ISerializationReader reader)
            {
                return new FontSettings
                {
                    Id = reader.Read<Guid>("Id"),

                    Font = reader.Read<Guid?>("Font"),

                    Size = reader.Read<int?>("Size"),
                    Color = reader.Read<Color?>("Color"),
                    Style = reader.Read<Styles?>("Style"),
                };
            }
        }
    }
}
