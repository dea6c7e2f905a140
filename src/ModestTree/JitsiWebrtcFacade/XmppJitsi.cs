/*
 * Builds the XMPP stanzas a client needs to join a Jitsi conference room and sends them through
 * the facade's XMPP client. It also routes incoming iq stanzas. The join runs as a chain.
 * HandleXmppBinded sends session, service, disco and conference requests, and registers a one-shot
 * callback under the conference request's id in _iqIdDelegates. HandleXmppIq fires that callback
 * when the reply arrives, and the callback schedules AfterBinding, which sends the join presence,
 * waits half a second, opens the room to non-members and raises ConnectionCompleted. Jingle iq
 * from the bridge are acknowledged and passed as SDP to the WebRTC handler. The handler's answer
 * and ICE candidates come back through its events and are sent as Jingle session-accept and
 * transport-info stanzas.
 */
using System;
using System.Xml.Linq;
using ModestTree.Util;
using System.Threading.Tasks;
using System.Diagnostics;
using UnityEngine;

using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using System.Collections.Generic;
using UnityEngine.Networking;
using System.Xml.Serialization;
using System.Linq;

namespace ModestTree.JitsiWebrtcFacade
{
    /// <summary>
    /// Most members here return or send stanzas as compact strings, serialized with formatting
    /// disabled. XmppSend is the single point where anything leaves, and it needs the facade's
    /// XmppClient to be set.
    /// </summary>
    public class XmppJitsi
    {
        /// <summary>
        /// Source of every room, server, identity and client value used below. The properties that
        /// follow read through to it on each call, so stanzas always reflect the facade's current
        /// values rather than a snapshot taken at construction.
        /// </summary>
        private readonly JitsiFacade _jitsiFacade;

        public string RoomName {get{return _jitsiFacade.RoomName;}}
        public string Server {get{return _jitsiFacade.Server;}}
        public string SelfJitsiId {get{return _jitsiFacade.MyJid;}}
        public string UserNickname {get{return _jitsiFacade.UserNickname;}}
        public string AvatarUrl {get{return _jitsiFacade.AvatarUrl;}}


        public bool PasswordProtectedRoom {get{return _jitsiFacade.PasswordProtectedRoom;}}
        public string RoomPassword {get{return _jitsiFacade.RoomPassword;}}

        /// <summary>
        /// Derives the occupant nickname used as the resource of room JIDs. It takes the local part
        /// before '@'. If that part parses as a GUID, only the first dash-separated group is kept,
        /// so "3f2a1b4c-0d1e-4f20-8a3b-1c2d3e4f5a6b@host" gives "3f2a1b4c". Otherwise the whole
        /// local part is returned, so "user1@host/res" gives "user1". It throws while the facade
        /// has no JID yet, which makes every presence and query builder that calls it unusable
        /// before the XMPP client is connected.
        /// </summary>
        public string GetJIDFirstPart() {
            if(string.IsNullOrEmpty(SelfJitsiId)) throw Assert.CreateException("No JID available until XMPP client is connected.");
            
            Guid uuid;
            if(Guid.TryParse(SelfJitsiId.Split('@')[0], out uuid)) {
                return uuid.ToString().Split('-')[0] ;
            }
            else {
                return SelfJitsiId.Split('@')[0];
            }
        }

        private readonly AsyncProcessor _asyncProcessor;
        private readonly WebrtcHandlerBase _webrtcHandler;
        private readonly SdpParser _parser;

        /// <summary>
        /// The subscriptions made here are the only way incoming iq and the WebRTC handler's answer
        /// and candidates reach this class. All four dependencies must be non-null, because the
        /// first three are dereferenced during subscription or later sends.
        /// </summary>
        public XmppJitsi(
            JitsiFacade jitsiFacade,
            AsyncProcessor asyncProcessor,
            WebrtcHandlerBase webrtcHandler,
            SdpParser parser
        ) {
            _jitsiFacade = jitsiFacade;
            _asyncProcessor = asyncProcessor;
            _webrtcHandler = webrtcHandler;
            _parser = parser;
            _jitsiFacade.IqReceived += HandleXmppIq;
            _webrtcHandler.JingleSessionAcceptEvent += SendXmppJingleSessionAccept;
            _webrtcHandler.JingleTransportInfoEvent += SendXmppJingleTransportInfo;
        }

