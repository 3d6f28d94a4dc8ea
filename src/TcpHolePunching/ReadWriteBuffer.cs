using System;

namespace TcpHolePunching
{
    /// <summary>
    /// Byte queue for FrameParser: bytes are appended at the back and read from the front. It
    /// grows past its capacity rather than losing bytes.
    /// </summary>
    public class ReadWriteBuffer
    {
        private byte[] _data;

        public ReadWriteBuffer(int capacity)
        {
            _data = new byte[capacity];
        }

        /// <summary>Bytes held.</summary>
        public int Count { get; private set; }

        /// <summary>Appends the first count bytes of data.</summary>
        public void WriteEx(byte[] data, int count)
        {
            if (Count + count > _data.Length)
            {
                Array.Resize(ref _data, Math.Max(2 * _data.Length, Count + count));
            }

            Buffer.BlockCopy(data, 0, _data, Count, count);
            Count += count;
        }

        /// <summary>Returns the first count bytes, and removes them unless peek.</summary>
        public byte[] Read(int count, bool peek)
        {
            byte[] result = _data.AsSpan(0, count).ToArray();
            if (!peek)
            {
                Buffer.BlockCopy(_data, count, _data, 0, Count - count);
                Count -= count;
            }

            return result;
        }
    }
}
