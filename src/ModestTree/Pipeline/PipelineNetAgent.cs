/*
 * Runs a two-way message channel over one connected TcpClient with a dedicated send thread and a
 * dedicated receive thread. Callers hand work to a thread through a Channel: they set its target
 * fields, release Ready and wait on Complete, which the thread releases when the work is done or
 * has failed. Every wire message starts with an int id: 0 keep-alive, 1 goodbye, 2 serialized
 * object with an int length, 3 raw stream with a long length, 4 empty message. Initialize must run
 * before any request, AwaitDisconnect exchanges goodbyes and joins both threads, and Dispose tears
 * everything down at once.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Net.Sockets;
using System.Net;
using System.IO;
using System.Text;
using Zenject;

namespace ModestTree.Pipeline
{
    public class PipelineNetAgent : IDisposable
    {
        /// <summary>
        /// Bytes per socket read or write; a 10000-byte stream goes out as pieces of 4096, 4096 and
        /// 1808 bytes.
        /// </summary>
        const int _chunkSize = 4096;
        /// <summary>
        /// Hand-off point between the API methods and one communication thread. Both semaphores
        /// start at 0 with a maximum of 1, so only one request per direction can be outstanding;
        /// releasing Ready again before the thread has taken the first release throws
        /// SemaphoreFullException.
        /// </summary>
        private class Channel
        {
            // Asynchronous communication
            public readonly SemaphoreSlim Ready = new SemaphoreSlim(0, 1);
            public readonly SemaphoreSlim Complete = new SemaphoreSlim(0, 1);
            // Concurrent communication
            public volatile Action<long?, long?> Progress;
            /// <summary>
            /// These fields are read on the other thread: the API side writes them before releasing
            /// Ready, and the thread writes results before releasing Complete.
            /// </summary>
            public volatile object TargetObject;
            public volatile Stream TargetStream;
            public volatile Exception ThreadException;
            public volatile bool ThreadComplete;
            // Additional
            public Thread CommunicationThread;
        }
        public class Factory : PlaceholderFactory<TcpClient, PipelineNetAgent> {}
        readonly CancellationTokenSource _cancelSource;
        readonly CancellationToken _cancel;
        readonly MetaUtil _metaUtil;
        readonly TcpClient _tcp;
        /// <summary>
        /// Each direction has its own chunk buffer because the two threads run at the same time.
        /// </summary>
        readonly byte[] _sendChunk = new byte[_chunkSize];
        readonly byte[] _recieveChunk = new byte[_chunkSize];
        readonly Channel _send = new Channel();
        readonly Channel _recieve = new Channel();
        bool _isClosed;
        bool _isGoodbye;

        #region Initialization

        /// <summary>
        /// Creates both threads without starting them; nothing is sent or received until Initialize
        /// runs.
        /// </summary>
        public PipelineNetAgent(MetaUtil metaUtil, TcpClient client)
        {
            _metaUtil = metaUtil;
            _send.CommunicationThread = new Thread(SendThreadEntrypoint);
            _recieve.CommunicationThread = new Thread(RecieveThreadEntrypoint);
            _tcp = client;
            _cancelSource = new CancellationTokenSource();
            _cancel = _cancelSource.Token;
        }

        /// <summary>
        /// Called by Zenject after construction; the client must already be connected, and from
        /// here each thread owns its side of the socket stream.
        /// </summary>
        [Inject] public void Initialize()
        {
            Assert.That(_tcp.Connected);
            _send.CommunicationThread.Start();
            _recieve.CommunicationThread.Start();
        }

        public void Dispose()
        {
            if (_isClosed == false)
            {
                // Crashing the threads instead of gracefully exiting ensures
                // AwaitDisconnect doesn't accidentally perform an extra disconnection wait
                _send.CommunicationThread.Abort();
                _recieve.CommunicationThread.Abort();
                _isClosed = true;
                // Cancelling ends any WaitAsync or Wait on a Complete semaphore with
                // OperationCanceledException, so callers blocked on a request are released.
                _cancelSource.Cancel();
                _tcp.Close();
            }
        }

        public TcpClient Tcp { get { return _tcp; } }
        public IPEndPoint LocalEndPoint { get { return (IPEndPoint)_tcp.Client.LocalEndPoint; } }
        public IPEndPoint RemoteEndPoint { get { return (IPEndPoint)_tcp.Client.RemoteEndPoint; } }

        #endregion

        #region Action API

        /// <summary>
        /// Sends goodbye by setting _isGoodbye and releasing Ready with empty targets, then waits
        /// until the receive thread sees the peer's goodbye and releases its Complete. The peer
        /// must also call this, since only its goodbye ends that wait short of Dispose cancelling
        /// it. Both loops must then have exited normally for the joins and the final assert to
        /// pass.
        /// </summary>
        public async Task AwaitDisconnect()
        {
            AssertThreadExceptions();
            _send.TargetObject = null;  // expect null
            _send.TargetStream = null;  // expect null
            _send.Progress = null;      // expect null
            _isGoodbye = true;
            _send.Ready.Release();
            await _recieve.Complete.WaitAsync(_cancel);
            _send.CommunicationThread.Join();
            _recieve.CommunicationThread.Join();
            Assert.That(_send.ThreadComplete && _recieve.ThreadComplete);
        }

        /// <summary>
        /// The stream must report its Length, which is sent first; the send thread then copies the
        /// stream in chunks and calls progress after each chunk with the bytes sent so far and the
        /// total.
        /// </summary>
        public async Task SendStream(Stream stream, Action<long?, long?> progress)
        {
            Assert.That(stream != null, "can not send a null stream");
            AssertThreadExceptions();
            _send.TargetStream = stream;
            _send.TargetObject = null;  // expect null
            _send.Progress = progress;
            _send.Ready.Release();
            await _send.Complete.WaitAsync(_cancel);
            AssertThreadExceptions();
        }

        /// <summary>
        /// A null value is allowed: with no target set, the send thread emits id 4, and the peer's
        /// Recieve returns null.
        /// </summary>
        public async Task Send(object value)
        {
            AssertThreadExceptions();
            _send.TargetObject = value;
            _send.TargetStream = null;  // expect null
            _send.Progress = null;      // expect null
            _send.Ready.Release();
            await _send.Complete.WaitAsync(_cancel);
            AssertThreadExceptions();
        }

        // This method blocks until the send process is complete, so that the
        // app does not exit before data can be flushed to the recieving side.
        public void SendBlocking(object value)
        {
            AssertThreadExceptions();
            _send.TargetObject = value;
            _send.TargetStream = null;  // expect null
            _send.Progress = null;      // expect null
            _send.Ready.Release();
            // Blocks the calling thread instead of awaiting; cancellation from Dispose still ends
            // the wait.
            _send.Complete.Wait(_cancel);
            AssertThreadExceptions();
        }

        /// <summary>
        /// The receive thread may already be holding a message id; releasing Ready lets it read
        /// that message's payload. The result is cast to T, so an object of another type throws
        /// InvalidCastException, and an empty message gives null for a reference type T.
        /// </summary>
        public async Task<T> Recieve<T>()
        {
            AssertThreadExceptions();
            _recieve.TargetObject = null;
            _recieve.TargetStream = null;
            _recieve.Progress = null;   // expect null
            _recieve.Ready.Release();
            await _recieve.Complete.WaitAsync(_cancel);
            AssertThreadExceptions();
            return (T)_recieve.TargetObject;
        }

        /// <summary>
        /// Returns as soon as the peer's stream header arrives: the stream is handed over before
        /// its data, which keeps arriving on the receive thread and becomes readable page by page.
        /// If the peer sent an object or an empty message instead, TargetStream stays null and the
        /// assert throws.
        /// </summary>
        public async Task<Stream> RecieveStream(Action<long?, long?> progress)
        {
            AssertThreadExceptions();
            _recieve.TargetObject = null;   // expect null
            _recieve.TargetStream = null;
            _recieve.Progress = progress;
            _recieve.Ready.Release();
            await _recieve.Complete.WaitAsync(_cancel);
            AssertThreadExceptions();
            Assert.That(_recieve.TargetStream != null, "failed to recieve read stream");
            return _recieve.TargetStream;
        }

        /// <summary>
        /// Runs before and after every request: logs any failure a thread has stored as fatal, then
        /// throws if the agent is closed or either thread has failed, so no request is handed to a
        /// dead thread.
        /// </summary>
        void AssertThreadExceptions()
        {
            if (_send.ThreadException != null)
                Log.FatalException("Exception on NetAgent send thread", _send.ThreadException);
            if (_recieve.ThreadException != null)
                Log.FatalException("Exception on NetAgent recieve thread", _recieve.ThreadException);
            if (_isClosed)
                throw Assert.CreateException("NetAgent connection has been closed");
            if (_send.ThreadException != null || _recieve.ThreadException != null)
                throw Assert.CreateException("NetAgent has been disposed");
        }

        #endregion

        #region Private Logic

        /// <summary>
        /// Waits up to 1000 ms for a request and writes a keep-alive id 0 on timeout; otherwise it
        /// handles goodbye, object, stream or empty, checked in that order. Each branch flushes
        /// before releasing Complete. The writer leaves the network stream open because the receive
        /// thread reads from the same stream.
        /// </summary>
        void SendThreadEntrypoint()
        {
            try
            {
                using (var writer = new BinaryWriter(_tcp.GetStream(), Encoding.UTF8, true))
                using (var buffer = new MemoryStream())
                {
                    while (true)
                    {
                        bool recieved = _send.Ready.Wait(1000);
                        if (!recieved)
                        {
                            writer.Write(0);
                            writer.Flush();
                        }
                        else if (_isGoodbye)
                        {
                            // Goodbye releases no Complete, because AwaitDisconnect waits on the
                            // receive side instead; the loop ends here.
                            writer.Write(1);
                            writer.Flush();
                            break;
                        }
                        else if (_send.TargetObject != null)
                        {
                            // The buffer is reused without being truncated; the payload length
                            // comes from Position after serializing, so leftover bytes from a
                            // larger earlier object are never sent.
                            buffer.Seek(0, SeekOrigin.Begin);
                            _metaUtil.SerializeToBinary(_send.TargetObject, buffer);
                            var length = (int)buffer.Position;
                            writer.Write(2);    // object
                            writer.Write(length);
                            writer.Write(buffer.GetBuffer(), 0, length);
                            writer.Flush();
                            _send.Complete.Release();
                        }
                        else if (_send.TargetStream != null)
                        {
                            var source = _send.TargetStream;
                            var progress = _send.Progress;
                            var length = source.Length;
                            writer.Write(3);    // stream
                            // Written as an 8-byte long to match ReadInt64 on the receive side,
                            // while object lengths are 4-byte ints.
                            writer.Write(source.Length);
                            long head = 0;
                            while (head < length)
                            {
                                var count = (int)Math.Min(_chunkSize, length - head);
                                var read = source.Read(_sendChunk, 0, count);
                                writer.Write(_sendChunk, 0, read);
                                writer.Flush();
                                head += read;
                                if (progress != null)
                                    progress(head, length);
                            }

                            _send.Complete.Release();
                        }
                        else // no target
                        {
                            writer.Write(4);    // no target
                            writer.Flush();
                            _send.Complete.Release();
                        }
                    }
                }
            }
            catch (ThreadAbortException)
            {
                // suppress expected exception and don't set the communication thread exception
                throw;
            }
            catch (Exception e)
            {
                // Stores the failure for AssertThreadExceptions and wakes a waiting caller;
                // Complete is released only while its count is 0, because a second release past
                // the maximum of 1 would throw.
                _send.ThreadException = e;
                if (_send.Complete.CurrentCount == 0)
                    _send.Complete.Release();
            }
            finally
            {
                // Set on every exit, abort included, and checked by AwaitDisconnect after joining.
                _send.ThreadComplete = true;
            }
        }

        /// <summary>
        /// Reads each id as soon as it arrives and handles keep-alive and goodbye without any
        /// caller. Every other message waits for a caller's Ready before its payload is consumed,
        /// so incoming data stays in the socket until a Recieve or RecieveStream call asks for it.
        /// </summary>
        void RecieveThreadEntrypoint()
        {
            try
            {
                using (var reader = new BinaryReader(_tcp.GetStream(), Encoding.UTF8, true))
                using (var buffer = new MemoryStream())
                {
                    while (true)
                    {
                        int id = reader.ReadInt32();
                        if (id == 0)        // atomic keep-alive request
                        {
                            continue;
                        }
                        else if (id == 1)   // atomic goodbye
                        {
                            _recieve.Complete.Release();
                            break;
                        }
                        else if (id == 2)   // serialized object
                        {
                            // The payload is copied in chunks of up to 4096 bytes into the
                            // reusable buffer; a read of 0 means the peer closed in the middle of
                            // the message.
                            _recieve.Ready.Wait(_cancel);
                            var length = reader.ReadInt32();
                            if (length < 0)
                                throw Assert.CreateException("invalid object length");
                            buffer.Seek(0, SeekOrigin.Begin);
                            buffer.SetLength(0);   // helper methods are designed to leave stream with no extra trailing data :(
                            int sum = 0;
                            while (sum < length)
                            {
                                var read = reader.Read(_recieveChunk, 0, Math.Min(_chunkSize, length - sum));
                                if (read <= 0)
                                    throw new EndOfStreamException();
                                buffer.Write(_recieveChunk, 0, read);
                                sum += read;
                            }
                            buffer.Seek(0, SeekOrigin.Begin);
                            _recieve.TargetObject = _metaUtil.DeserializeFromBinary(buffer);
                            _recieve.Complete.Release();
                        }
                        else if (id == 3)   // network stream
                        {
                            // The length is read before waiting on Ready, but the data still waits
                            // for the caller. Complete is released as soon as the stream is
                            // published, so the caller can start reading while this loop fills
                            // pages, and FlushPage afterwards queues the last partial page.
                            var length = reader.ReadInt64();
                            _recieve.Ready.Wait(_cancel);
                            var stream = new PipelineNetStream(length);
                            var progress = _recieve.Progress;
                            _recieve.TargetStream = stream;
                            _recieve.Complete.Release();
                            long head = 0;
                            while (head < length)
                            {
                                var count = (int)Math.Min(_chunkSize, length - head);
                                var read = reader.Read(_recieveChunk, 0, count);
                                if (read <= 0)
                                    throw new EndOfStreamException();
                                stream.WritePage(_recieveChunk, 0, read);
                                head += read;
                                if (progress != null)
                                    progress(head, length);
                            }
                            stream.FlushPage();
                        }
                        else if (id == 4)   // no target
                        {
                            // Clears both targets, so Recieve returns null and RecieveStream's
                            // assert fails.
                            _recieve.Ready.Wait(_cancel);
                            _recieve.TargetStream = null;
                            _recieve.TargetObject = null;
                            _recieve.Complete.Release();
                        }
                        else
                        {
                            // An unknown id means message boundaries are lost, so the thread fails
                            // instead of reading further.
                            throw Assert.CreateException("unknown message id");
                        }
                    }
                }
            }
            catch (ThreadAbortException)
            {
                // suppress expected exception and don't set the communication thread exception
                throw;
            }
            catch (Exception e)
            {
                // Same as the send thread: store the failure and wake a waiting caller without
                // overfilling Complete.
                _recieve.ThreadException = e;
                if (_recieve.Complete.CurrentCount == 0)
                    _recieve.Complete.Release();
            }
            finally
            {
                _recieve.ThreadComplete = true;
            }
        }

        #endregion
    }
}
