/*
 * Carries a single free-text reason string and round-trips it under the key "Reason"; the string
 * may be null, since nothing initialises it.
 */
using ModestTree.Util;

namespace ModestTree.Mellevo.Explorer
{
    public class DisconnectMessage
    {
        public string Reason;

        public class Serializer : Serializer<DisconnectMessage>
        {
            public override void SerializeConstructor(DisconnectMessage value, ISerializationWriter writer)
            {
                writer.Write("Reason", value.Reason);
            }

            /// <summary>
            /// Version is ignored; only the one key is read.
            /// </summary>
            public override DisconnectMessage DeserializeConstructor(
                int version, ISerializationReader reader)
            {
                return new DisconnectMessage
                {
                    Reason = reader.Read<string>("Reason"),
                };
            }
        }
    }
}
