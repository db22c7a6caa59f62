// Stand-in for UnityEngine.Networking (UNet): NetworkPump (stub-only), the per-frame dispatcher. Socket
// threads and in-process sends queue events here; Pump calls the handlers on the calling thread, in
// arrival order. A small working replacement, not Unity's code.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace UnityEngine.Networking
{
    public static class NetworkPump
    {
        internal enum EventKind { Connect, Data, Disconnect }

        struct NetEvent
        {
            public NetworkConnection Conn;
            public EventKind Kind;
            public short MsgType;
            public byte[] Payload;
        }

        static readonly ConcurrentQueue<NetEvent> Queue = new ConcurrentQueue<NetEvent>();
        static readonly byte[] Empty = new byte[0];
        static bool _hooked;
        static bool _pumping;

        // Subscribes Pump to the frame loop; called the first time a server or client starts.
        internal static void EnsureHooked()
        {
            if (_hooked) return;
            _hooked = true;
            HostLoop.BeforeUpdate += Pump;
        }

        internal static void Enqueue(NetworkConnection conn, EventKind kind, short msgType, byte[] payload)
        {
            Queue.Enqueue(new NetEvent { Conn = conn, Kind = kind, MsgType = msgType, Payload = payload ?? Empty });
        }

        // Dispatches everything queued before the call. Events queued by the handlers themselves (an
        // in-process reply, say) wait for the next call; a Pump from inside a handler does nothing.
        public static void Pump()
        {
            if (_pumping) return;
            _pumping = true;
            try
            {
                int count = Queue.Count;
                for (int i = 0; i < count && Queue.TryDequeue(out NetEvent e); i++)
                    Dispatch(e);
            }
            finally
            {
                _pumping = false;
            }
        }

        static void Dispatch(NetEvent e)
        {
            NetworkConnection conn = e.Conn;
            var client = conn.Owner as NetworkClient;
            if (client != null ? client.IsShutdown : conn.Owner != NetworkServer.Session) return;
            // Nothing is delivered on a connection after its Disconnect.
            if (conn.DisconnectDispatched) return;
            if (e.Kind == EventKind.Connect) conn.Announced = true;
            if (e.Kind == EventKind.Disconnect) conn.DisconnectDispatched = true;

            if (client != null) client.Dispatch(e.Kind, conn, e.MsgType, e.Payload);
            else NetworkServer.Dispatch(e.Kind, conn, e.MsgType, e.Payload);
        }

        // Calls the handler for msgType; a data message without one is dropped with one warning per type.
        internal static void Invoke(string side, Dictionary<short, NetworkMessageDelegate> handlers, HashSet<short> warned,
            short msgType, NetworkConnection conn, byte[] payload, bool isData)
        {
            if (!handlers.TryGetValue(msgType, out NetworkMessageDelegate handler) || handler == null)
            {
                if (isData && warned.Add(msgType))
                    Debug.LogWarning(side + ": no handler for message type " + msgType + "; such messages are dropped");
                return;
            }
            var netMsg = new NetworkMessage { msgType = msgType, conn = conn, reader = new NetworkReader(payload) };
            try
            {
                handler(netMsg);
            }
            catch (Exception ex)
            {
                Debug.LogError(side + ": handler for message type " + msgType + " threw: " + ex);
            }
        }
    }
}
