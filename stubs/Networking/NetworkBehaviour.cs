// Stand-in for UnityEngine.Networking (UNet): NetworkInstanceId and NetworkBehaviour. A small working
// replacement written from its callers, not Unity's code.
using System;

namespace UnityEngine.Networking
{
    public struct NetworkInstanceId : IEquatable<NetworkInstanceId>
    {
        readonly uint _value;

        public NetworkInstanceId(uint value)
        {
            _value = value;
        }

        public uint Value => _value;

        public bool Equals(NetworkInstanceId other) => _value == other._value;
        public override bool Equals(object obj) => obj is NetworkInstanceId other && Equals(other);
        public override int GetHashCode() => (int)_value;
        public override string ToString() => _value.ToString();
        public static bool operator ==(NetworkInstanceId a, NetworkInstanceId b) => a._value == b._value;
        public static bool operator !=(NetworkInstanceId a, NetworkInstanceId b) => a._value != b._value;
    }

    // There is no replication system here: the game's stand-in sets these properties itself when it
    // creates or hands out an object.
    public class NetworkBehaviour : MonoBehaviour
    {
        public NetworkInstanceId netId { get; set; }
        public bool isLocalPlayer { get; set; }
        public NetworkConnection connectionToClient { get; set; }
    }
}
