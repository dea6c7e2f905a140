// Stand-in of the voice signalling server (XMPP over WebSocket at /xmpp-websocket, "xmpp"
// subprotocol): stream open, SASL (anonymous, or plain with a portal user), resource binding,
// the conference focus request, and multi-user chat rooms in which each client sees the others'
// presence, messages and the iq stanzas addressed to it. As the conference's focus, it offers each
// occupant of a room of two or more a Jingle session naming the others' audio sources (again at each
// join) and takes the answer; no media is carried.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using Microsoft.AspNetCore.Http;

namespace Servers
{
    public class Xmpp
    {
        public const string Path = "/xmpp-websocket";
        public const string SubProtocol = "xmpp";

        static readonly XNamespace Client = "jabber:client";
        static readonly XNamespace Framing = "urn:ietf:params:xml:ns:xmpp-framing";
        static readonly XNamespace Streams = "http://etherx.jabber.org/streams";
        static readonly XNamespace Sasl = "urn:ietf:params:xml:ns:xmpp-sasl";
        static readonly XNamespace Bind = "urn:ietf:params:xml:ns:xmpp-bind";
        static readonly XNamespace SessionNs = "urn:ietf:params:xml:ns:xmpp-session";
        static readonly XNamespace MucUser = "http://jabber.org/protocol/muc#user";
        static readonly XNamespace Stanzas = "urn:ietf:params:xml:ns:xmpp-stanzas";

        class Connection
        {
            public WebSocket Socket;
            public string Domain;
            public bool Authenticated;
            public string Jid;
            public readonly SemaphoreSlim SendLock = new SemaphoreSlim(1, 1);
        }

        class Occupant
        {
            public Connection Connection;
            public string Nick;
            public string Affiliation;
            public string Role;
            public XElement Presence;
            // The audio source that the conference names for this occupant.
            public readonly uint AudioSsrc = (uint)Random.Shared.NextInt64(1, uint.MaxValue);
            public readonly string AudioTrack = Guid.NewGuid().ToString();
        }

        class MucRoom
        {
            public readonly List<Occupant> Occupants = new List<Occupant>();
        }

        readonly Data _data;
        readonly Dictionary<string, MucRoom> _rooms = new Dictionary<string, MucRoom>(StringComparer.OrdinalIgnoreCase);
        readonly Dictionary<string, Connection> _connections = new Dictionary<string, Connection>(StringComparer.OrdinalIgnoreCase);

        readonly CancellationToken _stopping;

        public Xmpp(Data data, CancellationToken stopping)
        {
            _data = data;
            _stopping = stopping;
        }

        public async Task Accept(HttpContext context)
        {
            using var socket = await context.WebSockets.AcceptWebSocketAsync(
                context.WebSockets.WebSocketRequestedProtocols.Contains(SubProtocol) ? SubProtocol : null);
            var connection = new Connection { Socket = socket, Domain = context.Request.Host.Host };
            try
            {
                for (var text = await Receive(socket, _stopping); text != null; text = await Receive(socket, _stopping))
                {
                    XElement stanza;
                    try
                    {
                        stanza = XElement.Parse(text);
                    }
                    catch (XmlException)
                    {
                        await Send(connection, new XElement(Streams + "error", new XElement(XName.Get("not-well-formed", "urn:ietf:params:xml:ns:xmpp-streams"))));
                        break;
                    }
                    if (stanza.Name == Framing + "close")
                    {
                        await Send(connection, new XElement(Framing + "close"));
                        break;
                    }
                    await Handle(connection, stanza);
                }
            }
            catch (Exception e) when (e is WebSocketException || e is OperationCanceledException || e is IOException)
            {
            }
            finally
            {
                await Leave(connection, null);
                if (connection.Jid != null)
                {
                    lock (_connections)
                    {
                        _connections.Remove(connection.Jid);
                    }
                }
            }
            if (socket.State == WebSocketState.Open || socket.State == WebSocketState.CloseReceived)
            {
                await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
            }
        }

