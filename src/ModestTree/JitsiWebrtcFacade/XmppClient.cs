/*
 * Connect must finish before Send is used. It runs the handshake strictly as request and answer,
 * reading the reply after each send, and only then starts ReceiveLoop, which owns every later read
 * of the socket. Sends made through Send are chained on one task, so only one socket send runs at
 * a time. Dispose queues the framing close and waits briefly, then cancels the token shared by the
 * loop and the queued sends and disposes the socket.
 */
using System;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace ModestTree.JitsiWebrtcFacade
{
    /// <summary>
    /// XMPP over a WebSocket ("xmpp" subprotocol, one stanza a frame): opens the stream, signs in
    /// (SASL ANONYMOUS, or PLAIN when a user name is given), binds a resource and then hands every
    /// stanza it receives to StanzaReceived, on the receiving thread. Send keeps the order of the
    /// calls.
    /// </summary>
    public class XmppClient : IDisposable
    {
        static readonly XNamespace Framing = "urn:ietf:params:xml:ns:xmpp-framing";
        static readonly XNamespace Sasl = "urn:ietf:params:xml:ns:xmpp-sasl";
        static readonly XNamespace Bind = "urn:ietf:params:xml:ns:xmpp-bind";
        static readonly XNamespace Client = "jabber:client";

        readonly ClientWebSocket _socket = new ClientWebSocket();
        readonly CancellationTokenSource _closing = new CancellationTokenSource();
        readonly object _sendLock = new object();
        Task _sending = Task.CompletedTask;

        public string MyJID { get; private set; }
        public bool Binded { get; private set; }

        public event Action<XElement> StanzaReceived;
        /// <summary>
        /// Raised once when the stream ends after it was bound, by either side or by a failure.
        /// </summary>
        public event Action Closed;

        public async Task Connect(Uri url, string domain, string userName, string password, CancellationToken token)
        {
            _socket.Options.AddSubProtocol("xmpp");
            await _socket.ConnectAsync(url, token);

            await OpenStream(domain, token);
            var mechanism = string.IsNullOrEmpty(userName) ? "ANONYMOUS" : "PLAIN";
            var auth = new XElement(Sasl + "auth", new XAttribute("mechanism", mechanism));
            if (mechanism == "PLAIN")
            {
                // SASL PLAIN takes an empty authorization identity, the user name and the
                // password, each preceded by a NUL byte, encoded as UTF-8 and then as Base64.
                auth.Value = Convert.ToBase64String(Encoding.UTF8.GetBytes("\0" + userName + "\0" + password));
            }
            await SendAsync(auth.ToString(SaveOptions.DisableFormatting), token);
            var authResult = await ReceiveStanza(token);
            if (authResult?.Name != Sasl + "success")
            {
                throw new IOException("The voice server refused the sign-in: " + authResult);
            }

            // After a successful sign-in, XMPP restarts the stream, so it is opened again before
            // binding.
            await OpenStream(domain, token);
            await SendAsync(new XElement(Client + "iq", new XAttribute("type", "set"), new XAttribute("id", Guid.NewGuid().ToString()),
                new XElement(Bind + "bind")).ToString(SaveOptions.DisableFormatting), token);
            var bindResult = await ReceiveStanza(token);
            // The JID the server assigned comes from the bind element inside the iq reply.
            var jid = bindResult?.Element(Bind + "bind")?.Element(Bind + "jid")?.Value;
            if (bindResult?.Attribute("type")?.Value != "result" || jid == null)
            {
                throw new IOException("The voice server did not bind a resource: " + bindResult);
            }
            MyJID = jid;
            Binded = true;

            // Not awaited: the loop keeps running after Connect returns, and its end is reported
            // only through Closed.
            ReceiveLoop();
        }

        public void Send(string xml)
        {
            lock (_sendLock)
            {
                // Each send starts when the previous one completes, faulted or not, because the
                // continuation ignores the earlier task. Unwrap turns the nested task into one
                // that ends when the send does.
                _sending = _sending.ContinueWith(_ => SendAsync(xml, _closing.Token)).Unwrap();
            }
        }

        public void Dispose()
        {
            if (_socket.State == WebSocketState.Open)
            {
                Send(new XElement(Framing + "close").ToString(SaveOptions.DisableFormatting));
                try
                {
                    // Waits at most two seconds, and a timeout simply returns. A faulted or
                    // cancelled send chain surfaces as AggregateException, which is ignored.
                    _sending.Wait(TimeSpan.FromSeconds(2));
                }
                catch (AggregateException)
                {
                }
            }
            // Cancelling ends ReceiveLoop's pending read and any queued sends.
            _closing.Cancel();
            _socket.Dispose();
        }

        async Task OpenStream(string domain, CancellationToken token)
        {
            await SendAsync(new XElement(Framing + "open", new XAttribute("to", domain), new XAttribute("version", "1.0"))
                .ToString(SaveOptions.DisableFormatting), token);
            // The server answers with its own open, then its features.
            var open = await ReceiveStanza(token);
            var features = await ReceiveStanza(token);
            // Only the local name of the features element is checked, so its namespace does not
            // matter.
            if (open?.Name != Framing + "open" || features?.Name.LocalName != "features")
            {
                throw new IOException("The voice server did not open the stream");
            }
        }

        async void ReceiveLoop()
        {
            try
            {
                // The loop ends on a WebSocket close frame, which ReceiveStanza returns as null,
                // or on the server's framing close element.
                for (var stanza = await ReceiveStanza(_closing.Token); stanza != null && stanza.Name != Framing + "close"; stanza = await ReceiveStanza(_closing.Token))
                {
                    StanzaReceived?.Invoke(stanza);
                }
            }
            catch (Exception e) when (e is WebSocketException || e is OperationCanceledException || e is ObjectDisposedException)
            {
            }
            // Socket failures, cancellation and disposal end the loop quietly and reach this
            // point, the same as a normal close.
            Binded = false;
            Closed?.Invoke();
        }

        async Task SendAsync(string xml, CancellationToken token)
        {
            await _socket.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(xml)), WebSocketMessageType.Text, true, token);
        }

        async Task<XElement> ReceiveStanza(CancellationToken token)
        {
            var buffer = new byte[8192];
            using (var message = new MemoryStream())
            {
                WebSocketReceiveResult result;
                do
                {
                    // A stanza may arrive over several frames; the pieces go through one 8192-byte
                    // buffer and are appended until the message ends.
                    result = await _socket.ReceiveAsync(new ArraySegment<byte>(buffer), token);
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        return null;
                    }
                    message.Write(buffer, 0, result.Count);
                }
                while (!result.EndOfMessage);
                // The whole message must be a single XML element; anything else makes
                // XElement.Parse throw XmlException.
                return XElement.Parse(Encoding.UTF8.GetString(message.ToArray()));
            }
        }
    }
}