        #region moderator
        /// <summary>
        /// Asks the room, through the MUC admin namespace, to set the occupant with this nickname
        /// to role "none", which removes it from the room. The generated id is returned but not put
        /// into _iqIdDelegates, so HandleXmppIq ignores the server's reply.
        /// </summary>
        public string KickParticipant(string endpointId, string kickMessage) {
            string requestId = Guid.NewGuid().ToString();
            XNamespace clientNs = "jabber:client";
            XNamespace adminNs = "http://jabber.org/protocol/muc#admin";
            // Each element here and below also gets an explicit xmlns attribute equal to its own
            // namespace. LINQ to XML accepts this only while the two match, so changing one
            // without the other makes serialization throw.
            string kickRequest = new XElement(clientNs + "iq",
                new XAttribute("id", requestId),
                new XAttribute("to", RoomName + "@conference." + Server),
                new XAttribute("type", "set"),
                new XAttribute("xmlns", "jabber:client"),
                new XElement(adminNs + "query",
                    new XAttribute("xmlns", "http://jabber.org/protocol/muc#admin"),
                    new XElement(adminNs + "item",
                        new XAttribute("nick", endpointId),
                        new XAttribute("role", "none"),
                        new XElement(adminNs + "reason", kickMessage)
                    )
                )
            ).ToString(SaveOptions.DisableFormatting);

            XmppSend(kickRequest);

            return requestId;
        }

        /// <summary>
        /// Same MUC admin request shape as the kick, but it sets affiliation "owner" for the
        /// nickname instead of removing the occupant. The reason text goes in the item's reason
        /// child.
        /// </summary>
        public string GrantModerator(string endpointId, string message) {
            var requestId = Guid.NewGuid().ToString();
            var request = new XElement((XNamespace)"jabber:client" + "iq");
            request.Add(new XAttribute("id", requestId));
            request.Add(new XAttribute("to", RoomName + "@conference." + Server));
            request.Add(new XAttribute("type", "set"));
            request.Add(new XAttribute("xmlns", "jabber:client"));
            var query = new XElement((XNamespace)"http://jabber.org/protocol/muc#admin" + "query");
            request.Add(query);
            query.Add(new XAttribute("xmlns", "http://jabber.org/protocol/muc#admin"));
            var item = new XElement((XNamespace)"http://jabber.org/protocol/muc#admin" + "item");
            query.Add(item);
            item.Add(new XAttribute("affiliation", "owner"));
            item.Add(new XAttribute("nick", endpointId));
            var reason = new XElement((XNamespace)"http://jabber.org/protocol/muc#admin" + "reason");
            item.Add(reason);
            reason.Add(message);
            var iqStr = request.ToString(SaveOptions.DisableFormatting);
            XmppSend(iqStr);
            return requestId;
        }

        /// <summary>
        /// A null XmppClient makes this a silent no-op. Stanzas built before connection, or after
        /// disconnection, are dropped without an error.
        /// </summary>
        private void XmppSend(string xml) {
            _jitsiFacade.XmppClient?.Send(xml);
        }

        #endregion

        /// <summary>
        /// Addressed to the room's "focus" occupant rather than the room itself. The jid attribute
        /// names the target occupant's full room JID, and the element value "true" asks for its
        /// video to be muted. No method here sends "false".
        /// </summary>
        public string HideParticipant(string endpointId) {
            var requestId = Guid.NewGuid().ToString();
            var request = new XElement((XNamespace)"jabber:client" + "iq");
            request.Add(new XAttribute("id", requestId));
            request.Add(new XAttribute("to", RoomName + "@conference." + Server + "/focus"));
            request.Add(new XAttribute("type", "set"));
            request.Add(new XAttribute("xmlns", "jabber:client"));
            var mute = new XElement((XNamespace)"http://jitsi.org/jitmeet/video" + "mute");
            request.Add(mute);
            mute.Add(new XAttribute("jid", RoomName + "@conference." + Server + "/" + endpointId));
            mute.Add(new XAttribute("xmlns", "http://jitsi.org/jitmeet/video"));
            mute.Add("true");
            var iqStr = request.ToString(SaveOptions.DisableFormatting);
            XmppSend(iqStr);
            return requestId;
        }

        /// <summary>
        /// Audio counterpart of HideParticipant, identical apart from the jitmeet audio namespace
        /// on the mute element.
        /// </summary>
        public string MuteParticipant(string endpointId) {
            var requestId = Guid.NewGuid().ToString();
            var request = new XElement((XNamespace)"jabber:client" + "iq");
            request.Add(new XAttribute("id", requestId));
            request.Add(new XAttribute("to", RoomName + "@conference." + Server + "/focus"));
            request.Add(new XAttribute("type", "set"));
            request.Add(new XAttribute("xmlns", "jabber:client"));
            var mute = new XElement((XNamespace)"http://jitsi.org/jitmeet/audio" + "mute");
            request.Add(mute);
            mute.Add(new XAttribute("jid", RoomName + "@conference." + Server + "/" + endpointId));
            mute.Add(new XAttribute("xmlns", "http://jitsi.org/jitmeet/audio"));
            mute.Add("true");
            var iqStr = request.ToString(SaveOptions.DisableFormatting);
            XmppSend(iqStr);
            return requestId;
        }

