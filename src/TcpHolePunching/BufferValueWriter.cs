/*
 * Appends values at Length and grows Buffer through Reserve whenever a write would not fit. Only
 * the first Length bytes of Buffer hold written data.
 */
using System;

namespace TcpHolePunching
{
    /// <summary>
    /// Writes values into a byte array in BitConverter's byte order, growing the array when a
    /// write does not fit.
    /// </summary>
    public class BufferValueWriter : IValueWriter
    {
        public byte[] Buffer { get; private set; }
        public int Length { get; private set; }

        public BufferValueWriter(byte[] buffer)
        {
            Buffer = buffer;
        }

        public void WriteInt32(int value)
        {
            Reserve(sizeof(int));
            BitConverter.TryWriteBytes(Buffer.AsSpan(Length), value);
            Length += sizeof(int);
        }

        public void WriteInt64(long value)
        {
            Reserve(sizeof(long));
            BitConverter.TryWriteBytes(Buffer.AsSpan(Length), value);
            Length += sizeof(long);
        }

        public void WriteBytes(byte[] value)
        {
            // The length prefix reserves its own four bytes through WriteInt32, before the payload
            // reserves space for itself.
            WriteInt32(value.Length);
            Reserve(value.Length);
            System.Buffer.BlockCopy(value, 0, Buffer, Length, value.Length);
            Length += value.Length;
        }

        private void Reserve(int count)
        {
            if (Length + count <= Buffer.Length)
            {
                return;
            }

            byte[] grown = Buffer;
            // The new size is double the old or the exact need, whichever is larger. For example,
            // a 16-byte buffer with Length 14 that needs 8 more grows to max(32, 22) = 32.
            // Array.Resize allocates a new array, so anyone holding the old Buffer does not see
            // later writes.
            Array.Resize(ref grown, Math.Max(2 * Buffer.Length, Length + count));
            Buffer = grown;
        }
    }
}
