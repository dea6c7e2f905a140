/*
 * Defines a general-purpose command payload whose CommandTypes tag decides which of its many
 * fields matter, plus a static set naming the command types listed as valid user commands. Its
 * serializer writes all eleven fields in the same order regardless of Type, so fields a command
 * does not use still travel with their default values, and the reader restores every field by the
 * same keys.
 */
using System.Collections.Generic;
using ModestTree.Util;
using UnityEngine;

namespace ModestTree.Mellevo.Explorer
{
    public class CommandMessage
    {
        /// <summary>
        /// Static and shared by every caller; it holds exactly two types, and a HashSet gives
        /// constant-time membership checks.
        /// </summary>
        public static HashSet<CommandTypes> ValidUserCommands = new HashSet<CommandTypes>() {
            CommandTypes.ToolLaserPointerTargetUpdated,
            CommandTypes.MuteUser
        };

        public CommandTypes Type;
        public string User;
        public string Name;
        public string Content;
        public Color Color;
        public int IntValue;
        public bool BooleanValue;
        public Vector3 Position;
        public Quaternion Rotation;
        public Vector3 UsersScale;
        /// <summary>
        /// Defaults to null when not set.
        /// </summary>
        public byte[] Bytes;

        public class Serializer : Serializer<CommandMessage>
        {
            public override void SerializeConstructor(CommandMessage value, ISerializationWriter writer)
            {
                writer.Write("Type", value.Type);
                writer.Write("User", value.User);
                writer.Write("Name", value.Name);
                writer.Write("Content", value.Content);
                writer.Write("Color", value.Color);
                writer.Write("IntValue", value.IntValue);
                writer.Write("BooleanValue", value.BooleanValue);
                writer.Write("Position", value.Position);
                writer.Write("Rotation", value.Rotation);
                writer.Write("UsersScale", value.UsersScale);
                writer.Write("Bytes", value.Bytes);
            }

            /// <summary>
            /// Version is ignored; Type is read as the CommandTypes enum, which the installer
            /// registers with an enum serializer.
            /// </summary>
            public override CommandMessage DeserializeConstructor(
                int version, ISerializationReader reader)
            {
                return new CommandMessage
                {
                    Type = reader.Read<CommandTypes>("Type"),
                    User = reader.Read<string>("User"),
                    Name = reader.Read<string>("Name"),
                    Content = reader.Read<string>("Content"),
                    Color = reader.Read<Color>("Color"),
                    IntValue = reader.Read<int>("IntValue"),
                    BooleanValue = reader.Read<bool>("BooleanValue"),
                    Position = reader.Read<Vector3>("Position"),
                    Rotation = reader.Read<Quaternion>("Rotation"),
                    UsersScale = reader.Read<Vector3>("UsersScale"),
                    Bytes = reader.Read<byte[]>("Bytes"),
                };
            }
        }
    }
}
