/*
 * Holds a single server protocol version integer and round-trips it through the named-field
 * serializer used by every message here.
 */
using ModestTree.Util;

namespace ModestTree.Mellevo.Explorer
{
    public class AuthChallengeMessage
    {
        public int ServerProtocolVersion;

        public class Serializer : Serializer<AuthChallengeMessage>
        {
            public override void SerializeConstructor(AuthChallengeMessage value, ISerializationWriter writer)
            {
                writer.Write("ServerProtocolVersion", value.ServerProtocolVersion);
            }

            /// <summary>
            /// The version argument is ignored; the field is read back by the exact key string the
            /// writer used.
            /// </summary>
            public override AuthChallengeMessage DeserializeConstructor(
                int version, ISerializationReader reader)
            {
                return new AuthChallengeMessage
                {
                    ServerProtocolVersion = reader.Read<int>("ServerProtocolVersion"),
                };
            }
        }
    }
}
