/*
 * Wraps a raw byte payload with a MessageType tag; this class does not interpret Data, it only
 * carries the bytes next to the tag.
 */
using ModestTree.Util;

namespace ModestTree.Mellevo.Explorer
{
    public class Message
    {
        public MessageType MessageType;
        public byte[] Data;

        /// <summary>
        /// Internal, unlike the other message serializers, so it is only reachable from this
        /// assembly.
        /// </summary>
        internal class Serializer : Serializer<Message>
        {
            public override void SerializeConstructor(Message value, ISerializationWriter writer)
            {
                writer.Write("MessageType", value.MessageType);
                writer.Write("Data", value.Data);
            }

            public override Message DeserializeConstructor(
                int version, ISerializationReader reader)
            {
                return new Message
                {
                    MessageType = reader.Read<MessageType>("MessageType"),
                    Data = reader.Read<byte[]>("Data"),
                };
            }
        }
    }
}