        async Task Handle(Connection connection, XElement stanza)
        {
            switch (stanza.Name.LocalName)
            {
                case "open":
                    connection.Domain = stanza.Attribute("to")?.Value ?? connection.Domain;
                    await Send(connection, new XElement(Framing + "open",
                        new XAttribute("from", connection.Domain), new XAttribute("id", Data.NewToken()),
                        new XAttribute("version", "1.0"), new XAttribute(XNamespace.Xml + "lang", "en")));
                    await Send(connection, connection.Authenticated
                        ? new XElement(Streams + "features", new XElement(Bind + "bind"), new XElement(SessionNs + "session", new XElement(SessionNs + "optional")))
                        : new XElement(Streams + "features", new XElement(Sasl + "mechanisms",
                            new XElement(Sasl + "mechanism", "ANONYMOUS"), new XElement(Sasl + "mechanism", "PLAIN"))));
                    break;
                case "auth":
                    connection.Authenticated = Authenticate(stanza);
                    await Send(connection, connection.Authenticated
                        ? new XElement(Sasl + "success")
                        : new XElement(Sasl + "failure", new XElement(Sasl + "not-authorized")));
                    break;
                case "iq":
                    await HandleIq(connection, stanza);
                    break;
                case "presence":
                    await HandlePresence(connection, stanza);
                    break;
                case "message":
                    await HandleMessage(connection, stanza);
                    break;
            }
        }

        // ANONYMOUS always; PLAIN with a portal user's password or access token.
        bool Authenticate(XElement auth)
        {
            var mechanism = auth.Attribute("mechanism")?.Value;
            if (mechanism == "ANONYMOUS")
            {
                return true;
            }
            if (mechanism != "PLAIN")
            {
                return false;
            }
            string[] parts;
            try
            {
                parts = Encoding.UTF8.GetString(Convert.FromBase64String(auth.Value.Trim())).Split('\0');
            }
            catch (FormatException)
            {
                return false;
            }
            if (parts.Length != 3)
            {
                return false;
            }
            // SASL PLAIN defines the third field as the password for the second; this stub also
            // accepts a portal access token there, and it ignores the first field, the
            // authorization identity.
            var user = _data.FindUser(parts[1]);
            var session = _data.SessionOf(parts[2]);
            return user != null && (user.Password == parts[2] || session?.UserId == user.Id);
        }

        async Task HandleIq(Connection connection, XElement iq)
        {
            var to = iq.Attribute("to")?.Value;
            var type = iq.Attribute("type")?.Value;
            var child = iq.Elements().FirstOrDefault();
            var bare = to?.Split('/')[0];

            if (!connection.Authenticated)
            {
                await Send(connection, Error(iq, "not-authorized"));
                return;
            }
            if (child?.Name == Bind + "bind")
            {
                var resource = child.Element(Bind + "resource")?.Value ?? Data.NewToken().Substring(0, 8);
                // Even after PLAIN, the local part is always a new Guid, where a standard XMPP
                // server binds the authenticated user's bare address. The requested resource is
                // kept, or eight characters of a new token are used when none is asked for.
                connection.Jid = $"{Guid.NewGuid()}@{connection.Domain}/{resource}";
                lock (_connections)
                {
                    _connections[connection.Jid] = connection;
                }
                await Send(connection, Result(iq, new XElement(Bind + "bind", new XElement(Bind + "jid", connection.Jid))));
                return;
            }
            if (connection.Jid == null)
            {
                await Send(connection, Error(iq, "not-authorized"));
                return;
            }

            // Addressed to an occupant (or the focus) of a room: pass it on.
            if (to != null && to.Contains('/') && bare.Contains("@"))
            {
                await RouteToOccupant(connection, iq, bare, to.Substring(to.IndexOf('/') + 1));
                return;
            }
            // Replies to the server itself need no answer.
            if (type == "result" || type == "error")
            {
                return;
            }
            // Addressed to a room.
            if (bare != null && bare.Contains("@"))
            {
                await RoomIq(connection, iq, bare, child);
                return;
            }

            switch (child?.Name.NamespaceName)
            {
                case "urn:ietf:params:xml:ns:xmpp-session":
                case "urn:xmpp:ping":
                    await Send(connection, Result(iq));
                    break;
                case "urn:xmpp:extdisco:1":
                    await Send(connection, Result(iq, new XElement(XName.Get("services", "urn:xmpp:extdisco:1"))));
                    break;
                case "http://jabber.org/protocol/disco#info":
                    XNamespace disco = "http://jabber.org/protocol/disco#info";
                    await Send(connection, Result(iq, new XElement(disco + "query",
                        new XElement(disco + "identity", new XAttribute("category", "server"), new XAttribute("type", "im")),
                        new XElement(disco + "feature", new XAttribute("var", "http://jabber.org/protocol/muc")),
                        new XElement(disco + "feature", new XAttribute("var", "urn:xmpp:ping")))));
                    break;
                // The focus request is answered as ready at once, and no focus ever joins the room
                // as an occupant. Offers to it and mute requests sent to room/focus are settled in
                // RouteToOccupant instead.
                case "http://jitsi.org/protocol/focus":
                    XNamespace focus = "http://jitsi.org/protocol/focus";
                    await Send(connection, Result(iq, new XElement(focus + "conference",
                        new XAttribute("ready", "true"),
                        new XAttribute("room", child.Attribute("room")?.Value ?? ""),
                        new XAttribute("focusjid", "focus@auth." + connection.Domain))));
                    break;
                default:
                    await Send(connection, Error(iq, "service-unavailable"));
                    break;
            }
        }