        /// <summary>
        /// This is in response to incoming Iq
        /// </summary>
        public void SendXmppIqAck(XElement iqIn) {
            // The reply copies the incoming namespace declaration so the result lands in the same
            // stream namespace as the request. Missing attributes become empty strings instead of
            // being omitted.
            var xmlns = iqIn.Attribute("xmlns")?.Value;

            var iqResponse = new XElement((XNamespace)xmlns + "iq");

            // from and to are swapped and the id is kept, so the sender can match this empty
            // "result" to its request.
            iqResponse.Add(new XAttribute("from", iqIn.Attribute("to")?.Value??""));
            iqResponse.Add(new XAttribute("to", iqIn.Attribute("from")?.Value??""));
            iqResponse.Add(new XAttribute("xmlns", iqIn.Attribute("xmlns")?.Value??""));
            iqResponse.Add(new XAttribute("id", iqIn.Attribute("id")?.Value??""));
            iqResponse.Add(new XAttribute("type", "result"));

            var iqString = iqResponse.ToString(SaveOptions.DisableFormatting);
            XmppSend(iqString);
        }

        /// <summary>
        /// Leaves the room by sending presence type "unavailable" to our own occupant JID. The room
        /// and server are URL-escaped, and the resource comes from GetJIDFirstPart, so this needs a
        /// JID just like the join.
        /// </summary>
        public void SendExitPresence() {
            var request = new XElement("presence");
            request.Add(new XAttribute("type", "unavailable"));
            request.Add(new XAttribute("from", SelfJitsiId));

            var escapedRoomName = UnityWebRequest.EscapeURL(RoomName);
            var escapedServer = UnityWebRequest.EscapeURL(Server);
            request.Add(new XAttribute("to", escapedRoomName + "@conference." + escapedServer + "/" + GetJIDFirstPart()));

            XmppSend(request.ToString(SaveOptions.DisableFormatting));
        }


        /// <summary>
        /// External service discovery request to the server itself. The id carries a ":sendIQ"
        /// suffix after the GUID and is not registered in _iqIdDelegates, so the reply is not acted
        /// on here.
        /// </summary>
        public string GenerateXmppServicesRequest() {

            var sendIq = new XElement((XNamespace)"jabber:client" + "iq");
            sendIq.Add(new XAttribute("xmlns", "jabber:client"));
            sendIq.Add(new XAttribute("type", "get"));
            sendIq.Add(new XAttribute("id", Guid.NewGuid().ToString() + ":sendIQ"));
            sendIq.Add(new XAttribute("to", Server));
            var services = new XElement((XNamespace)"urn:xmpp:extdisco:1" + "services");
            services.Add(new XAttribute("xmlns","urn:xmpp:extdisco:1"));
            sendIq.Add(services);

            return sendIq.ToString(SaveOptions.DisableFormatting);
        }

        /// <summary>
        /// disco#info query sent to the server, with our room occupant JID as from. The room name
        /// is lowercased as in the conference request and join presence, so all of them refer to
        /// the same room JID.
        /// </summary>
        public string GenerateXmppQueryRequest(  ) {
            var query = new XElement((XNamespace)"jabber:client" + "iq");
            query.Add(new XAttribute("type", "get"));
            query.Add(new XAttribute("id", Guid.NewGuid().ToString() + ":sendIQ"));
            var escapedRoomName = UnityWebRequest.EscapeURL(RoomName);
            var escapedServer = UnityWebRequest.EscapeURL(Server);
            query.Add(new XAttribute("from",  escapedRoomName.ToLower() + "@conference." + escapedServer + "/" + GetJIDFirstPart()));
            query.Add(new XAttribute("to", escapedServer));
            query.Add(new XAttribute("xmlns", "jabber:client"));
            var discoInfoQuery = new XElement((XNamespace)"http://jabber.org/protocol/disco#info"+ "query");
            discoInfoQuery.Add(new XAttribute("xmlns", "http://jabber.org/protocol/disco#info"));
            query.Add(discoInfoQuery);
            return query.ToString(SaveOptions.DisableFormatting);
        }

