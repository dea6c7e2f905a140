/*
 * Defines the explorer protocol's network messages on UNet's MessageBase. Each class writes its
 * fields in a fixed order in Serialize and reads them back in the same order in Deserialize.
 * Nothing in the stream names a field, so the two methods must always be changed together and both
 * peers must share the layout. Composite messages write a count and then serialize their nested
 * messages inline without headers. Integers are written either packed, where small values take
 * fewer bytes, or at fixed width, and each read must use the matching form.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

namespace ModestTree.Mellevo.Explorer
{
    /// <summary>
    /// A general command record: Type picks the meaning and the other fields form a union of
    /// payloads, each used by some commands. For kick and mute, Name holds the target user id, User
    /// the issuer and BooleanValue the mute state.
    /// </summary>
    public class ExCommandMessage : MessageBase
    {
        public const string ReturnToHologateName = "Hologate";
        public ExCommandTypes Type;
        public string User;
        public string Name;
        public string Content;
        public string StringValue3;
        public Color Color;
        public int IntValue;
        public bool BooleanValue;
        public Vector3 LocalPosition;
        public Quaternion LocalRotation;
        public Vector3 Velocity;
        public Vector3 AngularVelocity;
        public byte[] Bytes;

        public override void Serialize(NetworkWriter writer)
        {
            // The enum goes out as a fixed 4-byte int and comes back through ReadInt32, so its
            // numeric values must match on both peers.
            writer.Write((int)Type);
            writer.Write(User);
            writer.Write(Name);
            writer.Write(Content);
            writer.Write(StringValue3);
            writer.Write(Color);
            // The cast to uint keeps the bit pattern, so negative values survive the round trip:
            // -1 becomes 0xFFFFFFFF and casts back to -1, though it takes the longest packed form.
            writer.WritePackedUInt32((uint)IntValue);
            writer.Write(BooleanValue);
            writer.Write(LocalPosition);
            writer.Write(LocalRotation);
            writer.Write(Velocity);
            writer.Write(AngularVelocity);
            // Written as a length prefix followed by the bytes, which ReadBytesAndSize reads back.
            writer.WriteBytesFull(Bytes);
        }

        public override void Deserialize(NetworkReader reader)
        {
            Type = (ExCommandTypes)reader.ReadInt32();
            User = reader.ReadString();
            Name = reader.ReadString();
            Content = reader.ReadString();
            StringValue3 = reader.ReadString();
            Color = reader.ReadColor();
            IntValue = (int)reader.ReadPackedUInt32();
            BooleanValue = reader.ReadBoolean();
            LocalPosition = reader.ReadVector3();
            LocalRotation = reader.ReadQuaternion();
            Velocity = reader.ReadVector3();
            AngularVelocity = reader.ReadVector3();
            Bytes = reader.ReadBytesAndSize();
        }
    }

    /// <summary>
    /// Carries an opaque byte payload with a length prefix.
    /// </summary>
    public class SceneObjectViewMessage : MessageBase
    {
        public byte[] Bytes;

        public override void Serialize(NetworkWriter writer)
        {
            writer.WriteBytesFull(Bytes);
        }

        public override void Deserialize(NetworkReader reader)
        {
            Bytes = reader.ReadBytesAndSize();
        }
    }

    /// <summary>
    /// A pose update for a scene object, tagged with object id, user name and a dummy flag.
    /// </summary>
    public class SceneObjectUpdateMessage : MessageBase
    {
        public string Id;
        public string Username;
        public bool IsDummy;
        public Vector3 Position;
        public Quaternion Rotation;

        public override void Serialize(NetworkWriter writer)
        {
            writer.Write(Id);
            writer.Write(Username);
            writer.Write(IsDummy);
            writer.Write(Position);
            writer.Write(Rotation);
        }

        public override void Deserialize(NetworkReader reader)
        {
            Id = reader.ReadString();
            Username = reader.ReadString();
            IsDummy = reader.ReadBoolean();
            Position = reader.ReadVector3();
            Rotation = reader.ReadQuaternion();
        }
    }

    /// <summary>
    /// Like the scene object update but with scale and without the dummy flag.
    /// </summary>
    public class DrawShapeMoveUpdateMessage : MessageBase
    {
        public string Id;
        public string Username;
        public Vector3 Position;
        public Quaternion Rotation;
        public Vector3 Scale;

        public override void Serialize(NetworkWriter writer)
        {
            writer.Write(Id);
            writer.Write(Username);
            writer.Write(Position);
            writer.Write(Rotation);
            writer.Write(Scale);
        }

        public override void Deserialize(NetworkReader reader)
        {
            Id = reader.ReadString();
            Username = reader.ReadString();
            Position = reader.ReadVector3();
            Rotation = reader.ReadQuaternion();
            Scale = reader.ReadVector3();
        }
    }

    /// <summary>
    /// One piece of a larger byte payload. FragmentNumber, FragmentCount and TotalLength give this
    /// piece's position and the size of the whole. All three go through the same uint cast and
    /// packed encoding as the other ints.
    /// </summary>
    public class DrawFragment : MessageBase
    {
        public string Username;
        public int FragmentNumber;
        public int FragmentCount;
        public int TotalLength;
        public byte[] Bytes;

        public override void Serialize(NetworkWriter writer)
        {
            writer.Write(Username);
            writer.WritePackedUInt32((uint)FragmentNumber);
            writer.WritePackedUInt32((uint)FragmentCount);
            writer.WritePackedUInt32((uint)TotalLength);
            writer.WriteBytesFull(Bytes);
        }

        public override void Deserialize(NetworkReader reader)
        {
            Username = reader.ReadString();
            FragmentNumber = (int)reader.ReadPackedUInt32();
            FragmentCount = (int)reader.ReadPackedUInt32();
            TotalLength = (int)reader.ReadPackedUInt32();
            Bytes = reader.ReadBytesAndSize();
        }
    }

    /// <summary>
    /// Per-player snapshot. The time and id default to -1 and the user id to an empty string until
    /// they are set or deserialized.
    /// </summary>
    public class PlayerState : MessageBase
    {
        public long UpdateTimeUTC = -1;
        public int Id = -1;
        public bool IsConnected;
        public string UserId = "";
        public Vector3 BasePosition;
        public Quaternion BaseRotation;
        public Vector3 LeftHandPosition;
        public Quaternion LeftHandRotation;
        public Vector3 RightHandPosition;
        public Quaternion RightHandRotation;
        public bool LeftHandEnabled;
        public bool RightHandEnabled;

        public override void Serialize(NetworkWriter writer)
        {
            // The cast to ulong keeps the bit pattern, so the default -1 goes out as the maximum
            // ulong in the longest packed form and reads back as -1.
            writer.WritePackedUInt64((ulong)UpdateTimeUTC);
            writer.WritePackedUInt32((uint)Id);
            writer.Write(IsConnected);
            writer.Write(UserId);
            writer.Write(BasePosition);
            writer.Write(BaseRotation);
            writer.Write(LeftHandPosition);
            writer.Write(LeftHandRotation);
            writer.Write(RightHandPosition);
            writer.Write(RightHandRotation);
            writer.Write(LeftHandEnabled);
            writer.Write(RightHandEnabled);
        }

        public override void Deserialize(NetworkReader reader)
        {
            UpdateTimeUTC = (long)reader.ReadPackedUInt64();
            Id = (int)reader.ReadPackedUInt32();
            IsConnected = reader.ReadBoolean();
            UserId = reader.ReadString();
            BasePosition = reader.ReadVector3();
            BaseRotation = reader.ReadQuaternion();
            LeftHandPosition = reader.ReadVector3();
            LeftHandRotation = reader.ReadQuaternion();
            RightHandPosition = reader.ReadVector3();
            RightHandRotation = reader.ReadQuaternion();
            LeftHandEnabled = reader.ReadBoolean();
            RightHandEnabled = reader.ReadBoolean();
        }
    }

    /// <summary>
    /// A timestamp plus every player's state. Unlike PlayerState, the time here is a fixed 8-byte
    /// value and the count a fixed 4-byte int.
    /// </summary>
    public class FullStateMessage : MessageBase
    {
        public long UpdateTimeUTC;
        public List<PlayerState> Players;

        /// <summary>
        /// The layout is time, count, then each PlayerState inline, the same order Serialize
        /// writes. The count comes from the stream, so a zero or negative count yields an empty
        /// list.
        /// </summary>
        public override void Deserialize(NetworkReader reader)
        {
            UpdateTimeUTC = reader.ReadInt64();
            var count = reader.ReadInt32();
            Players = new List<PlayerState>();

            for (var i = 0; i < count; i++)
            {
                var player = new PlayerState();
                player.Deserialize(reader);
                Players.Add(player);
            }
        }

        public override void Serialize(NetworkWriter writer)
        {
            writer.Write(UpdateTimeUTC);
            // Players must not be null here; its Count is read directly.
            writer.Write(Players.Count);

            foreach (var player in Players)
            {
                player.Serialize(writer);
            }
        }
    }

    /// <summary>
    /// Carries only the protocol version, written packed.
    /// </summary>
    public class AuthChallengeMessage : MessageBase
    {
        public int ProtocolVersion;

        public override void Serialize(NetworkWriter writer)
        {
            writer.WritePackedUInt32((uint)ProtocolVersion);
        }

        public override void Deserialize(NetworkReader reader)
        {
            ProtocolVersion = (int)reader.ReadPackedUInt32();
        }
    }

    /// <summary>
    /// Carries room id, user name, token, client version, platform and protocol version. Only the
    /// protocol version is packed; the rest are strings in this order.
    /// </summary>
    public class AuthResponseMessage : MessageBase
    {
        public string RoomId;
        public string Username;
        public string Token;
        public string Version;
        public string Platform;
        public int ProtocolVersion;

        public override void Serialize(NetworkWriter writer)
        {
            writer.Write(RoomId);
            writer.Write(Username);
            writer.Write(Token);
            writer.Write(Version);
            writer.Write(Platform);
            writer.WritePackedUInt32((uint)ProtocolVersion);
        }

        public override void Deserialize(NetworkReader reader)
        {
            RoomId = reader.ReadString();
            Username = reader.ReadString();
            Token = reader.ReadString();
            Version = reader.ReadString();
            Platform = reader.ReadString();
            ProtocolVersion = (int)reader.ReadPackedUInt32();
        }
    }

    /// <summary>
    /// Like PlayerState's pose fields, with TorsoPosition added but without id, connection flag or
    /// user id. TorsoPosition sits between the right-hand rotation and the hand flags, so that
    /// order must hold on both peers.
    /// </summary>
    public class PlayerUpdateMessage : MessageBase
    {
        public long UpdateTimeUTC;
        public Vector3 BasePosition;
        public Quaternion BaseRotation;
        public Vector3 LeftHandPosition;
        public Quaternion LeftHandRotation;
        public Vector3 RightHandPosition;
        public Quaternion RightHandRotation;
        public Vector3 TorsoPosition;
        public bool LeftHandEnabled;
        public bool RightHandEnabled;

        public override void Serialize(NetworkWriter writer)
        {
            writer.WritePackedUInt64((ulong)UpdateTimeUTC);
            writer.Write(BasePosition);
            writer.Write(BaseRotation);
            writer.Write(LeftHandPosition);
            writer.Write(LeftHandRotation);
            writer.Write(RightHandPosition);
            writer.Write(RightHandRotation);
            writer.Write(TorsoPosition);
            writer.Write(LeftHandEnabled);
            writer.Write(RightHandEnabled);
        }

        public override void Deserialize(NetworkReader reader)
        {
            UpdateTimeUTC = (long)reader.ReadPackedUInt64();
            BasePosition = reader.ReadVector3();
            BaseRotation = reader.ReadQuaternion();
            LeftHandPosition = reader.ReadVector3();
            LeftHandRotation = reader.ReadQuaternion();
            RightHandPosition = reader.ReadVector3();
            RightHandRotation = reader.ReadQuaternion();
            TorsoPosition = reader.ReadVector3();
            LeftHandEnabled = reader.ReadBoolean();
            RightHandEnabled = reader.ReadBoolean();
        }
    }

    /// <summary>
    /// Four strings written and read in the order Username, Voip, Camera, TouchCamera.
    /// </summary>
    public class PlayerSettingsUpdateMessage : MessageBase
    {
        public string Username;
        public string Voip;
        public string Camera;
        public string TouchCamera;

        public override void Serialize(NetworkWriter writer)
        {
            writer.Write(Username);
            writer.Write(Voip);
            writer.Write(Camera);
            writer.Write(TouchCamera);
        }

        public override void Deserialize(NetworkReader reader)
        {
            Username = reader.ReadString();
            Voip = reader.ReadString();
            Camera = reader.ReadString();
            TouchCamera = reader.ReadString();
        }
    }

    /// <summary>
    /// A fixed-width command count, that many ExCommandMessage bodies, then a full state. Nothing
    /// marks where the commands end, so the count must be exact.
    /// </summary>
    public class StartupMessage : MessageBase
    {
        public List<ExCommandMessage> Commands;
        public FullStateMessage CurrentState;

        public override void Deserialize(NetworkReader reader)
        {
            var commandCount = reader.ReadInt32();
            Commands = new List<ExCommandMessage>();

            for (var i = 0; i < commandCount; i++)
            {
                var command = new ExCommandMessage();
                command.Deserialize(reader);
                Commands.Add(command);
            }

            // Deserialize always creates a new FullStateMessage, so after a read CurrentState is
            // never null.
            CurrentState = new FullStateMessage();
            CurrentState.Deserialize(reader);
        }

        public override void Serialize(NetworkWriter writer)
        {
            // Commands and CurrentState must both be set before Serialize is called; each is
            // dereferenced without a check.
            writer.Write(Commands.Count);

            foreach (var command in Commands)
            {
                command.Serialize(writer);
            }

            CurrentState.Serialize(writer);
        }
    }
}