        async Task RoomIq(Connection connection, XElement iq, string roomJid, XElement child)
        {
            Occupant self;
            Occupant target = null;
            var kicked = false;
            List<Occupant> everyone;
            lock (_rooms)
            {
                _rooms.TryGetValue(roomJid, out var room);
                self = room?.Occupants.FirstOrDefault(o => o.Connection == connection);
                everyone = room?.Occupants.ToList() ?? new List<Occupant>();
                var item = child?.Elements().FirstOrDefault(e => e.Name.LocalName == "item");
                if (self != null && child?.Name.NamespaceName == "http://jabber.org/protocol/muc#admin" && item != null)
                {
                    target = room.Occupants.FirstOrDefault(o => o.Nick == item.Attribute("nick")?.Value);
                    if (self.Role != "moderator" || target == null)
                    {
                        target = null;
                    }
                    else if (item.Attribute("role")?.Value == "none")
                    {
                        room.Occupants.Remove(target);
                        kicked = true;
                    }
                    else if (item.Attribute("affiliation") != null)
                    {
                        target.Affiliation = item.Attribute("affiliation").Value;
                        target.Role = target.Affiliation == "owner" || target.Affiliation == "admin" ? "moderator" : "participant";
                    }
                }
            }
            if (self == null)
            {
                await Send(connection, Error(iq, "not-acceptable"));
                return;
            }
            if (child?.Name.NamespaceName == "http://jabber.org/protocol/muc#admin")
            {
                if (target == null)
                {
                    await Send(connection, Error(iq, "not-allowed"));
                    return;
                }
                foreach (var occupant in everyone)
                {
                    await Send(occupant.Connection, PresenceOf(roomJid, target, occupant.Connection, kicked ? "unavailable" : null, kicked ? 307 : (int?)null));
                }
            }
            await Send(connection, Result(iq));
        }