        /// <summary>
        /// Asks the "focus." component of the server to set up the conference for the room. Its
        /// reply is what HandleXmppBinded waits for before joining. machine-uid is a fresh GUID on
        /// every call, so repeated requests do not share one.
        /// </summary>
        public string GenerateXmppConferenceRequest() {

            var sendIq = new XElement((XNamespace)"jabber:client" + "iq");
            sendIq.Add(new XAttribute("type", "set"));
            sendIq.Add(new XAttribute("id", Guid.NewGuid().ToString() + ":sendIQ"));
            var escapedServer = UnityWebRequest.EscapeURL(Server);
            sendIq.Add(new XAttribute("to", "focus." + escapedServer));
            sendIq.Add(new XAttribute("xmlns", "jabber:client"));
            XNamespace ns = "http://jitsi.org/protocol/focus";
            var conference = new XElement(ns + "conference");
            conference.Add(new XAttribute("machine-uid", Guid.NewGuid().ToString() ?? ""));
            var escapedRoomName = UnityWebRequest.EscapeURL(RoomName);
            conference.Add(new XAttribute("room", escapedRoomName.ToLower() + "@conference." + escapedServer));
            conference.Add(new XAttribute("xmlns", "http://jitsi.org/protocol/focus"));
            // Sends the disableRtx property with value "false", which leaves retransmission
            // enabled.
            var disableRtxProperty = new XElement(ns + "property");
            disableRtxProperty.Add(new XAttribute("name", "disableRtx"));
            disableRtxProperty.Add(new XAttribute("value", "false"));
            conference.Add(disableRtxProperty);
            sendIq.Add(conference);

            return sendIq.ToString(SaveOptions.DisableFormatting);
        }

        public string GenerateXmppJoinPresence(bool videoMuted)
        {

            var presence = new XElement((XNamespace)"jabber:client" + "presence");
            presence.Add(new XAttribute("from", SelfJitsiId));

            var escapedRoomName = UnityWebRequest.EscapeURL(RoomName);
            var escapedServer = UnityWebRequest.EscapeURL(Server);

            presence.Add(new XAttribute("to", escapedRoomName.ToLower() + "@conference." + escapedServer.ToLower() + "/" + GetJIDFirstPart().ToLower()));
            presence.Add(new XAttribute("xmlns", "jabber:client"));

            var nick = new XElement((XNamespace)"http://jabber.org/protocol/nick" + "nick");
            nick.Add(new XAttribute("xmlns", "http://jabber.org/protocol/nick"));
            nick.Add(UserNickname);
            presence.Add(nick);

            var audioMuted = new XElement((XNamespace)"http://jitsi.org/jitmeet/audio" + "audiomuted");
            audioMuted.Add(new XAttribute("xmlns", "http://jitsi.org/jitmeet/audio"));
            audioMuted.Add("false");
            presence.Add(audioMuted);

            XElement videoType = new XElement((XNamespace)"http://jitsi.org/jitmeet/video" + "videoType");
            videoType.Add(new XAttribute("xmlns", "http://jitsi.org/jitmeet/video"));
            videoType.Add("camera");
            presence.Add(videoType);

            var videoMute = new XElement((XNamespace)"http://jitsi.org/jitmeet/video" + "videomuted");
            videoMute.Add(new XAttribute("xmlns", "http://jitsi.org/jitmeet/video"));
            videoMute.Add(videoMuted?"true":"false");
            presence.Add(videoMute);

            // avatar-url is added only when the facade has a non-empty URL, so an empty string and
            // null both leave it out.
            if (!string.IsNullOrEmpty(AvatarUrl)) {
                var avatarUrl = new XElement("avatar-url");
                avatarUrl.Add(AvatarUrl);
                presence.Add(avatarUrl);
            }

            // The MUC "x" child marks this presence as a room join. It is always present, but the
            // password goes inside it only when the facade says the room is protected.
            var muc = new XElement((XNamespace)"http://jabber.org/protocol/muc" + "x");
            muc.Add(new XAttribute("xmlns", "http://jabber.org/protocol/muc"));
            if (PasswordProtectedRoom)
            {
                var password = new XElement((XNamespace)"http://jabber.org/protocol/muc" + "password");
                password.Add(RoomPassword);
                muc.Add(password);
            }
            presence.Add(muc);

            return presence.ToString(SaveOptions.DisableFormatting);
        }

        /// <summary>
        /// XMPP ping to the server with a fresh id. It is only built here, and the caller decides
        /// when to send it.
        /// </summary>
        public string GenerateXmppPing() {
            XNamespace ns = "jabber:client";
            XNamespace ping_ns = "urn:xmpp:ping";
            var iq = new XElement(ns+ "iq");
            iq.Add(new XAttribute("type","get"));
            iq.Add(new XAttribute("to", Server));
            iq.Add(new XAttribute("id", Guid.NewGuid().ToString()??""));
            iq.Add(new XAttribute("xmlns", "jabber:client"));
            var ping = new XElement(ping_ns + "ping");
            iq.Add(ping);
            ping.Add(new XAttribute("xmlns", "urn:xmpp:ping"));
            return iq.ToString(SaveOptions.DisableFormatting);
        }



