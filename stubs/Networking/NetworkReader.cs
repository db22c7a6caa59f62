// Stand-in for UnityEngine.Networking (UNet): NetworkReader, the little-endian decoder matching
// NetworkWriter. A small working replacement written from its callers, not Unity's code.
using System;
using System.Text;

namespace UnityEngine.Networking
{
    public class NetworkReader
    {
        readonly byte[] _buffer;
        int _position;

        public NetworkReader(byte[] buffer)
        {
            _buffer = buffer ?? new byte[0];
        }

        public uint Position => (uint)_position;
        public int Length => _buffer.Length;

        public byte ReadByte()
        {
            Require(1);
            return _buffer[_position++];
        }

        public ushort ReadUInt16() => (ushort)ReadLittleEndian(2);
        public int ReadInt32() => (int)ReadLittleEndian(4);
        public uint ReadUInt32() => (uint)ReadLittleEndian(4);
        public float ReadSingle() => BitConverter.Int32BitsToSingle(ReadInt32());

        // A ushort byte count, then that many UTF-8 bytes.
        public string ReadString()
        {
            int count = ReadUInt16();
            if (count == 0) return "";
            Require(count);
            string value = Encoding.UTF8.GetString(_buffer, _position, count);
            _position += count;
            return value;
        }

        uint ReadLittleEndian(int count)
        {
            Require(count);
            uint value = 0;
            for (int i = 0; i < count; i++)
                value |= (uint)_buffer[_position + i] << (8 * i);
            _position += count;
            return value;
        }

        // Reading past the end throws, and the position stays where it was.
        void Require(int count)
        {
            if (_position + count > _buffer.Length)
                throw new IndexOutOfRangeException("NetworkReader: reading " + count + " bytes at " + _position + " is past the end (" + _buffer.Length + ")");
        }
    }
}