        async Task RouteToOccupant(Connection connection, XElement iq, string roomJid, string nick)
        {
            Occupant self;
            Occupant target;
            lock (_rooms)
            {
                _rooms.TryGetValue(roomJid, out var room);
                self = room?.Occupants.FirstOrDefault(o => o.Connection == connection);
                target = room?.Occupants.FirstOrDefault(o => o.Nick == nick);
            }
            // The focus has no occupant here: it takes the answers to its offers, and its mute
            // requests go to the named participant.
            if (nick == "focus" && self != null && iq.Attribute("type")?.Value == "result")
            {
                return;
            }
            if (nick == "focus" && self != null && iq.Elements().Any(e => e.Name.LocalName == "jingle"))
            {
                await Send(connection, Result(iq));
                return;
            }
            if (nick == "focus" && self != null)
            {
                var mute = iq.Elements().FirstOrDefault(e => e.Name.LocalName == "mute");
                var mutedNick = mute?.Attribute("jid")?.Value.Split('/').Last();
                lock (_rooms)
                {
                    target = _rooms[roomJid].Occupants.FirstOrDefault(o => o.Nick == mutedNick);
                }
                if (target == null || self.Role != "moderator")
                {
                    await Send(connection, Error(iq, "not-allowed"));
                    return;
                }
                await Send(target.Connection, new XElement(Client + "iq", new XAttribute("type", "set"), new XAttribute("id", Data.NewToken()),
                    new XAttribute("from", roomJid + "/focus"), new XAttribute("to", target.Connection.Jid), new XElement(mute)));
                await Send(connection, Result(iq));
                return;
            }
            if (self == null || target == null)
            {
                await Send(connection, Error(iq, "item-not-found"));
                return;
            }
            var forwarded = new XElement(iq);
            forwarded.SetAttributeValue("from", roomJid + "/" + self.Nick);
            forwarded.SetAttributeValue("to", target.Connection.Jid);
            await Send(target.Connection, forwarded);
        }

        async Task HandlePresence(Connection connection, XElement presence)
        {
            var to = presence.Attribute("to")?.Value;
            if (connection.Jid == null || to == null || !to.Contains("@"))
            {
                return;
            }
            var roomJid = to.Split('/')[0].ToLowerInvariant();
            if (presence.Attribute("type")?.Value == "unavailable")
            {
                await Leave(connection, roomJid);
                return;
            }
            var nick = to.Contains('/') ? to.Substring(to.IndexOf('/') + 1) : null;

            Occupant self;
            List<Occupant> others;
            bool joined;
            bool created = false;
            string refusal = null;
            lock (_rooms)
            {
                if (!_rooms.TryGetValue(roomJid, out var room))
                {
                    room = new MucRoom();
                }
                self = room.Occupants.FirstOrDefault(o => o.Connection == connection);
                joined = self == null;
                if (joined)
                {
                    refusal = nick == null ? "jid-malformed"
                        : room.Occupants.Any(o => o.Nick == nick) ? "conflict"
                        : WrongPassword(roomJid, presence) ? "not-authorized" : null;
                    if (refusal == null)
                    {
                        // A room comes into being on its first join and is usable at once: the
                        // creator gets owner, moderator and status 201. Multi-user chat instead
                        // keeps a new room locked until its owner configures it or accepts it as
                        // an instant room.
                        created = !_rooms.ContainsKey(roomJid);
                        _rooms[roomJid] = room;
                        self = new Occupant
                        {
                            Connection = connection,
                            Nick = nick,
                            Affiliation = created ? "owner" : "none",
                            Role = created ? "moderator" : "participant",
                        };
                        room.Occupants.Add(self);
                    }
                }
                if (self != null)
                {
                    self.Presence = new XElement(presence);
                }
                others = room.Occupants.Where(o => o != self).ToList();
            }
            if (refusal != null)
            {
                var error = new XElement(Client + "presence", new XAttribute("type", "error"), new XAttribute("from", to), new XAttribute("to", connection.Jid),
                    new XElement(Client + "error", new XAttribute("type", refusal == "not-authorized" ? "auth" : "cancel"), new XElement(Stanzas + refusal)));
                await Send(connection, error);
                return;
            }
            if (joined)
            {
                foreach (var other in others)
                {
                    await Send(connection, PresenceOf(roomJid, other, connection, null, null));
                }
            }
            foreach (var other in others)
            {
                await Send(other.Connection, PresenceOf(roomJid, self, other.Connection, null, null));
            }
            await Send(connection, PresenceOf(roomJid, self, connection, null, created ? 201 : (int?)null));
            // Each later join sends every occupant a new session-initiate with a fresh sid. The
            // new source is not added to the sessions already running.
            if (joined && others.Count > 0)
            {
                var everyone = others.Append(self).ToList();
                foreach (var occupant in everyone)
                {
                    await Send(occupant.Connection, SessionInitiate(roomJid, occupant, everyone.Where(o => o != occupant)));
                }
            }
        }

