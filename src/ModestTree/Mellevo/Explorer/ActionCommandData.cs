/*
 * Holds a pair of source id strings, with a nested serializer that writes both under named keys
 * and reads them back into a new instance.
 */
using System;
using ModestTree;
using UnityEngine;
using Zenject;
using ModestTree.Util;

namespace ModestTree.Mellevo.Explorer
{
    public class ActionCommandData
    {
        public string PrimarySourceId;

        public String SecondarySourceId;

        public class Serializer : Serializer<ActionCommandData>
        {
            public override void SerializeConstructor(
                ActionCommandData value, ISerializationWriter writer)
            {
                // These key strings must match the ones DeserializeConstructor reads, because
                // renaming only one side would make the reader look up a name the writer never
                // used.
                writer.Write("PrimarySourceId", value.PrimarySourceId);
                writer.Write("SecondarySourceId", value.SecondarySourceId);
            }

            public override ActionCommandData DeserializeConstructor(
                int version, ISerializationReader reader)
            {
                return new ActionCommandData
                {
                    PrimarySourceId = reader.Read<string>("PrimarySourceId"),
                    SecondarySourceId = reader.Read<string>("SecondarySourceId"),
                };
            }
        }
    }
}