        /// <summary>
        /// Status update for an occupant already in the room. It has the same addressing and nick
        /// as the join presence, but no MUC "x" element, avatar or video type, and it sets both
        /// mute flags from the arguments.
        /// </summary>
        public string GenerateXmppPresence(bool audioMuted, bool videoMuted) {

            var presence = new XElement((XNamespace)"jabber:client" + "presence");
            presence.Add(new XAttribute("from", SelfJitsiId));

            var escapedRoomName = UnityWebRequest.EscapeURL(RoomName);
            var escapedServer = UnityWebRequest.EscapeURL(Server);

            presence.Add(new XAttribute("to", escapedRoomName.ToLower() + "@conference." + escapedServer.ToLower() + "/" + GetJIDFirstPart().ToLower()));
            presence.Add(new XAttribute("xmlns", "jabber:client"));

            var nick = new XElement((XNamespace)"http://jabber.org/protocol/nick" + "nick");
            nick.Add(new XAttribute("xmlns", "http://jabber.org/protocol/nick"));
            nick.Add(UserNickname);
            presence.Add(nick);

            var videoMute = new XElement((XNamespace)"http://jitsi.org/jitmeet/video" + "videomuted");
            videoMute.Add(new XAttribute("xmlns", "http://jitsi.org/jitmeet/video"));
            videoMute.Add(videoMuted?"true":"false");
            presence.Add(videoMute);

            var audioMute = new XElement((XNamespace)"http://jitsi.org/jitmeet/audio" + "audiomuted");
            audioMute.Add(new XAttribute("xmlns", "http://jitsi.org/jitmeet/audio"));
            audioMute.Add(audioMuted?"true":"false");
            presence.Add(audioMute);

            return presence.ToString(SaveOptions.DisableFormatting);
        }

        /// <summary>
        /// Parses the stanza string and returns its id, or null when the root has no id attribute.
        /// Malformed XML makes XElement.Parse throw.
        /// </summary>
        public string GetIqId(string iqxml) {
            var element = XElement.Parse(iqxml);
            return element.Attribute("id")?.Value;
        }


        /// <summary>
        /// Room owner configuration form of type "submit". It has the mandatory FORM_TYPE field
        /// first, then muc#roomconfig_membersonly set to "false", so later participants are not
        /// blocked by a members-only room. It only has effect once we are owner, which is why
        /// AfterBinding sends it after joining.
        /// </summary>
        public string GenerateNotMembersOnlyRequest() {
            var request = new XElement((XNamespace)"jabber:client" + "iq");
            request.Add(new XAttribute("id", Guid.NewGuid().ToString()??""));
            request.Add(new XAttribute("to", RoomName + "@conference." + Server));
            request.Add(new XAttribute("type", "set"));
            request.Add(new XAttribute("xmlns", "jabber:client"));
            var query = new XElement((XNamespace)"http://jabber.org/protocol/muc#owner" + "query");
            request.Add(query);
            query.Add(new XAttribute("xmlns","http://jabber.org/protocol/muc#owner" ));

            XNamespace datans = "jabber:x:data";
            var x = new XElement(datans + "x");
            query.Add(x);
            x.Add(new XAttribute("type", "submit"));
            x.Add(new XAttribute("xmlns", "jabber:x:data"));

            var field = new XElement(datans + "field");
            x.Add(field);
            field.Add(new XAttribute("var", "FORM_TYPE"));
            var v1 = new XElement(datans + "value");
            field.Add(v1);
            v1.Add("http://jabber.org/protocol/muc#roomconfig");

            var field2 = new XElement(datans + "field");
            x.Add(field2);
            field2.Add(new XAttribute("var", "muc#roomconfig_membersonly"));
            var value = new XElement(datans + "value");
            field2.Add(value);
            value.Add("false");
            return request.ToString(SaveOptions.DisableFormatting);
        }

        /// <summary>
        /// Session establishment iq. It has no "to", so the server handles it, and HandleXmppBinded
        /// sends it first.
        /// </summary>
        public string GenerateXmppSessionRequest( ) {
            var request = new XElement((XNamespace)"jabber:client" + "iq");
            request.Add(new XAttribute("id", Guid.NewGuid().ToString()??""));
            request.Add(new XAttribute("type", "set"));
            request.Add(new XAttribute("xmlns", "jabber:client"));
            var session = new XElement((XNamespace)"urn:ietf:params:xml:ns:xmpp-session" + "session");
            session.Add(new XAttribute("xmlns", "urn:ietf:params:xml:ns:xmpp-session"));
            request.Add(session);
            return request.ToString(SaveOptions.DisableFormatting);
        }


