// Stand-in of the multiplayer WebSocket server (a game's server): a client connects to "/" with
// the "explorer" subprotocol, gets an auth challenge, answers with its room, user and token, gets
// the room's startup (commands so far, users, every player's last state), and from then on each of
// its commands, scene object updates and user messages goes to the others in its room. A player
// state update is kept as that user's state, and the room's full state (every player's) goes to the
// others. A room's first command makes its presenter (the portal room's, or a test room's first user)
// the presenter. Frames are the program's own Message envelopes; the stand-in reads and writes them
// through an IMultiplayerCodec (MultiplayerCodec, the program's own serialization).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;

namespace Servers
{
    public class AuthResponse
    {
        public string RoomId;
        public string UserId;
        public string Token;
        public string Version;
        public string Platform;
        public int ClientProtocolVersion;
    }

    /// <summary>
    /// Reads and writes whole frames (a serialized Message whose Data holds the serialized record)
    /// in the program's binary serialization.
    /// </summary>
    public interface IMultiplayerCodec
    {
        int MessageType(byte[] frame);
        AuthResponse ReadAuthResponse(byte[] frame);
        byte[] AuthChallenge(int serverProtocolVersion);
        byte[] Startup(IReadOnlyList<byte[]> commandFrames, IReadOnlyList<(string UserId, bool IsConnected)> users, IReadOnlyList<(string UserId, byte[] PlayerStateFrame)> players);
        /// <summary>A full state of the given players, each from its last player state frame, owned by its user.</summary>
        byte[] FullState(IReadOnlyList<(string UserId, byte[] PlayerStateFrame)> players);
        /// <summary>A command frame that makes the user the presenter.</summary>
        byte[] Presenter(string userId);
        byte[] User(string userId, bool isConnected);
        byte[] Disconnect(string reason);
    }

    public class Multiplayer
    {
        public const string SubProtocol = "explorer";
        public const int ProtocolVersion = 3;

        // The message numbers of the program's protocol.
        const int PlayerUpdate = 0, Command = 2, UserMessage = 3, SceneObjectUpdate = 8;

        class Client
        {
            public WebSocket Socket;
            public string UserId;
            public readonly SemaphoreSlim SendLock = new SemaphoreSlim(1, 1);
        }

        class Room
        {
            public readonly List<Client> Clients = new List<Client>();
            public readonly List<byte[]> Commands = new List<byte[]>();
            public readonly Dictionary<string, byte[]> PlayerStates = new Dictionary<string, byte[]>();
        }

        readonly Data _data;
        readonly Dictionary<string, Room> _rooms = new Dictionary<string, Room>();

        public IMultiplayerCodec Codec { get; } = new MultiplayerCodec();

        readonly CancellationToken _stopping;

        public Multiplayer(Data data, CancellationToken stopping)
        {
            _data = data;
            _stopping = stopping;
        }

        public async Task Accept(HttpContext context)
        {
            var codec = Codec;
            using var socket = await context.WebSockets.AcceptWebSocketAsync(
                context.WebSockets.WebSocketRequestedProtocols.Contains(SubProtocol) ? SubProtocol : null);
            try
            {
                await Run(socket, codec);
            }
            catch (Exception e) when (e is WebSocketException || e is OperationCanceledException || e is IOException)
            {
            }
        }

