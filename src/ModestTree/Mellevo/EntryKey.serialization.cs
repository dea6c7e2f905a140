/*
 * Stores an EntryKey as the string form of its Guid. It rebuilds the key by parsing that string,
 * so the value round-trips exactly.
 */
using System;
using ModestTree.Util;
using UnityEngine;

namespace ModestTree.Mellevo
{
    public partial struct EntryKey
    {
        public class Serializer : StructSerializer<EntryKey>
        {
            public override void SerializeConstructor(ref EntryKey value, ISerializationWriter writer)
            {
                writer.WritePrimitive(value.ToString());
            }

            public override void DeserializeConstructor(out EntryKey value, int version, ISerializationReader reader)
            {
                // The version argument is not used. Text that does not parse as a Guid makes
                // Guid.Parse throw.
                value = new EntryKey(Guid.Parse(reader.ReadPrimitive<string>()));
            }
        }
    }
}
