/*
 * Bundles a list of command messages, a list of user messages and a full state snapshot into one
 * object, each nested value written as its own registered type. Any of the three may be null,
 * since nothing initialises them.
 */
using System.Collections.Generic;
using ModestTree.Util;

namespace ModestTree.Mellevo.Explorer
{
    public class StartupMessage
    {
        public List<CommandMessage> Commands;
        public List<UserMessage> Users;
        public FullStateMessage CurrentState;

        public class Serializer : Serializer<StartupMessage>
        {
            public override void SerializeConstructor(StartupMessage value, ISerializationWriter writer)
            {
                writer.Write("Commands", value.Commands);
                writer.Write("Users", value.Users);
                writer.Write("CurrentState", value.CurrentState);
            }

            /// <summary>
            /// Version is ignored; the three parts are read independently, in the same order they
            /// were written.
            /// </summary>
            public override StartupMessage DeserializeConstructor(
                int version, ISerializationReader reader)
            {
                return new StartupMessage
                {
                    Commands = reader.Read<List<CommandMessage>>("Commands"),
                    Users = reader.Read<List<UserMessage>>("Users"),
                    CurrentState = reader.Read<FullStateMessage>("CurrentState"),
                };
            }
        }
    }
}
