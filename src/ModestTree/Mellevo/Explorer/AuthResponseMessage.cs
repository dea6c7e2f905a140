/*
 * Carries six values (room, user, token, version string, platform and client protocol version) and
 * writes and reads them back by matching string keys through the shared serializer.
 */
using ModestTree.Util;

namespace ModestTree.Mellevo.Explorer
{
    public class AuthResponseMessage
    {
        public string RoomId;
        public string UserId;
        public string Token;
        public string Version;
        public string Platform;
        public int ClientProtocolVersion;

        public class Serializer : Serializer<AuthResponseMessage>
        {
            /// <summary>
            /// Writes the five strings, then the integer; the reader looks fields up by these same
            /// keys, so renaming a key on one side alone breaks the pairing.
            /// </summary>
            public override void SerializeConstructor(AuthResponseMessage value, ISerializationWriter writer)
            {
                writer.Write("RoomId", value.RoomId);
                writer.Write("UserId", value.UserId);
                writer.Write("Token", value.Token);
                writer.Write("Version", value.Version);
                writer.Write("Platform", value.Platform);
                writer.Write("ClientProtocolVersion", value.ClientProtocolVersion);
            }

            /// <summary>
            /// Rebuilds the message from the six keys; the version argument is unused, and the
            /// Version field is a string separate from the integer ClientProtocolVersion.
            /// </summary>
            public override AuthResponseMessage DeserializeConstructor(
                int version, ISerializationReader reader)
            {
                return new AuthResponseMessage
                {
                    RoomId = reader.Read<string>("RoomId"),
                    UserId = reader.Read<string>("UserId"),
                    Token = reader.Read<string>("Token"),
                    Version  = reader.Read<string>("Version"),
                    Platform = reader.Read<string>("Platform"),
                    ClientProtocolVersion = reader.Read<int>("ClientProtocolVersion"),
                };
            }
        }
    }
}
