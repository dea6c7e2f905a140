/*
 * Sends and receives ordered, acknowledged messages between two processes over UDP on the loopback
 * address, using one port to receive and another to send. Send, SendPage and SendException put
 * numbered items on the outgoing list. A sending thread sends those items again every 100 ms until
 * the receiving thread gets an "ACK" with the same index and removes the item. The receiving
 * thread drops duplicates, keeps incoming items sorted by index and wakes Receive, ReceivePage or
 * ReceiveData. Those calls hand out items strictly in index order. Start must run before any send
 * or receive, because it creates the events, the clients and both threads.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Collections.Generic;
using System.IO;

namespace ModestTree.Pipeline
{
    // Simple communication over UDP
    // A typical usage is as follows:
    //      Requesting Process:
    //          MessageQueue sendMessage = new MessageQueue(RECEIVING_PORT, SENDING_PORT);
    //          sendMessage.Send("Some message");
    //      Receiving Process:
    //          MessageQueue receiveMessage = new MessageQueue(SENDING_PORT, RECEIVING_PORT);
    //          receiveMessage.Receive();
    public class MessageQueue
    {
        /// <summary>
        /// Setting this to null (by Close) is what ends the receive loop; the field doubles as the
        /// thread's stop flag.
        /// </summary>
        Thread _receivingThread;
        Thread _sendingThread;
        /// <summary>
        /// Bound to the receiving endpoint, with a 2000 ms receive timeout when Start creates it.
        /// </summary>
        UdpClient _receivingClient;
        UdpClient _sendingClient;
        IPEndPoint _receivingEndPoint;
        IPEndPoint _sendingEndPoint;
        /// <summary>
        /// Signalled by InsertIncoming each time an item arrives; the blocking receive calls wait
        /// on it and then reset it.
        /// </summary>
        ManualResetEvent _receiveReset;
        /// <summary>
        /// Set by every send call so the sending thread wakes before its resend timeout expires.
        /// </summary>
        ManualResetEvent _sendEvent;
        List<Item> _incoming;
        List<Item> _outgoing;
        /// <summary>
        /// How long an unacknowledged item waits before it is sent again.
        /// </summary>
        static readonly TimeSpan _resendDelay = TimeSpan.FromMilliseconds(100);
        /// <summary>
        /// Size of each page that Send(byte[]) splits data into, and of each page buffer.
        /// </summary>
        static readonly int _maxTransferUnit = 1500;
        int _inId; // The id of the first item in _incoming or the id for the next inItem to arrive.
        /// <summary>
        /// Index given to the next outgoing item; both sides count from zero after Start, so the
        /// receiver's _inId matches it.
        /// </summary>
        int _outId;

        /// <summary>
        /// Holds the payload of the last exception item received; a blocking receive call that
        /// wakes and finds it non-null throws RemoteException.
        /// </summary>
        public string ExceptionMessage;
        public bool IsStarted = false;
        /// <summary>
        /// Set by Close(false); the sending thread then closes for good once the outgoing list is
        /// empty.
        /// </summary>
        public bool _isClosing;

        public List<Item> Incoming
        {
            get
            {
                return _incoming;
            }
        }

        public List<Item> Outgoing
        {
            get
            {
                return _outgoing;
            }
        }

        public int ReceivingPort
        {
            get
            {
                return _receivingEndPoint.Port;
            }
        }

        public int SendingPort
        {
            get
            {
                return _sendingEndPoint.Port;
            }
        }

        /// <summary>
        /// Used by Load so items saved earlier can be put back into the queue; the endpoints are
        /// always on loopback.
        /// </summary>
        public MessageQueue(int recvPort, int sendPort, List<Item> incoming, List<Item> outgoing)
        {
            _incoming = incoming;
            _outgoing = outgoing;
            _receivingEndPoint = new IPEndPoint(IPAddress.Loopback, recvPort);
            _sendingEndPoint = new IPEndPoint(IPAddress.Loopback, sendPort);
        }

        public MessageQueue(int recvPort, int sendPort)
        {
            _receivingEndPoint = new IPEndPoint(IPAddress.Loopback, recvPort);
            _sendingEndPoint = new IPEndPoint(IPAddress.Loopback, sendPort);
            _incoming = new List<Item>();
            _outgoing = new List<Item>();
        }

        /// <summary>
        /// Clients passed in here are used as they are; Start only creates the clients that are
        /// still null.
        /// </summary>
        public MessageQueue(IPEndPoint receivingEndPoint, UdpClient receivingClient, IPEndPoint sendingEndPoint, UdpClient sendingClient)
        {
            _receivingEndPoint = receivingEndPoint;
            _receivingClient = receivingClient;
            _sendingEndPoint = sendingEndPoint;
            _sendingClient = sendingClient;
            _incoming = new List<Item>();
            _outgoing = new List<Item>();
        }

        public void Start()
        {
            // Both sides reset their counters to zero here, so the two processes must start fresh
            // together for the indexes to line up.
            _receiveReset = new ManualResetEvent(false);
            _sendEvent = new ManualResetEvent(false);
            _inId = 0;
            _outId = 0;
            ExceptionMessage = null;

            if (_receivingClient == null)
            {
                _receivingClient = new UdpClient();
                _receivingClient.Client.Bind(_receivingEndPoint);
                _receivingClient.Client.ReceiveTimeout = 2000;
            }

            if (_sendingClient == null)
            {
                _sendingClient = new UdpClient();
                _sendingClient.Connect(_sendingEndPoint);
                _sendingClient.Client.SendTimeout = 2000;
            }

            _receivingThread = new Thread(ReceiveMessagesThread);
            _receivingThread.Start();
            _sendingThread = new Thread(SendMessagesThread);
            _sendingThread.Start();
            IsStarted = true;
        }

        /// <summary>
        /// Reads the layout that Save writes: receiving port, sending port, then each list as a
        /// count followed by that many items. The returned queue is not started.
        /// </summary>
        public static MessageQueue Load(BinaryReader reader)
        {
            var receivingPort = reader.ReadInt32();
            var sendingPort = reader.ReadInt32();
            var incoming = new List<Item>();
            var incomingCount = reader.ReadInt32();
            for (var i = 0; i < incomingCount; i++)
            {
                incoming.Add(Item.Read(reader));
            }

            var outgoing = new List<Item>();
            var outgoingCount = reader.ReadInt32();
            for (var i = 0; i < outgoingCount; i++)
            {
                outgoing.Add(Item.Read(reader));
            }
            return new MessageQueue(receivingPort, sendingPort, incoming, outgoing);
        }

        public void Save(BinaryWriter writer)
        {
            writer.Write(ReceivingPort);
            writer.Write(SendingPort);
            writer.Write(_incoming.Count);
            foreach (var item in _incoming)
            {
                // Item.Write returns a byte array with no length prefix, so Load reads the item's
                // own fields back from the same stream with Item.Read(reader).
                writer.Write(Item.Write(item));
            }
            writer.Write(_outgoing.Count);
            foreach (var item in _outgoing)
            {
                writer.Write(Item.Write(item));
            }
        }

        public void Send(string payload)
        {
            lock (_outgoing)
            {
                // A new item is due right away, so the sending thread sends it on its next pass.
                _outgoing.Add(new Item { Index = _outId, Payload = payload, NextSendTime = DateTime.Now});
            }
            _outId++;
            _sendEvent.Set();
        }

        public void Send(byte[] data)
        {
            var dataSize = data.Length;
            // For example 3200 bytes gives ceil(3200/1500) = 3 pages holding 1500, 1500 and 200
            // bytes. Each page carries TotalBytes = 3200 so the receiver knows how many pages to
            // collect. An empty array gives zero pages, so nothing is queued.
            var numUnits = (int)Math.Ceiling(((double)dataSize) / _maxTransferUnit);
            var dataReadCount = 0;

            // Break up the byte array into units that can be transmitted
            using (MemoryStream dataStream = new MemoryStream(data))
            {
                for (int i = 0; i < numUnits; i++)
                {
                    // Each page buffer is a full 1500 bytes; on the last page the bytes past the
                    // data stay zero, and ReceiveData trims them using TotalBytes.
                    byte[] mtu = new byte[_maxTransferUnit];
                    var remainingBytes = (int)(dataStream.Length - dataReadCount);
                    var bytesToRead = _maxTransferUnit < remainingBytes ? _maxTransferUnit : remainingBytes;
                    dataStream.Read(mtu, 0, bytesToRead);
                    dataReadCount += _maxTransferUnit;
                    SendPage(mtu, dataSize);
                }
            }
        }

        public void SendPage(byte[] data, int totalBytes)
        {
            lock (_outgoing)
            {
                // Pages take consecutive indexes, so in-order delivery rebuilds the data in the
                // right order.
                _outgoing.Add(new Item { Index = _outId, ByteData = data, NextSendTime = DateTime.Now, TotalBytes = totalBytes});
            }
            _outId++;
            _sendEvent.Set();
        }

        public void SendException(string exception)
        {
            lock (_outgoing)
            {
                // The receiver stores this payload in its ExceptionMessage, which makes its
                // blocking receive calls throw.
                _outgoing.Add(new Item { Index = _outId, Payload = exception, NextSendTime = DateTime.Now, IsException = true});
            }
            _outId++;
            _sendEvent.Set();
        }

        public bool IsAvailable
        {
            get
            {
                lock (_incoming)
                {
                    // Only the next expected index counts; an item that arrived early stays in the
                    // list until the gap before it is filled.
                    return (_incoming.Count > 0 && _incoming[0].Index == _inId);
                }
            }
        }

        // Throws RemoteException if the remote process generates an unhandled exception
        public string Receive()
        {
            while (!IsAvailable)
            {
                // Each arrival wakes this wait, and the loop then checks again. An exception
                // message received from the other side ends the wait with a throw.
                _receiveReset.WaitOne();
                _receiveReset.Reset();
                if (ExceptionMessage != null)
                {
                    throw new RemoteException(ExceptionMessage);
                }
            }

            string result;

            lock (_incoming)
            {
                // For a byte page the Payload is null, so this returns null; byte data is read
                // with ReceivePage or ReceiveData.
                result = _incoming[0].Payload;
                _incoming.RemoveAt(0);
                _inId++;
            }

            return result;
        }

        // Throws RemoteException if the remote process generates an unhandled exception
        public byte[] ReceiveData()
        {
            using (MemoryStream dataStream = new MemoryStream())
            {
                var item = ReceivePage();
                var remainingBytes = item.TotalBytes;
                // The first page gives the total size. With 3200 bytes, pageCount is 3, and the
                // writes take 1500, 1500 and then 200 bytes, leaving out the zero padding of the
                // last page.
                var pageCount = (int)Math.Ceiling(((double)item.TotalBytes) / _maxTransferUnit);
                var readBytes = Math.Min(remainingBytes, _maxTransferUnit);
                dataStream.Write(item.ByteData, 0, readBytes);
                remainingBytes -= readBytes;
                for (int i = 1; i < pageCount; i++)
                {
                    item = ReceivePage();
                    readBytes = Math.Min(remainingBytes, _maxTransferUnit);
                    dataStream.Write(item.ByteData, 0, readBytes);
                    remainingBytes -= readBytes;
                }
                return dataStream.ToArray();
            }
        }

        public Item ReceivePage()
        {
            while (!IsAvailable)
            {
                _receiveReset.WaitOne();
                _receiveReset.Reset();
                if (ExceptionMessage != null)
                {
                    throw new RemoteException(ExceptionMessage);
                }
            }

            Item result;

            lock (_incoming)
            {
                result = _incoming[0];
                _incoming.RemoveAt(0);
                _inId++;
            }

            return result;
        }

        /// <summary>
        /// ReadItem returns null on each receive timeout (2000 ms when Start creates the client),
        /// so the loop checks the stop flag at least that often even when nothing arrives.
        /// </summary>
        void ReceiveMessagesThread()
        {
            while (_receivingThread != null)
            {
                var item = ReadItem();
                if (item != null)
                {
                    if (item.IsException)
                    {
                        // The exception item still falls through to the normal path below, so it
                        // is stored in order and acknowledged like any other item.
                        ExceptionMessage = item.Payload;
                    }
                    if (item.Payload == "ACK")
                    {
                        // Each delivered item is acknowledged once; an ACK with no matching
                        // outgoing item (already removed) does nothing.
                        RemoveFromOutgoing(item.Index);
                    }
                    else
                    {
                        // Filter out duplicate messages (we can discard messages that have
                        // already been received because they are kept sequentially)
                        if (_inId <= item.Index && !IncomingContains(item.Index))
                        {
                            // An item below _inId was already handed out. Its ACK is still sent
                            // below, because the sender resends until it gets one.
                            InsertIncoming(item);
                        }

                        // Send ACK for serialized inItems and the closeItem
                        if (!string.IsNullOrEmpty(item.Payload) || item.ByteData != null)
                        {
                            // An item with an empty string payload and no byte data gets no ACK.
                            SendAck(item.Index);
                        }
                    }
                }
            }
            _receivingClient.Close();
        }

        void SendMessagesThread()
        {
            while (_sendingThread != null)
            {
                // Reset before the scan, so a Send that happens during the scan sets the event
                // again and cuts the wait below short.
                _sendEvent.Reset();
                // The wait is capped at the resend delay, and it is shortened to the earliest
                // NextSendTime among the queued items.
                var nextTimeout = DateTime.Now.Add(_resendDelay);
                // Empty the outgoing queue by sending the items, removing the items as they are
                // ACK'ed on the receiving thread.
                lock (_outgoing)
                {
                    foreach (var item in _outgoing)
                    {
                        if (item.NextSendTime <= DateTime.Now)
                        {
                            // After sending, the item is due again after the resend delay; only an
                            // ACK that reaches RemoveFromOutgoing stops the resends.
                            SendItem(item);
                            item.NextSendTime = DateTime.Now.Add(_resendDelay);
                        }
                        if (item.NextSendTime < nextTimeout)
                        {
                            nextTimeout = item.NextSendTime;
                        }
                    }

                    if (_isClosing && _outgoing.Count == 0)
                    {
                        // We manually close the receiving loop if we are immediately closing the
                        // sending client
                        Close(true);
                    }
                }
                var timeRemaining = nextTimeout - DateTime.Now;
                if (timeRemaining >= TimeSpan.Zero)
                {
                    _sendEvent.WaitOne(timeRemaining);
                }
            }
            _sendingClient.Close();
        }

        Item ReadItem()
        {
            try
            {
                IPEndPoint remoteIpEndPoint = null;
                // The sender's address is ignored; anything that arrives on the bound port is read
                // as an item.
                return Item.Read(_receivingClient.Receive(ref remoteIpEndPoint));
            }
            catch
            {
                return null;
            }
        }

        void SendItem(Item item)
        {
            try
            {
                var data = Item.Write(item);
                // Send failures are swallowed; a lost data item is covered by the resend loop, but
                // an ACK is sent only once.
                _sendingClient.Send(data, data.Length);
            }
            catch
            {
            }
        }

        void SendAck(int index)
        {
            SendItem(new Item { Index = index, Payload = "ACK", NextSendTime = DateTime.Now});
        }

        void RemoveFromOutgoing(int index)
        {
            lock (_outgoing)
            {
                // Returning right after Remove means the list is never iterated again after it has
                // been changed.
                foreach (var item in _outgoing)
                {
                    if (item.Index == index)
                    {
                        _outgoing.Remove(item);
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Used together with the _inId check to drop duplicate copies of items that are waiting
        /// but not yet handed out.
        /// </summary>
        bool IncomingContains(int index)
        {
            lock (_incoming)
            {
                foreach (var item in _incoming)
                {
                    if (item.Index == index)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        // Assumes there is no index conflict
        void InsertIncoming(Item item)
        {
            lock (_incoming)
            {
                // Keeps the list sorted by ascending Index, so the head is always the lowest index
                // waiting; for example inserting 5 into [3, 7] gives [3, 5, 7].
                for (int i = 0; i < _incoming.Count; i++)
                {
                    if (_incoming[i].Index > item.Index)
                    {
                        _incoming.Insert(i, item);
                        _receiveReset.Set();
                        return;
                    }
                }
                _incoming.Add(item);
                _receiveReset.Set();
            }
        }

        /// <summary>
        /// Closing immediately stops both threads at once, dropping any items not yet acknowledged.
        /// Otherwise the sending thread keeps running until every outgoing item is acknowledged,
        /// and then it closes both.
        /// </summary>
        public void Close(bool immediate)
        {
            if (immediate)
            {
                _receivingThread = null;
                _sendingThread = null;
            }
            else
            {
                _isClosing = true;
            }
        }

        /// <summary>
        /// Wire format: Index (int32), IsException (bool), a flag for byte data, then either
        /// TotalBytes, the byte count and the bytes, or a length-prefixed string payload.
        /// </summary>
        public class Item
        {
            public int Index;
            public string Payload;
            public byte[] ByteData;
            public DateTime NextSendTime;
            public bool IsException;
            public int TotalBytes;

            bool IsByteData
            {
                get
                {
                    return (ByteData != null);
                }
            }

            public static Item Read(BinaryReader reader)
            {
                var result = new Item();
                result.Index = reader.ReadInt32();
                result.IsException = reader.ReadBoolean();
                var isByteData = reader.ReadBoolean();
                if (isByteData)
                {
                    result.TotalBytes = reader.ReadInt32();
                    var dataCount = reader.ReadInt32();
                    result.ByteData = reader.ReadBytes(dataCount);
                }
                else
                {
                    result.Payload = reader.ReadString();
                }
                return result;
            }

            /// <summary>
            /// Decodes one datagram; any read error reaches ReadItem's catch, and the datagram is
            /// dropped.
            /// </summary>
            public static Item Read(byte[] data)
            {
                using (var dataStream = new MemoryStream(data))
                {
                    using (var reader = new BinaryReader(dataStream))
                    {
                        return Read(reader);
                    }
                }
            }

            public static byte[] Write(Item item)
            {
                using (var dataStream = new MemoryStream())
                {
                    using (var writer = new BinaryWriter(dataStream))
                    {
                        writer.Write(item.Index);
                        writer.Write(item.IsException);
                        writer.Write(item.IsByteData);
                        if (item.IsByteData)
                        {
                            writer.Write(item.TotalBytes);
                            writer.Write(item.ByteData.Length);
                            writer.Write(item.ByteData);
                        }
                        else
                        {
                            writer.Write(item.Payload);
                        }

                        writer.Flush();
                        return dataStream.ToArray();
                    }
                }
            }
        }

        public class RemoteException : Exception
        {
            public RemoteException(string message)
                : base(message)
            {
            }
        }
    }
}
