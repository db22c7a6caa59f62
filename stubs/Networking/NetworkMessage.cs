// Stand-in for UnityEngine.Networking (UNet): MessageBase, NetworkMessage, NetworkMessageDelegate and
// MsgType. A small working replacement written from its callers, not Unity's code.
namespace UnityEngine.Networking
{
    public class MessageBase
    {
        public virtual void Serialize(NetworkWriter writer) { }
        public virtual void Deserialize(NetworkReader reader) { }
    }

    public delegate void NetworkMessageDelegate(NetworkMessage netMsg);

    // What a handler receives: the type, the connection it came in on and a reader over its payload
    // (empty for Connect and Disconnect).
    public class NetworkMessage
    {
        public short msgType;
        public NetworkConnection conn;
        public NetworkReader reader;

        public TMsg ReadMessage<TMsg>() where TMsg : MessageBase, new()
        {
            var msg = new TMsg();
            msg.Deserialize(reader);
            return msg;
        }

        public void ReadMessage<TMsg>(TMsg msg) where TMsg : MessageBase
        {
            msg.Deserialize(reader);
        }
    }

    public static class MsgType
    {
        public const short Connect = 32;
        public const short Disconnect = 33;
    }
}
