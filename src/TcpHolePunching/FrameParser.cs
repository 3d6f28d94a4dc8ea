namespace TcpHolePunching
{
    using System;

    /// <summary>
    /// Length-prefix frame parser with an accumulation buffer.
    ///
    /// Contract:
    ///   frame = [int32 L] [type + payload]
    ///   L is the TOTAL frame size including the length field.
    ///   L must be in [8, maxFrameSize]; anything else is fatal — the
    ///   caller must close the connection.
    ///
    /// The parser only carves frames out of a byte stream; interpreting
    /// the frame contents is left to the caller.
    /// </summary>
    public sealed class FrameParser
    {
        public enum Status
        {
            Ok,       // frame is a complete frame
            NeedMore, // incomplete; caller reads more
            Corrupt   // fatal; caller closes
        }

        private const int MinFrame = 8;

        readonly ReadWriteBuffer _buf;
        private readonly int _maxFrame;

        public FrameParser(int maxFrameSize)
        {
            // A cap below 8 could never admit a legal frame, so it is refused at construction.
            if (maxFrameSize < MinFrame)
            {
                throw new ArgumentOutOfRangeException(nameof(maxFrameSize));
            }

            _maxFrame = maxFrameSize;
            // Capacity is twice the largest legal frame, e.g. 2 × 4096 = 8192 bytes.
            _buf = new ReadWriteBuffer(2 * maxFrameSize);
        }

        /// <summary>Append received bytes. TryRead enforces the frame cap.</summary>
        public void Append(byte[] data, int count)
        {
            // Zero or negative counts append nothing, so an empty receive cannot shift the stream.
            if (count <= 0)
            {
                return;
            }

            _buf.WriteEx(data, count);
        }

        /// <summary>
        /// Try to carve one complete frame off the front of the buffer.
        /// On Ok, <paramref name="frame"/> holds the frame bytes. On Corrupt,
        /// <paramref name="error"/> describes the problem.
        /// </summary>
        public Status TryRead(out byte[] frame, out string error)
        {
            frame = null;
            error = null;

            // The length field needs four bytes, so nothing is decided until they arrive.
            if (_buf.Count < 4)
            {
                return Status.NeedMore;
            }

            // BitConverter uses the machine's byte order, so both peers must share it.
            int L = BitConverter.ToInt32(_buf.Read(4, true), 0);
            // Checked before waiting for the body: a huge L is fatal at once instead of stalling
            // for bytes that may never fit.
            if (L < MinFrame || L > _maxFrame)
            {
                error = $"bad frame length {L} (buffered {_buf.Count}, max {_maxFrame})";
                return Status.Corrupt;
            }

            // L counts its own four bytes, e.g. L = 20 with 12 buffered returns NeedMore.
            if (_buf.Count < L)
            {
                return Status.NeedMore;
            }

            frame = _buf.Read(L, false);
            return Status.Ok;
        }

        /// <summary>Bytes currently buffered.</summary>
        public int Buffered => _buf.Count;
    }
}
