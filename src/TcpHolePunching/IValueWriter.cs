namespace TcpHolePunching
{
    public interface IValueWriter
    {
        void WriteInt32(int value);
        void WriteInt64(long value);
        /// <summary>Writes the array's length as an Int32, then its bytes.</summary>
        void WriteBytes(byte[] value);
    }
}
