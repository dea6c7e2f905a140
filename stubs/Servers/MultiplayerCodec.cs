// The multiplayer stand-in's codec: reads and writes its frames through the program's own
// serialization (SerializationManager with the multiplayer records' serializers).
using System;
using System.Collections.Generic;
using System.Linq;
using ModestTree.Mellevo;
using ModestTree.Mellevo.Explorer;
using ModestTree.Util;
using Zenject;

namespace Servers
{
    /// <summary>
    /// The multiplayer stand-in's frames in the program's own binary serialization: the
    /// message envelope and its records, as ExplorerMultiplayerDataSerializationInstaller
    /// registers them.
    /// </summary>
    public class MultiplayerCodec : IMultiplayerCodec
    {
        readonly SerializationManager _serialization;

        public MultiplayerCodec()
        {
            var container = new DiContainer();
            SerializationInstaller.Install(container);
            UnitySerializationInstaller.Install(container);
            ExplorerMultiplayerDataSerializationInstaller.Install(container);
            _serialization = container.Resolve<SerializationManager>();
        }

        Message Read(byte[] frame)
        {
            lock (this)
            {
                return _serialization.DeserializeFromBinary<Message>(frame);
            }
        }

        T Data<T>(byte[] frame)
        {
            var data = Read(frame).Data;
            lock (this)
            {
                return _serialization.DeserializeFromBinary<T>(data);
            }
        }

        byte[] Frame(MessageType type, object record)
        {
            lock (this)
            {
                return _serialization.SerializeToBinaryArray(new Message { MessageType = type, Data = _serialization.SerializeToBinaryArray(record) });
            }
        }

        public int MessageType(byte[] frame) => (int)Read(frame).MessageType;

        public AuthResponse ReadAuthResponse(byte[] frame)
        {
            var message = Read(frame);
            if (message.MessageType != ModestTree.Mellevo.Explorer.MessageType.AuthResponse)
            {
                return null;
            }
            var auth = Data<AuthResponseMessage>(frame);
            return new AuthResponse
            {
                RoomId = auth.RoomId, UserId = auth.UserId, Token = auth.Token,
                Version = auth.Version, Platform = auth.Platform, ClientProtocolVersion = auth.ClientProtocolVersion
            };
        }

        public byte[] AuthChallenge(int serverProtocolVersion) =>
            Frame(ModestTree.Mellevo.Explorer.MessageType.AuthChallenge, new AuthChallengeMessage { ServerProtocolVersion = serverProtocolVersion });

        public byte[] Startup(IReadOnlyList<byte[]> commandFrames, IReadOnlyList<(string UserId, bool IsConnected)> users,
            IReadOnlyList<(string UserId, byte[] PlayerStateFrame)> players) =>
            Frame(ModestTree.Mellevo.Explorer.MessageType.Startup, new StartupMessage
            {
                Commands = commandFrames.Select(Data<CommandMessage>).ToList(),
                Users = users.Select(u => new UserMessage { UserId = u.UserId, IsConnected = u.IsConnected }).ToList(),
                CurrentState = State(players)
            });

        public byte[] FullState(IReadOnlyList<(string UserId, byte[] PlayerStateFrame)> players) =>
            Frame(ModestTree.Mellevo.Explorer.MessageType.FullState, State(players));

        FullStateMessage State(IReadOnlyList<(string UserId, byte[] PlayerStateFrame)> players)
        {
            var states = players.Select(p =>
            {
                var state = Data<PlayerStateMessage>(p.PlayerStateFrame).PlayerState;
                state.UserId = p.UserId;
                return state;
            }).ToList();
            return new FullStateMessage { UpdateTimeUtc = DateTime.UtcNow.Ticks, Players = states };
        }

        public byte[] Presenter(string userId) =>
            Frame(ModestTree.Mellevo.Explorer.MessageType.Command, new CommandMessage { Type = CommandTypes.Presenter, Name = userId });

        public byte[] User(string userId, bool isConnected) =>
            Frame(ModestTree.Mellevo.Explorer.MessageType.UserMessage, new UserMessage { UserId = userId, IsConnected = isConnected });

        public byte[] Disconnect(string reason) =>
            Frame(ModestTree.Mellevo.Explorer.MessageType.Disconnect, new DisconnectMessage { Reason = reason });
    }
}
