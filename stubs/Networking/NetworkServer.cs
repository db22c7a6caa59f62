// Stand-in for UnityEngine.Networking (UNet): NetworkServer, a TCP listener on 127.0.0.1 whose handlers
// run during frames (see NetworkPump). A small working replacement written from its callers, not
// Unity's code.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace UnityEngine.Networking
{
    public static class NetworkServer
    {
        // Kept across Shutdown, so registering the same type again for a new session logs the duplicate.
        static readonly Dictionary<short, NetworkMessageDelegate> Handlers = new Dictionary<short, NetworkMessageDelegate>();
        static readonly HashSet<short> Warned = new HashSet<short>();

        // Indexed by connectionId. Slot 0 is the host's local client; remote connections are appended
        // when their Connect is dispatched and their slot turns null on Disconnect. Slots are not reused
        // within one Listen.
        static readonly List<NetworkConnection> Slots = new List<NetworkConnection>();
        static readonly ReadOnlyCollection<NetworkConnection> ReadOnlySlots = Slots.AsReadOnly();

        // Every connection of this session, announced or not, so Shutdown can close them; guarded by itself.
        static readonly List<NetworkConnection> All = new List<NetworkConnection>();
        static TcpListener _listener;
        static Thread _acceptThread;
        static NetworkConnection _localEnd;

        // A new token per Listen; the pump ignores events of connections from an earlier session.
        internal static volatile object Session;

        public static bool active { get; private set; }
        public static ReadOnlyCollection<NetworkConnection> connections => ReadOnlySlots;

        public static bool Listen(int port)
        {
            if (active)
            {
                Debug.LogError("NetworkServer.Listen: already listening");
                return false;
            }
            var listener = new TcpListener(IPAddress.Loopback, port);
            try
            {
                listener.Start();
            }
            catch (SocketException ex)
            {
                Debug.LogError("NetworkServer.Listen: cannot listen on 127.0.0.1:" + port + ": " + ex.Message);
                return false;
            }

            var session = new object();
            lock (All)
            {
                All.Clear();
                Session = session;
            }
            Slots.Clear();
            Slots.Add(null);
            _listener = listener;
            active = true;
            _acceptThread = new Thread(() => AcceptLoop(listener, session)) { IsBackground = true, Name = "UNet stand-in listener " + port };
            _acceptThread.Start();
            NetworkPump.EnsureHooked();
            return true;
        }

        static void AcceptLoop(TcpListener listener, object session)
        {
            while (true)
            {
                TcpClient tcp;
                try
                {
                    tcp = listener.AcceptTcpClient();
                }
                catch (Exception)
                {
                    return; // Stop() in Shutdown ends the loop
                }
                string address = ((IPEndPoint)tcp.Client.RemoteEndPoint).Address.ToString();
                var conn = new NetworkConnection(session, -1, address, tcp);
                lock (All)
                {
                    if (Session != session)
                    {
                        tcp.Close();
                        return;
                    }
                    All.Add(conn);
                }
                conn.StartThread(null, 0);
            }
        }

        // Closes the listener and every connection and waits for their threads. No handler is called
        // for this server's connections afterwards; remote clients and the local client see a Disconnect.
        public static void Shutdown()
        {
            if (!active) return;
            active = false;
            NetworkConnection[] all;
            lock (All)
            {
                Session = null;
                all = All.ToArray();
                All.Clear();
            }
            try { _listener.Stop(); } catch (Exception) { }
            _acceptThread?.Join(2000);
            foreach (NetworkConnection conn in all) conn.Close();
            foreach (NetworkConnection conn in all) conn.JoinThread();
            Slots.Clear();
            _localEnd = null;
            _listener = null;
            _acceptThread = null;
        }

        public static void RegisterHandler(short msgType, NetworkMessageDelegate handler)
        {
            if (Handlers.ContainsKey(msgType))
                Debug.LogError("NetworkServer.RegisterHandler: message type " + msgType + " already has a handler; replacing it");
            Handlers[msgType] = handler;
        }

        public static void SendToClient(int connectionId, short msgType, MessageBase msg)
        {
            if (connectionId >= 0 && connectionId < Slots.Count && Slots[connectionId] != null)
            {
                Slots[connectionId].Send(msgType, msg);
                return;
            }
            Debug.LogError("NetworkServer.SendToClient: no connection " + connectionId);
        }

        // The host's local client: the server end of the in-process link, as connection 0; null while
        // another local client is still linked.
        internal static NetworkConnection AddLocalConnection()
        {
            if (_localEnd != null && !_localEnd.IsClosed && _localEnd.Owner == Session) return null;
            var conn = new NetworkConnection(Session, 0, "localClient", null);
            lock (All) All.Add(conn);
            _localEnd = conn;
            return conn;
        }

        internal static void Dispatch(NetworkPump.EventKind kind, NetworkConnection conn, short msgType, byte[] payload)
        {
            switch (kind)
            {
                case NetworkPump.EventKind.Connect:
                    if (conn.connectionId == 0)
                        Slots[0] = conn;
                    else
                    {
                        conn.connectionId = Slots.Count;
                        Slots.Add(conn);
                    }
                    NetworkPump.Invoke("NetworkServer", Handlers, Warned, MsgType.Connect, conn, payload, false);
                    break;
                case NetworkPump.EventKind.Disconnect:
                    int id = conn.connectionId;
                    if (id >= 0 && id < Slots.Count && Slots[id] == conn) Slots[id] = null;
                    NetworkPump.Invoke("NetworkServer", Handlers, Warned, MsgType.Disconnect, conn, payload, false);
                    break;
                default:
                    NetworkPump.Invoke("NetworkServer", Handlers, Warned, msgType, conn, payload, true);
                    break;
            }
        }
    }
}