        /// <summary>
        /// Rejects an incoming Jingle offer with session-terminate, reason unsupported-applications
        /// and the text "P2P not supported". from and to are swapped, and initiator is set to the
        /// offer's sender. The iq's first child node must be an element with a "sid" attribute, or
        /// reading the sid throws NullReferenceException.
        /// </summary>
        public void TerminatePeerToPeerXmppSession(XElement iq) {

            XElement originalJingle = iq.FirstNode as XElement;
            var outgoingIq = new XElement((XNamespace)"jabber:client" + "iq");
            outgoingIq.Add(new XAttribute("type", "set"));
            outgoingIq.Add(new XAttribute("to", iq.Attribute("from")?.Value??""));
            outgoingIq.Add(new XAttribute("from", iq.Attribute("to")?.Value??""));
            outgoingIq.Add(new XAttribute("id", Guid.NewGuid().ToString()??""));
            outgoingIq.Add(new XAttribute("xmlns", "jabber:client"));
            XNamespace jns = "urn:xmpp:jingle:1";
            var jingle = new XElement(jns + "jingle");
            jingle.Add(new XAttribute("initiator", iq.Attribute("from")?.Value??""));
            jingle.Add(new XAttribute("sid", originalJingle.Attribute("sid").Value??""));
            jingle.Add(new XAttribute("action", "session-terminate"));
            jingle.Add(new XAttribute("xmlns", "urn:xmpp:jingle:1"));
            var reason = new XElement(jns + "reason");
            var unsupportedApplications = new XElement(jns + "unsupported-applications");
            reason.Add(unsupportedApplications);
            var text = new XElement(jns + "text");
            text.Add("P2P not supported");
            reason.Add(text);
            jingle.Add(reason);
            outgoingIq.Add(jingle);
            var iqStr = outgoingIq.ToString(SaveOptions.DisableFormatting);

            XmppSend(iqStr);
        }

        public void RespondToXmppQuery(XElement iq) {
            // The query is assumed to be the iq's first node and to be an element. Anything else
            // (for example leading whitespace text) gives null and a NullReferenceException on the
            // next line.
            var child = iq.FirstNode as XElement;

            // Only a bare, content-free disco#info query is answered. Queries with content, or in
            // any other namespace, return without a reply.
            if (!child.IsEmpty) {

                return;

            }

            if (child.Attribute("xmlns")?.Value != "http://jabber.org/protocol/disco#info") {
                return;
            }

            var outgoingIq = new XElement((XNamespace)"jabber:client" + "iq");
            outgoingIq.Add(new XAttribute("xmlns", "jabber:client" ));
            outgoingIq.Add(new XAttribute("from", iq.Attribute("to")?.Value??""));
            outgoingIq.Add(new XAttribute("to", iq.Attribute("from")?.Value??""));
            outgoingIq.Add(new XAttribute("id", iq.Attribute("id")?.Value??""));
            outgoingIq.Add(new XAttribute("type", "result"));
            XNamespace disco = "http://jabber.org/protocol/disco#info";
            var query = new XElement(disco + "query");
            outgoingIq.Add(query);
            query.Add(new XAttribute("xmlns", "http://jabber.org/protocol/disco#info"));
            // The features this client advertises in its disco#info result. The querying party
            // learns from this list which Jingle transports, DTLS, RTP audio/video and RTP options
            // the client supports, so entries should match what the WebRTC handler can actually
            // negotiate.
            var features = new List<string>(new []{
                "urn:ietf:rfc:4588",
    "urn:ietf:rfc:5761",
    "urn:ietf:rfc:5888",
    "urn:xmpp:jingle:1",
    "urn:xmpp:jingle:apps:dtls:0",
    "urn:xmpp:jingle:apps:rtp:1",
    "urn:xmpp:jingle:apps:rtp:audio",
    "urn:xmpp:jingle:apps:rtp:video",
    "urn:xmpp:jingle:transports:dtls-sctp:1",
    "urn:xmpp:jingle:transports:ice-udp:1",
    "urn:xmpp:rayo:client:1"});

            foreach (var item in features)
            {
                var feature = new XElement(disco + "feature");
                feature.Add(new XAttribute("var", item));
                query.Add(feature);
            }

            var iqStr = outgoingIq.ToString(SaveOptions.DisableFormatting);
            XmppSend(iqStr);
        }

        #region Conference Bridge
        

        /// <summary>
        /// Convenience method to handle all required XMPP conference messages at once.
        /// This gets called after the outgoing connection is complete.
        /// </summary>
        public void HandleXmppBinded() {
            // Sent in this order: session first, then service discovery and disco#info, and last
            // the conference request, whose reply drives the rest of the join.
            XmppSend(GenerateXmppSessionRequest());                        
            XmppSend(GenerateXmppServicesRequest());
            XmppSend(GenerateXmppQueryRequest());

            var conferenceIq = GenerateXmppConferenceRequest();
            // The callback is stored before the request goes out, so a reply that arrives
            // immediately still finds its entry. It ignores the reply's content: any iq with this
            // id, including an error, starts AfterBinding.
            var conferenceIqId = GetIqId(conferenceIq);
            // when we get an iq back from the request we just sent,
            _iqIdDelegates[conferenceIqId] = (string s) => {
                // we send a presence,
                _asyncProcessor.Process(AfterBinding());
            };
            XmppSend(conferenceIq);
        }

