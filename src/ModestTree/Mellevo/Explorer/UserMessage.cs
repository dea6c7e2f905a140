/*
 * Describes one user by id with two nullable flags, so each of IsAnon and IsConnected can be true,
 * false or unset; the serializer writes and reads them as bool? rather than bool.
 */
using ModestTree.Util;

namespace ModestTree.Mellevo.Explorer
{
    public class UserMessage
    {
        public string UserId;
        public bool? IsAnon;
        public bool? IsConnected;

        public class Serializer : Serializer<UserMessage>
        {
            public override void SerializeConstructor(UserMessage value, ISerializationWriter writer)
            {
                writer.Write("UserId", value.UserId);
                writer.Write("IsAnon", value.IsAnon);
                writer.Write("IsConnected", value.IsConnected);
            }

            /// <summary>
            /// Version is ignored; all three keys are read every time.
            /// </summary>
            public override UserMessage DeserializeConstructor(
                int version, ISerializationReader reader)
            {
                return new UserMessage
                {
                    UserId = reader.Read<string>("UserId"),
                    IsAnon = reader.Read<bool?>("IsAnon"),
                    IsConnected = reader.Read<bool?>("IsConnected"),
                };
            }
        }
    }
}
