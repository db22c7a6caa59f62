// Stand-in for UnityEngine.Networking (UNet): NetworkClient and ClientScene.ConnectLocalServer. A client
// either connects over TCP to 127.0.0.1 or is the host's in-process local client; its handlers run
// during frames (see NetworkPump). A small working replacement written from its callers, not Unity's code.
using System.Collections.Generic;
using System.Net.Sockets;

namespace UnityEngine.Networking
{
    public class NetworkClient
    {
        static readonly List<NetworkClient> Clients = new List<NetworkClient>();

        readonly Dictionary<short, NetworkMessageDelegate> _handlers = new Dictionary<short, NetworkMessageDelegate>();
        readonly HashSet<short> _warned = new HashSet<short>();

        // A client joins allClients when constructed and leaves it on Shutdown.
        public NetworkClient()
        {
            Clients.Add(this);
        }

        public static List<NetworkClient> allClients => Clients;
        public static bool active => Clients.Count > 0;

        internal bool IsShutdown { get; private set; }

        // Created by Connect (so it exists while connecting); kept after a disconnect.
        public NetworkConnection connection { get; private set; }

        // True once the Connect has been dispatched during a frame, false once the connection closes.
        public bool isConnected => connection != null && connection.isConnected;

        // Non-blocking: the TCP connect runs on the connection's thread. A refused or failed connect is
        // not retried: the client stays disconnected, logs a warning and gets its Disconnect handler
        // during a frame. The client side of a TCP connection has connectionId 1.
        public void Connect(string serverIp, int serverPort)
        {
            if (IsShutdown)
            {
                Debug.LogError("NetworkClient.Connect: this client has been shut down");
                return;
            }
            if (connection != null && !connection.IsClosed)
            {
                Debug.LogError("NetworkClient.Connect: already connected or connecting");
                return;
            }
            NetworkPump.EnsureHooked();
            connection = new NetworkConnection(this, 1, serverIp + ":" + serverPort, new TcpClient(AddressFamily.InterNetwork));
            connection.StartThread(serverIp, serverPort);
        }

        public bool Send(short msgType, MessageBase msg)
        {
            if (!isConnected)
            {
                Debug.LogError("NetworkClient.Send: not connected");
                return false;
            }
            return connection.Send(msgType, msg);
        }

        // A second registration for the same type replaces the first.
        public void RegisterHandler(short msgType, NetworkMessageDelegate handler)
        {
            _handlers[msgType] = handler;
        }

        // Closes the connection; this client's Disconnect handler still runs during the next frame.
        public void Disconnect()
        {
            connection?.Close();
        }

        // Closes the connection without calling any more of this client's handlers and removes it from
        // allClients.
        public void Shutdown()
        {
            if (IsShutdown) return;
            IsShutdown = true;
            Clients.Remove(this);
            connection?.Close();
            connection?.JoinThread();
        }

        public static void ShutdownAll()
        {
            foreach (NetworkClient client in Clients.ToArray()) client.Shutdown();
        }

        internal void SetLocalConnection(NetworkConnection conn)
        {
            connection = conn;
        }

        internal void Dispatch(NetworkPump.EventKind kind, NetworkConnection conn, short msgType, byte[] payload)
        {
            switch (kind)
            {
                case NetworkPump.EventKind.Connect:
                    NetworkPump.Invoke("NetworkClient", _handlers, _warned, MsgType.Connect, conn, payload, false);
                    break;
                case NetworkPump.EventKind.Disconnect:
                    if (!conn.Announced) Debug.LogWarning("NetworkClient: could not connect to " + conn.address);
                    NetworkPump.Invoke("NetworkClient", _handlers, _warned, MsgType.Disconnect, conn, payload, false);
                    break;
                default:
                    NetworkPump.Invoke("NetworkClient", _handlers, _warned, msgType, conn, payload, true);
                    break;
            }
        }
    }

    public static class ClientScene
    {
        // The host's own client, linked in-process to the running server as its connection 0. Messages
        // both ways go through NetworkPump's queue, so they too arrive during a frame. Both the server's
        // and this client's Connect handlers run during the next frame. Null (with an error) when no
        // server is listening or a local client is already linked.
        public static NetworkClient ConnectLocalServer()
        {
            if (!NetworkServer.active)
            {
                Debug.LogError("ClientScene.ConnectLocalServer: no server is active");
                return null;
            }
            NetworkConnection serverEnd = NetworkServer.AddLocalConnection();
            if (serverEnd == null)
            {
                Debug.LogError("ClientScene.ConnectLocalServer: a local client is already connected");
                return null;
            }
            var client = new NetworkClient();
            var clientEnd = new NetworkConnection(client, 0, "localServer", null);
            clientEnd.Peer = serverEnd;
            serverEnd.Peer = clientEnd;
            client.SetLocalConnection(clientEnd);
            NetworkPump.EnsureHooked();
            NetworkPump.Enqueue(serverEnd, NetworkPump.EventKind.Connect, MsgType.Connect, null);
            NetworkPump.Enqueue(clientEnd, NetworkPump.EventKind.Connect, MsgType.Connect, null);
            return client;
        }
    }
}