        /// <summary>
        /// Runs some time after the conference reply, so it first checks that the client still
        /// exists and is still bound, and logs and stops if not. Otherwise the join presence goes
        /// out, then the members-only change, then ConnectionCompleted, in that order.
        /// </summary>
        async Task AfterBinding()
        {
            if (_jitsiFacade.XmppClient == null)
            {
                ModestTree.Log.Info("XmppJitsi - HandleXmppBinded - XmppClient == null, bailing");
                return;
            }
            if (!_jitsiFacade.XmppClient.Binded)
            {
                ModestTree.Log.Info("XmppJitsi - HandleXmppBinded - Binded is false. bailing.");
                return;
            }

            ModestTree.Log.Info("XmppJitsi - HandleXmppBinded - sending join presence.");
            var joinPresence = GenerateXmppJoinPresence(_jitsiFacade.VideoMuted);
            XmppSend(joinPresence);
            ModestTree.Log.Info("XmppJitsi - HandleXmppBinded - sent join presence. waiting .5s");
            // ProcessAsync is given a predicate that becomes true half a second after the join
            // presence was sent. The members-only request is built and sent only after that await
            // completes, giving the join time to take effect first.
            DateTime endTime = DateTime.Now.AddSeconds(.5);
            await _asyncProcessor.ProcessAsync(() => {
                return DateTime.Now > endTime;
            });
            ModestTree.Log.Info("XmppJitsi - HandleXmppBinded - sending members only = false.");
            var notMembersOnly = GenerateNotMembersOnlyRequest();
            XmppSend(notMembersOnly);
            ModestTree.Log.Info("XmppJitsi - HandleXmppBinded - triggering connection completed.");
            ConnectionCompleted?.Invoke();

        }

        /// <summary>
        /// Raised once at the end of each successful AfterBinding run. It is a public field, so any
        /// caller can assign or replace the whole delegate, not only add handlers.
        /// </summary>
        public Action ConnectionCompleted;

        /// <summary>
        /// The conference's Jingle offer and transport info go to the WebRTC handler and are
        /// acknowledged; of the other iq, only replies whose id was registered in _iqIdDelegates are
        /// handled.
        /// </summary>
        public void HandleXmppIq(XElement element) {
            // Only a jingle element directly under the iq counts. Jingle iq are handled before,
            // and separately from, the id lookup.
            var jingle = element.Element((XNamespace)"urn:xmpp:jingle:1" + "jingle");
            if (jingle != null) {
                HandleXmppJingle(element, jingle);
                return;
            }
            // The element is serialized and then reparsed by GetIqId. The callbacks in
            // _iqIdDelegates receive this serialized string, not the XElement.
            string inStr = element.ToString(SaveOptions.DisableFormatting);

            var iqId = GetIqId(inStr);

            if (!_iqIdDelegates.ContainsKey(iqId)) {
                return;
            }
            // The callback runs before its entry is removed, so each registered id fires at most
            // once. If the callback throws, the entry stays in the dictionary.
            _iqIdDelegates[iqId](inStr);
            _iqIdDelegates.Remove(iqId);


        }

        void HandleXmppJingle(XElement iq, XElement jingle) {
            // Every Jingle iq is acknowledged with an empty result first, whatever its action.
            // Actions other than session-initiate and transport-info get only this
            // acknowledgement.
            SendXmppIqAck(iq);
            var action = jingle.Attribute("action")?.Value;
            if (action == "session-initiate") {
                // The sources' owners name the endpoint that each remote track comes from.
                foreach (var owner in _parser.JingleToOwners(iq)) {
                    _webrtcHandler.TrackIdToEndpointId[owner.Key] = owner.Value;
                }
                // bridge-session is optional. When it is absent, the handler receives a null id,
                // and SendXmppJingleSessionAccept then omits the element from the answer.
                var bridgeSession = jingle.Element((XNamespace)"http://jitsi.org/protocol/focus" + "bridge-session");
                // The offer is converted to SDP. from is the remote (offering) JID, to is ours,
                // and sid identifies the Jingle session that the accept and transport-info must
                // echo back.
                _webrtcHandler.HandleXmppJingleSessionInitiate(_parser.JingleToSdp(iq).Sdp, iq.Attribute("from")?.Value, iq.Attribute("to")?.Value,
                    jingle.Attribute("sid")?.Value, bridgeSession?.Attribute("id")?.Value);
            }
            else if (action == "transport-info") {
                // A transport-info iq is converted to SDP only to pull out its candidate lines,
                // which are handed to the handler without the rest of the description.
                _webrtcHandler.HandleXmppJingleTransportInfo(_parser.GetSdpCandidates(_parser.JingleToSdp(iq).Sdp));
            }
        }

