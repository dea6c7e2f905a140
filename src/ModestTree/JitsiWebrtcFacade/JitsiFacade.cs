using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using ModestTree.Util;

namespace ModestTree.JitsiWebrtcFacade
{
    /// <summary>
    /// One voice room: connects the XMPP client, lets XmppJitsi run the conference requests and
    /// the join presence, hands every iq it receives to IqReceived and keeps the room's state
    /// (who we are, the room, audio and video mute, the others' nicknames). Mute changes go out as
    /// presence.
    /// </summary>
    public class JitsiFacade : IDisposable
    {
        readonly XmppJitsi _xmppJitsi;

        public JitsiFacade(AsyncProcessor asyncProcessor, WebrtcHandlerBase webrtcHandler, SdpParser parser)
        {
            _xmppJitsi = new XmppJitsi(this, asyncProcessor, webrtcHandler, parser);
            _xmppJitsi.ConnectionCompleted += OnJoined;
        }

        public JitsiSettings JitsiSettings { get; private set; }
        public XmppClient XmppClient { get; private set; }

        public string Server => JitsiSettings?.Server;
        public string MyJid => XmppClient?.MyJID;
        public string RoomName { get; private set; }
        public string UserNickname { get; private set; }
        public string AvatarUrl { get; set; }
        public string RoomPassword { get; private set; }
        public bool PasswordProtectedRoom => !string.IsNullOrEmpty(RoomPassword);
        public bool AudioMuted { get; private set; }
        public bool VideoMuted { get; private set; } = true;
        /// <summary>
        /// The nickname of each occupant of the room by its resource there, its endpoint id.
        /// </summary>
        public Dictionary<string, string> Nicknames { get; } = new Dictionary<string, string>();

        /// <summary>
        /// Every iq stanza, raised on the thread that received it.
        /// </summary>
        public event Action<XElement> IqReceived;
        /// <summary>
        /// Raised with the bound JID once the client has a resource.
        /// </summary>
        public event Action<object> ReceiveXmppBind;
        public event Action Joined;
        public event Action Left;

        /// <summary>
        /// Connects and joins the room; Joined is raised once the join presence is out. Throws when
        /// the server cannot be reached or refuses the sign-in.
        /// </summary>
        public async Task Join(JitsiSettings settings, string roomName, string nickname, string roomPassword, CancellationToken token = default(CancellationToken))
        {
            Leave();
            JitsiSettings = settings;
            RoomName = roomName;
            UserNickname = nickname;
            RoomPassword = roomPassword;

            var client = new XmppClient();
            client.StanzaReceived += OnStanzaReceived;
            client.Closed += () => Left?.Invoke();
            XmppClient = client;
            await client.Connect(settings.WebsocketUrl, settings.Server, null, null, token);

            ReceiveXmppBind?.Invoke(client.MyJID);
            _xmppJitsi.HandleXmppBinded();
        }

        public void SetAudioMuted(bool muted)
        {
            if (AudioMuted == muted)
            {
                return;
            }
            AudioMuted = muted;
            if (XmppClient != null && XmppClient.Binded)
            {
                XmppClient.Send(_xmppJitsi.GenerateXmppPresence(AudioMuted, VideoMuted));
            }
        }

        public void Leave()
        {
            if (XmppClient == null)
            {
                return;
            }
            if (XmppClient.Binded)
            {
                _xmppJitsi.SendExitPresence();
            }
            XmppClient.Dispose();
            XmppClient = null;
        }

        public void Dispose()
        {
            Leave();
        }

        /// <summary>
        /// The join presence always says unmuted, so a mute set before joining follows it.
        /// </summary>
        void OnJoined()
        {
            if (AudioMuted)
            {
                XmppClient?.Send(_xmppJitsi.GenerateXmppPresence(AudioMuted, VideoMuted));
            }
            Joined?.Invoke();
        }

        void OnStanzaReceived(XElement stanza)
        {
            if (stanza.Name.LocalName == "iq")
            {
                IqReceived?.Invoke(stanza);
            }
            var nick = stanza.Element((XNamespace)"http://jabber.org/protocol/nick" + "nick");
            if (stanza.Name.LocalName == "presence" && nick != null)
            {
                Nicknames[stanza.Attribute("from").Value.Split('/').Last()] = nick.Value;
            }
        }
    }
}