        async Task Run(WebSocket socket, IMultiplayerCodec codec)
        {
            var client = new Client { Socket = socket };
            await Send(client, codec.AuthChallenge(ProtocolVersion));

            var first = await Receive(socket, _stopping);
            var auth = first == null ? null : codec.ReadAuthResponse(first);
            var refusal = Refusal(auth);
            if (refusal != null)
            {
                await Send(client, codec.Disconnect(refusal));
                await socket.CloseOutputAsync(WebSocketCloseStatus.PolicyViolation, refusal, _stopping);
                return;
            }

            client.UserId = auth.UserId;
            Room room;
            byte[] startup;
            List<Client> others;
            lock (_rooms)
            {
                if (!_rooms.TryGetValue(auth.RoomId, out room))
                {
                    room = _rooms[auth.RoomId] = new Room();
                    var presenter = _data.Rooms.TryGetValue(auth.RoomId, out var record) ? record.PresenterId : auth.UserId;
                    room.Commands.Add(codec.Presenter(presenter));
                }
                others = room.Clients.ToList();
                room.Clients.Add(client);
                var users = room.Clients.Select(c => c.UserId).Distinct().Select(u => (u, true)).ToList();
                startup = codec.Startup(room.Commands.ToList(), users, Players(room));
            }
            await Send(client, startup);
            await Broadcast(others, codec.User(client.UserId, true));

            try
            {
                for (var frame = await Receive(socket, _stopping); frame != null; frame = await Receive(socket, _stopping))
                {
                    var type = codec.MessageType(frame);
                    lock (_rooms)
                    {
                        if (type == Command)
                        {
                            room.Commands.Add(frame);
                        }
                        else if (type == PlayerUpdate)
                        {
                            room.PlayerStates[client.UserId] = frame;
                            frame = codec.FullState(Players(room));
                        }
                        others = room.Clients.Where(c => c != client).ToList();
                    }
                    if (type == PlayerUpdate || type == SceneObjectUpdate || type == Command || type == UserMessage)
                    {
                        await Broadcast(others, frame);
                    }
                }
            }
            finally
            {
                lock (_rooms)
                {
                    room.Clients.Remove(client);
                    others = room.Clients.ToList();
                    if (!others.Any(c => c.UserId == client.UserId))
                    {
                        room.PlayerStates.Remove(client.UserId);
                    }
                }
                if (!others.Any(c => c.UserId == client.UserId))
                {
                    await Broadcast(others, codec.User(client.UserId, false));
                }
            }
            if (socket.State == WebSocketState.CloseReceived)
            {
                await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "Closed", _stopping);
            }
        }

        static List<(string, byte[])> Players(Room room)
        {
            return room.PlayerStates.Select(p => (p.Key, p.Value)).ToList();
        }

        // Why the client may not join, or null: the room must be one the portal made (or a test
        // room from the data folder) with this user in it, signed in with this token.
        string Refusal(AuthResponse auth)
        {
            if (auth == null)
            {
                return "Expected an auth response";
            }
            if (auth.ClientProtocolVersion != ProtocolVersion)
            {
                return "Client Protocol version does not match server.";
            }
            if (auth.RoomId != null && _data.TestRooms.Contains(auth.RoomId))
            {
                return null;
            }
            if (auth.RoomId == null || !_data.Rooms.TryGetValue(auth.RoomId, out var room))
            {
                return "Unknown room";
            }
            var session = _data.SessionOf(auth.Token);
            if (session == null || session.UserId != auth.UserId)
            {
                return "Not signed in";
            }
            lock (room)
            {
                return room.Users.Contains(auth.UserId) ? null : "Not a member of this room";
            }
        }

        static async Task<byte[]> Receive(WebSocket socket, CancellationToken token)
        {
            var buffer = new byte[4096];
            using var message = new MemoryStream();
            while (true)
            {
                var result = await socket.ReceiveAsync(buffer, token);
                if (result.MessageType == WebSocketMessageType.Close)
                {
                    return null;
                }
                message.Write(buffer, 0, result.Count);
                if (result.EndOfMessage)
                {
                    return message.ToArray();
                }
            }
        }

        static async Task Send(Client client, byte[] frame)
        {
            await client.SendLock.WaitAsync();
            try
            {
                if (client.Socket.State == WebSocketState.Open)
                {
                    await client.Socket.SendAsync(frame, WebSocketMessageType.Binary, true, CancellationToken.None);
                }
            }
            catch (Exception e) when (e is WebSocketException || e is OperationCanceledException || e is IOException)
            {
            }
            finally
            {
                client.SendLock.Release();
            }
        }

        static Task Broadcast(IEnumerable<Client> clients, byte[] frame)
        {
            return Task.WhenAll(clients.Select(c => Send(c, frame)));
        }
    }
}
