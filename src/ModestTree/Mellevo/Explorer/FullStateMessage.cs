/*
 * Snapshots all players at once: a timestamp plus a list of PlayerState entries, a type the
 * installer also registers.
 */
using System.Collections.Generic;
using ModestTree.Util;

namespace ModestTree.Mellevo.Explorer
{
    public class FullStateMessage
    {
        public long UpdateTimeUtc;
        public List<PlayerState> Players;

        public class Serializer : Serializer<FullStateMessage>
        {
            public override void SerializeConstructor(FullStateMessage value, ISerializationWriter writer)
            {
                writer.Write("UpdateTimeUtc", value.UpdateTimeUtc);
                writer.Write("Players", value.Players);
            }

            /// <summary>
            /// Version is ignored; UpdateTimeUtc is a long that this class neither interprets nor
            /// validates.
            /// </summary>
            public override FullStateMessage DeserializeConstructor(
                int version, ISerializationReader reader)
            {
                return new FullStateMessage
                {
                    UpdateTimeUtc = reader.Read<long>("UpdateTimeUtc"),
                    Players = reader.Read<List<PlayerState>>("Players"),
                };
            }
        }
    }
}
