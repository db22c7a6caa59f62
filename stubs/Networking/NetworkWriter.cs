// Stand-in for UnityEngine.Networking (UNet): NetworkWriter, the little-endian byte encoder that
// messages serialize into. A small working replacement written from its callers, not Unity's code.
using System;
using System.Text;

namespace UnityEngine.Networking
{
    /// <summary>
    /// Appends values to a byte buffer that grows at least twofold when full: integers and float
    /// bits go low byte first, strings as a ushort byte count then UTF-8. ToArray copies only the
    /// written bytes.
    /// </summary>
    public class NetworkWriter
    {
        byte[] _buffer = new byte[64];
        int _length;

        public NetworkWriter() { }

        public byte[] ToArray()
        {
            var result = new byte[_length];
            Buffer.BlockCopy(_buffer, 0, result, 0, _length);
            return result;
        }

        public void Write(byte value)
        {
            Reserve(1);
            _buffer[_length++] = value;
        }

        public void Write(ushort value) => WriteLittleEndian(value, 2);
        public void Write(int value) => WriteLittleEndian((uint)value, 4);
        public void Write(uint value) => WriteLittleEndian(value, 4);
        public void Write(float value) => Write(BitConverter.SingleToInt32Bits(value));

        // UTF-8 bytes after a ushort byte count; null is written as the empty string.
        public void Write(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                Write((ushort)0);
                return;
            }
            byte[] bytes = Encoding.UTF8.GetBytes(value);
            if (bytes.Length > ushort.MaxValue)
                throw new ArgumentOutOfRangeException(nameof(value), "NetworkWriter: string is longer than 65535 UTF-8 bytes");
            Write((ushort)bytes.Length);
            Reserve(bytes.Length);
            Buffer.BlockCopy(bytes, 0, _buffer, _length, bytes.Length);
            _length += bytes.Length;
        }

        void WriteLittleEndian(uint value, int count)
        {
            Reserve(count);
            for (int i = 0; i < count; i++)
                _buffer[_length++] = (byte)(value >> (8 * i));
        }

        void Reserve(int count)
        {
            if (_length + count > _buffer.Length)
                Array.Resize(ref _buffer, Math.Max(_buffer.Length * 2, _length + count));
        }
    }
}
