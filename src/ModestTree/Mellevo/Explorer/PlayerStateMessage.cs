/*
 * Wraps one PlayerState with a message-level timestamp; the message's UpdateTimeUtc and the nested
 * state's own UpdateTimeUtc are separate fields written independently, and nothing here keeps them
 * equal.
 */
using ModestTree.Util;

namespace ModestTree.Mellevo.Explorer
{
    public class PlayerStateMessage
    {
        public long UpdateTimeUtc;
        public PlayerState PlayerState;

        public class Serializer : Serializer<PlayerStateMessage>
        {
            public override void SerializeConstructor(PlayerStateMessage value, ISerializationWriter writer)
            {
                writer.Write("UpdateTimeUtc", value.UpdateTimeUtc);
                writer.Write("PlayerState", value.PlayerState);
            }

            /// <summary>
            /// Version is ignored; the nested state is read back as a PlayerState by its key.
            /// </summary>
            public override PlayerStateMessage DeserializeConstructor(
                int version, ISerializationReader reader)
            {
                return new PlayerStateMessage
                {
                    UpdateTimeUtc = reader.Read<long>("UpdateTimeUtc"),
                    PlayerState = reader.Read<PlayerState>("PlayerState"),
                };
            }
        }
    }
}
