using System;

namespace ModestTree.JitsiWebrtcFacade
{
    /// <summary>
    /// Where the voice server is: Server is the XMPP domain (the conference rooms are
    /// "conference.Server", the focus "focus.Server") and WebsocketUrl the XMPP WebSocket on it.
    /// </summary>
    public class JitsiSettings
    {
        public string Server;
        public Uri WebsocketUrl;

        /// <summary>
        /// The server's XMPP WebSocket, at /xmpp-websocket; port 443 is taken as a secure one.
        /// </summary>
        public static JitsiSettings Create(string host, int port)
        {
            return new JitsiSettings
            {
                Server = host,
                WebsocketUrl = new UriBuilder(port == 443 ? "wss" : "ws", host, port, "xmpp-websocket").Uri,
            };
        }
    }
}
