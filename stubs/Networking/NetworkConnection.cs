// Stand-in for UnityEngine.Networking (UNet): NetworkConnection, one end of a TCP connection over
// 127.0.0.1 or of the in-process link between the host's server and its local client. A small working
// replacement written from its callers, not Unity's code.
//
// Wire framing, little-endian: [ushort msgType][int payloadLength][payload]. The payload is what the
// message's Serialize wrote. A connection's socket thread only reads frames into NetworkPump's queue;
// sends are written synchronously on the caller's thread.
using System;
using System.Net.Sockets;
using System.Threading;

namespace UnityEngine.Networking
{
    public class NetworkConnection
    {
        const int HeaderSize = 6;
        // A larger length is taken as a corrupt stream, and the connection is dropped.
        const int MaxPayload = 16 * 1024 * 1024;

        public int connectionId;
        public string address;

        // True from the dispatch of its Connect (during a frame) until the connection closes.
        public bool isConnected => Announced && !_closed;

        // The server session (NetworkServer.Session at Listen) or the NetworkClient this end belongs to;
        // the pump drops events whose owner has since been shut down.
        internal readonly object Owner;
        // The other end of an in-process link; null for a TCP connection.
        internal NetworkConnection Peer;
        // Set by the pump on the main thread.
        internal bool Announced;
        internal bool DisconnectDispatched;

        readonly TcpClient _tcp;
        readonly object _sendLock = new object();
        volatile NetworkStream _stream;
        volatile bool _closed;
        int _closeFlag;
        Thread _thread;

        internal NetworkConnection(object owner, int id, string address, TcpClient tcp)
        {
            Owner = owner;
            connectionId = id;
            this.address = address;
            _tcp = tcp;
        }

        internal bool IsClosed => _closed;

        public bool Send(short msgType, MessageBase msg)
        {
            var writer = new NetworkWriter();
            msg?.Serialize(writer);
            byte[] payload = writer.ToArray();
            if (_closed) return false;

            if (Peer != null)
            {
                if (Peer._closed) return false;
                NetworkPump.Enqueue(Peer, NetworkPump.EventKind.Data, msgType, payload);
                return true;
            }

            NetworkStream stream = _stream;
            if (stream == null) return false; // still connecting
            var frame = new byte[HeaderSize + payload.Length];
            frame[0] = (byte)msgType;
            frame[1] = (byte)(msgType >> 8);
            for (int i = 0; i < 4; i++) frame[2 + i] = (byte)(payload.Length >> (8 * i));
            Buffer.BlockCopy(payload, 0, frame, HeaderSize, payload.Length);
            try
            {
                lock (_sendLock) stream.Write(frame, 0, frame.Length);
                return true;
            }
            catch (Exception)
            {
                Close();
                return false;
            }
        }

        // Closes this end (and the peer of an in-process link); each end's owner then gets one
        // Disconnect during a frame, unless that owner has been shut down.
        public void Disconnect() => Close();

        internal void Close()
        {
            if (Interlocked.Exchange(ref _closeFlag, 1) == 1) return;
            _closed = true;
            try { _tcp?.Close(); } catch (Exception) { }
            Peer?.Close();
            NetworkPump.Enqueue(this, NetworkPump.EventKind.Disconnect, MsgType.Disconnect, null);
        }

        // Starts this connection's socket thread. A client passes the host and port to connect to on
        // that thread, so NetworkClient.Connect does not block; a server passes null (already accepted).
        internal void StartThread(string connectHost, int connectPort)
        {
            _thread = new Thread(() => Run(connectHost, connectPort)) { IsBackground = true, Name = "UNet stand-in " + address };
            _thread.Start();
        }

        internal void JoinThread()
        {
            if (_thread != null && _thread != Thread.CurrentThread) _thread.Join(2000);
        }

        void Run(string connectHost, int connectPort)
        {
            try
            {
                if (connectHost != null) _tcp.Connect(connectHost, connectPort);
                _tcp.NoDelay = true;
                _tcp.SendTimeout = 5000; // a peer that stops reading cannot hang the main thread forever
                _stream = _tcp.GetStream();
                NetworkPump.Enqueue(this, NetworkPump.EventKind.Connect, MsgType.Connect, null);

                var header = new byte[HeaderSize];
                while (ReadExactly(header, HeaderSize))
                {
                    short msgType = (short)(header[0] | header[1] << 8);
                    int length = header[2] | header[3] << 8 | header[4] << 16 | header[5] << 24;
                    if (length < 0 || length > MaxPayload) break;
                    var payload = new byte[length];
                    if (!ReadExactly(payload, length)) break;
                    NetworkPump.Enqueue(this, NetworkPump.EventKind.Data, msgType, payload);
                }
            }
            catch (Exception)
            {
                // Refused, reset, or closed under us by Close: all end as a disconnect.
            }
            Close();
        }

        // False when the stream ends before count bytes.
        bool ReadExactly(byte[] buffer, int count)
        {
            int read = 0;
            while (read < count)
            {
                int n = _stream.Read(buffer, read, count - read);
                if (n <= 0) return false;
                read += n;
            }
            return true;
        }

        public override string ToString() => "connection " + connectionId + " (" + address + ")";
    }
}
