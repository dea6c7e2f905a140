/*
 * Writes a SourceKey as its Guid text and reads it back with Guid.Parse. This gives the same key
 * again.
 */
using System;
using ModestTree.Util;
using UnityEngine;

namespace ModestTree.Mellevo
{
    public partial struct SourceKey
    {
        public class Serializer : StructSerializer<SourceKey>
        {
            public override void SerializeConstructor(ref SourceKey value, ISerializationWriter writer)
            {
                writer.WritePrimitive(value.ToString());
            }

            public override void DeserializeConstructor(out SourceKey value, int version, ISerializationReader reader)
            {
                // The version is ignored. A malformed or missing string makes the parse throw.
                value = new SourceKey(Guid.Parse(reader.ReadPrimitive<string>()));
            }
        }
    }
}
