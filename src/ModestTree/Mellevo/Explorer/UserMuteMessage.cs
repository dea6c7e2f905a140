/*
 * Pairs a user id with a plain boolean mute flag and round-trips both by key; unlike UserMessage's
 * flags, IsMuted is never unset and defaults to false.
 */
using ModestTree.Util;

namespace ModestTree.Mellevo.Explorer
{
    public class UserMuteMessage
    {
        public string UserId;
        public bool IsMuted;

        public class Serializer : Serializer<UserMuteMessage>
        {
            public override void SerializeConstructor(UserMuteMessage value, ISerializationWriter writer)
            {
                writer.Write("UserId", value.UserId);
                writer.Write("IsMuted", value.IsMuted);
            }

            /// <summary>
            /// Version is ignored; reading follows the same key order as writing.
            /// </summary>
            public override UserMuteMessage DeserializeConstructor(
                int version, ISerializationReader reader)
            {
                return new UserMuteMessage
                {
                    UserId = reader.Read<string>("UserId"),
                    IsMuted = reader.Read<bool>("IsMuted"),
                };
            }
        }
    }
}
