// Stand-in of the HTTP/WebSocket asset's WebSocket client (namespace BestHTTP.WebSocket), over
// System.Net.WebSockets.ClientWebSocket: it really connects, sends binary messages and hands each
// received binary message to OnBinaryNoAlloc. Its callbacks run on the player loop: they are posted
// to the synchronization context of the thread that called Open where it has one, else to the
// player loop's (SyncContextUtil).
using System;
using System.IO;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;
using BestHTTP.PlatformSupport.Memory;
using UnityAsyncAwaitUtil;

namespace BestHTTP.WebSocket
{
    public delegate void OnWebSocketOpenDelegate(WebSocket webSocket);
    public delegate void OnWebSocketBinaryNoAllocDelegate(WebSocket webSocket, BufferSegment data);
    public delegate void OnWebSocketErrorDelegate(WebSocket webSocket, string reason);
    public delegate void OnWebSocketClosedDelegate(WebSocket webSocket, UInt16 code, string message);

    public class WebSocket
    {
        public OnWebSocketOpenDelegate OnOpen;
        public OnWebSocketBinaryNoAllocDelegate OnBinaryNoAlloc;
        public OnWebSocketErrorDelegate OnError;
        public OnWebSocketClosedDelegate OnClosed;

        readonly ClientWebSocket _socket = new ClientWebSocket();
        readonly CancellationTokenSource _cancel = new CancellationTokenSource();
        readonly SemaphoreSlim _sendLock = new SemaphoreSlim(1, 1);
        SynchronizationContext _context;
        volatile bool _isOpen;
        volatile bool _closing;
        int _finished;

        public WebSocket(Uri uri, string origin, string protocol)
        {
            Uri = ToWebSocketUri(uri);
            if (!string.IsNullOrEmpty(origin))
            {
                _socket.Options.SetRequestHeader("Origin", origin);
            }
            if (!string.IsNullOrEmpty(protocol))
            {
                _socket.Options.AddSubProtocol(protocol);
            }
        }

        public Uri Uri { get; private set; }

        public bool IsOpen
        {
            get { return _isOpen; }
        }

        public void Open()
        {
            _context = SynchronizationContext.Current ?? SyncContextUtil.UnitySynchronizationContext;
            Task.Run(RunAsync);
        }

        /// <summary>
        /// The bytes are copied, so the caller may reuse its buffer at once.
        /// </summary>
        public void Send(byte[] buffer, ulong offset, ulong count)
        {
            if (!_isOpen)
            {
                return;
            }
            var copy = new byte[count];
            Buffer.BlockCopy(buffer, (int)offset, copy, 0, (int)count);
            SendAsync(copy);
        }

        /// <summary>
        /// Starts the closing handshake; OnClosed follows when the server answers.
        /// </summary>
        public void Close(UInt16 code, string message)
        {
            if (!_isOpen || _closing)
            {
                return;
            }
            _closing = true;
            CloseOutputAsync(code, message);
        }

        async Task RunAsync()
        {
            try
            {
                await _socket.ConnectAsync(Uri, _cancel.Token);
            }
            catch (Exception e)
            {
                Finish(() => Raise(() => OnError?.Invoke(this, e.Message)));
                return;
            }

            _isOpen = true;
            Raise(() => OnOpen?.Invoke(this));

            var chunk = new byte[16 * 1024];
            var message = new MemoryStream();
            try
            {
                while (true)
                {
                    var result = await _socket.ReceiveAsync(new ArraySegment<byte>(chunk), _cancel.Token);
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        var code = (UInt16)(result.CloseStatus ?? WebSocketCloseStatus.NormalClosure);
                        var description = result.CloseStatusDescription ?? string.Empty;
                        if (_socket.State == WebSocketState.CloseReceived)
                        {
                            await _socket.CloseOutputAsync(result.CloseStatus ?? WebSocketCloseStatus.NormalClosure, description, CancellationToken.None);
                        }
                        Finish(() => Raise(() => OnClosed?.Invoke(this, code, description)));
                        return;
                    }

                    message.Write(chunk, 0, result.Count);
                    if (!result.EndOfMessage)
                    {
                        continue;
                    }

                    // Text frames have no callback here: the program's protocol is binary.
                    if (result.MessageType == WebSocketMessageType.Binary)
                    {
                        var segment = new BufferSegment(message.ToArray(), 0, (int)message.Length);
                        // Each message gets its own new array here, which the callback may keep
                        // after it returns. The asset's NoAlloc callback instead hands over a
                        // pooled buffer that goes back to the pool once the callback returns.
                        Raise(() => OnBinaryNoAlloc?.Invoke(this, segment));
                    }
                    message.SetLength(0);
                }
            }
            catch (Exception e)
            {
                if (_closing)
                {
                    Finish(() => Raise(() => OnClosed?.Invoke(this, (UInt16)WebSocketCloseStatus.NormalClosure, string.Empty)));
                }
                else
                {
                    Finish(() => Raise(() => OnError?.Invoke(this, e.Message)));
                }
            }
        }

        async void SendAsync(byte[] data)
        {
            await _sendLock.WaitAsync();
            try
            {
                await _socket.SendAsync(new ArraySegment<byte>(data), WebSocketMessageType.Binary, true, _cancel.Token);
            }
            catch (Exception e)
            {
                // A failed send ends the connection, as a broken connection would.
                Finish(() => Raise(() => OnError?.Invoke(this, e.Message)));
                _cancel.Cancel();
            }
            finally
            {
                _sendLock.Release();
            }
        }

        async void CloseOutputAsync(UInt16 code, string message)
        {
            await _sendLock.WaitAsync();
            try
            {
                await _socket.CloseOutputAsync((WebSocketCloseStatus)code, message, CancellationToken.None);
            }
            catch (Exception)
            {
                // The receive loop sees the broken connection and reports the close.
                _cancel.Cancel();
            }
            finally
            {
                _sendLock.Release();
            }
        }

        /// <summary>
        /// The connection ends once: the first of close or error is reported, the later ones are not.
        /// </summary>
        void Finish(Action report)
        {
            if (Interlocked.Exchange(ref _finished, 1) != 0)
            {
                return;
            }
            _isOpen = false;
            report();
        }

        void Raise(Action callback)
        {
            _context.Post(_ => callback(), null);
        }

        static Uri ToWebSocketUri(Uri uri)
        {
            if (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps)
            {
                var builder = new UriBuilder(uri) { Scheme = uri.Scheme == Uri.UriSchemeHttps ? "wss" : "ws" };
                return builder.Uri;
            }
            return uri;
        }
    }
}