        // The focus's offer to one occupant (Plan B, one bundled audio content): the senders' audio
        // sources, each with its msid and its owner, the sender's occupant address.
        static XElement SessionInitiate(string roomJid, Occupant receiver, IEnumerable<Occupant> senders)
        {
            XNamespace jingle = "urn:xmpp:jingle:1";
            XNamespace rtp = "urn:xmpp:jingle:apps:rtp:1";
            XNamespace ssma = "urn:xmpp:jingle:apps:rtp:ssma:0";
            XNamespace grouping = "urn:xmpp:jingle:apps:grouping:0";
            var description = new XElement(rtp + "description", new XAttribute("media", "audio"),
                new XElement(rtp + "payload-type", new XAttribute("id", "111"), new XAttribute("name", "opus"), new XAttribute("clockrate", "48000"), new XAttribute("channels", "2")),
                senders.Select(o => new XElement(ssma + "source", new XAttribute("ssrc", o.AudioSsrc),
                    new XElement(XName.Get("ssrc-info", "http://jitsi.org/jitmeet"), new XAttribute("owner", roomJid + "/" + o.Nick)),
                    new XElement(ssma + "parameter", new XAttribute("name", "msid"), new XAttribute("value", o.Nick + "-audio " + o.AudioTrack)))));
            // The transport element is empty, so the offer carries no ICE credentials, candidates
            // or DTLS fingerprint. An offer whose session is to carry media holds these.
            return new XElement(Client + "iq", new XAttribute("type", "set"), new XAttribute("id", Data.NewToken()),
                new XAttribute("from", roomJid + "/focus"), new XAttribute("to", receiver.Connection.Jid),
                new XElement(jingle + "jingle", new XAttribute("action", "session-initiate"), new XAttribute("initiator", roomJid + "/focus"), new XAttribute("sid", Data.NewToken()),
                    new XElement(jingle + "content", new XAttribute("creator", "initiator"), new XAttribute("name", "audio"), new XAttribute("senders", "both"),
                        description, new XElement(XName.Get("transport", "urn:xmpp:jingle:transports:ice-udp:1"))),
                    new XElement(grouping + "group", new XAttribute("semantics", "BUNDLE"), new XElement(grouping + "content", new XAttribute("name", "audio")))));
        }

        // A room that the portal made is guarded by its voice password.
        bool WrongPassword(string roomJid, XElement presence)
        {
            var roomId = roomJid.Split('@')[0];
            var portalRoom = _data.Rooms.Values.FirstOrDefault(r => string.Equals(r.Id, roomId, StringComparison.OrdinalIgnoreCase));
            if (portalRoom == null)
            {
                return false;
            }
            var password = presence.Descendants().FirstOrDefault(e => e.Name.LocalName == "password")?.Value;
            return password != portalRoom.VoipPassword;
        }

        // The presence of an occupant as another occupant sees it; the occupant itself gets 110.
        XElement PresenceOf(string roomJid, Occupant occupant, Connection viewer, string type, int? status)
        {
            var presence = new XElement(Client + "presence",
                new XAttribute("from", roomJid + "/" + occupant.Nick),
                new XAttribute("to", viewer.Jid));
            if (type != null)
            {
                presence.SetAttributeValue("type", type);
            }
            foreach (var element in occupant.Presence?.Elements() ?? Enumerable.Empty<XElement>())
            {
                if (element.Name.LocalName != "x")
                {
                    presence.Add(new XElement(element));
                }
            }
            var x = new XElement(MucUser + "x", new XElement(MucUser + "item",
                new XAttribute("affiliation", occupant.Affiliation),
                new XAttribute("role", type == "unavailable" ? "none" : occupant.Role),
                new XAttribute("jid", occupant.Connection.Jid)));
            if (occupant.Connection == viewer)
            {
                x.Add(new XElement(MucUser + "status", new XAttribute("code", "110")));
            }
            if (status != null)
            {
                x.Add(new XElement(MucUser + "status", new XAttribute("code", status.Value.ToString())));
            }
            presence.Add(x);
            return presence;
        }

