/*
 * Reads values in sequence from a fixed array, keeping a private position so each read picks up
 * where the last one ended. Its layout matches BufferValueWriter's.
 */
using System;

namespace TcpHolePunching
{
    /// <summary>
    /// Reads values from a byte array, from its first byte, in BitConverter's byte order.
    /// </summary>
    public class BufferValueReader : IValueReader
    {
        private readonly byte[] _buffer;
        private int _position;

        public BufferValueReader(byte[] buffer)
        {
            _buffer = buffer;
        }

        public int ReadInt32()
        {
            int value = BitConverter.ToInt32(_buffer, _position);
            _position += sizeof(int);
            return value;
        }

        public long ReadInt64()
        {
            long value = BitConverter.ToInt64(_buffer, _position);
            _position += sizeof(long);
            return value;
        }

        public byte[] ReadBytes()
        {
            // Expects WriteBytes' layout: an Int32 count, then that many bytes. AsSpan throws if
            // the count runs past the array's end.
            int length = ReadInt32();
            byte[] value = _buffer.AsSpan(_position, length).ToArray();
            _position += length;
            return value;
        }
    }
}