        /// <summary>
        /// Turns the handler's SDP answer into a session-accept. initiator is the remote JID and
        /// responder is ours, and null values become empty attributes rather than missing ones.
        /// </summary>
        void SendXmppJingleSessionAccept(WebrtcHandlerBase.JingleSessionAcceptParameters accept) {
            XNamespace jns = "urn:xmpp:jingle:1";
            var jingle = new XElement(jns + "jingle", new XAttribute("action", "session-accept"), new XAttribute("initiator", accept.RemoteJingleId ?? ""),
                new XAttribute("responder", accept.LocalJingleId ?? ""), new XAttribute("sid", accept.SessionId ?? ""));
            // The answer's group and contents, one per media name; "sid" is the SDP's own.
            foreach (var part in _parser.SdpToJingle(accept.sdp, "responder").Where(p => p.Key != "sid" && p.Value != "")) {
                // Each remaining value is an XML fragment produced by the parser. XElement.Parse
                // throws if a fragment is not well-formed, and then nothing is sent.
                jingle.Add(XElement.Parse(part.Value));
            }
            // The bridge-session id received with the offer is echoed back unchanged, so the
            // answer refers to the same bridge session.
            if (accept.bridgeSessionId != null) {
                jingle.Add(new XElement((XNamespace)"http://jitsi.org/protocol/focus" + "bridge-session", new XAttribute("id", accept.bridgeSessionId)));
            }
            XmppSendJingle(accept.RemoteJingleId, jingle);
        }

        /// <summary>
        /// Sends one local ICE candidate per call, wrapped in a transport that carries the ICE
        /// ufrag and password and the DTLS fingerprint with its hash type and setup role.
        /// </summary>
        void SendXmppJingleTransportInfo(WebrtcHandlerBase.JingleTransportInfo info) {
            XNamespace jns = "urn:xmpp:jingle:1";
            XNamespace iceUdp = "urn:xmpp:jingle:transports:ice-udp:1";
            var candidate = new XElement(iceUdp + "candidate");
            // CandidateToXml fills the candidate element's attributes from the SDP candidate line
            // in place, before the transport element takes it as a child.
            _parser.CandidateToXml(candidate, info.CandidateSdp);
            var transport = new XElement(iceUdp + "transport", new XAttribute("ufrag", info.Ufrag), new XAttribute("pwd", info.Pwd),
                new XElement((XNamespace)"urn:xmpp:jingle:apps:dtls:0" + "fingerprint", new XAttribute("hash", info.Fingerprint.keyType),
                    new XAttribute("setup", info.Fingerprint.setup), info.Fingerprint.fingerprint), candidate);
            // One bundled transport: it is sent with the first content of the offer, the audio.
            XmppSendJingle(info.RemoteJingleId, new XElement(jns + "jingle", new XAttribute("action", "transport-info"), new XAttribute("initiator", info.RemoteJingleId ?? ""),
                new XAttribute("sid", info.SessionId ?? ""), new XElement(jns + "content", new XAttribute("creator", "initiator"), new XAttribute("name", "audio"), transport)));
        }

        /// <summary>
        /// Wraps a Jingle element in an iq "set" with a fresh id. The id is not registered in
        /// _iqIdDelegates, so the peer's acknowledgement is ignored by HandleXmppIq.
        /// </summary>
        void XmppSendJingle(string to, XElement jingle) {
            XmppSend(new XElement((XNamespace)"jabber:client" + "iq", new XAttribute("type", "set"), new XAttribute("to", to ?? ""),
                new XAttribute("id", Guid.NewGuid().ToString()), jingle).ToString(SaveOptions.DisableFormatting));
        }

        /// <summary>
        /// With the Conditional attribute, calls to this method, including evaluation of their
        /// arguments, are compiled only when the WEBRTCDEBUG symbol is defined.
        /// </summary>
        [Conditional("WEBRTCDEBUG")]
        void XmppLog(string log, LogLevel level = LogLevel.Debug) {
            LogUtil.WriteLogOnUnityThread("Xmpp", log, level);
        }

        #endregion


        /// <summary>
        /// Maps the id of an outgoing iq to a one-shot callback that receives the reply serialized
        /// as a string. HandleXmppBinded adds entries, and HandleXmppIq runs and then removes them.
        /// </summary>
        readonly Dictionary<string, Action<string>> _iqIdDelegates = new Dictionary<string, Action<string>>();


    }
}