        async Task HandleMessage(Connection connection, XElement message)
        {
            var to = message.Attribute("to")?.Value;
            if (connection.Jid == null || to == null || !to.Contains("@"))
            {
                return;
            }
            var roomJid = to.Split('/')[0];
            Occupant self;
            List<Occupant> receivers;
            lock (_rooms)
            {
                _rooms.TryGetValue(roomJid, out var room);
                self = room?.Occupants.FirstOrDefault(o => o.Connection == connection);
                var nick = to.Contains('/') ? to.Substring(to.IndexOf('/') + 1) : null;
                receivers = room == null ? new List<Occupant>()
                    : nick == null ? room.Occupants.ToList()
                    : room.Occupants.Where(o => o.Nick == nick).ToList();
            }
            if (self == null)
            {
                return;
            }
            foreach (var receiver in receivers)
            {
                var copy = new XElement(message);
                copy.SetAttributeValue("from", roomJid + "/" + self.Nick);
                copy.SetAttributeValue("to", receiver.Connection.Jid);
                await Send(receiver.Connection, copy);
            }
        }

        // Leaves one room, or every room when roomJid is null.
        async Task Leave(Connection connection, string roomJid)
        {
            var left = new List<(string Room, Occupant Self, List<Occupant> Others)>();
            lock (_rooms)
            {
                foreach (var pair in _rooms.Where(p => roomJid == null || string.Equals(p.Key, roomJid, StringComparison.OrdinalIgnoreCase)).ToList())
                {
                    var self = pair.Value.Occupants.FirstOrDefault(o => o.Connection == connection);
                    if (self == null)
                    {
                        continue;
                    }
                    pair.Value.Occupants.Remove(self);
                    if (pair.Value.Occupants.Count == 0)
                    {
                        _rooms.Remove(pair.Key);
                    }
                    left.Add((pair.Key, self, pair.Value.Occupants.ToList()));
                }
            }
            foreach (var (room, self, others) in left)
            {
                foreach (var other in others)
                {
                    await Send(other.Connection, PresenceOf(room, self, other.Connection, "unavailable", null));
                }
                await Send(connection, PresenceOf(room, self, connection, "unavailable", null));
            }
        }

        static XElement Result(XElement iq, XElement child = null)
        {
            var result = new XElement(Client + "iq", new XAttribute("type", "result"), new XAttribute("id", iq.Attribute("id")?.Value ?? ""));
            if (iq.Attribute("to") != null)
            {
                result.SetAttributeValue("from", iq.Attribute("to").Value);
            }
            if (child != null)
            {
                result.Add(child);
            }
            return result;
        }

        static XElement Error(XElement iq, string condition)
        {
            var result = Result(iq);
            result.SetAttributeValue("type", "error");
            result.Add(new XElement(Client + "error", new XAttribute("type", "cancel"), new XElement(Stanzas + condition)));
            return result;
        }

        static async Task<string> Receive(WebSocket socket, CancellationToken token)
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
                    return Encoding.UTF8.GetString(message.ToArray());
                }
            }
        }

        static async Task Send(Connection connection, XElement stanza)
        {
            var bytes = Encoding.UTF8.GetBytes(stanza.ToString(SaveOptions.DisableFormatting));
            await connection.SendLock.WaitAsync();
            try
            {
                if (connection.Socket.State == WebSocketState.Open)
                {
                    await connection.Socket.SendAsync(bytes, WebSocketMessageType.Text, true, CancellationToken.None);
                }
            }
            catch (Exception e) when (e is WebSocketException || e is OperationCanceledException || e is IOException)
            {
            }
            finally
            {
                connection.SendLock.Release();
            }
        }
    }
}
