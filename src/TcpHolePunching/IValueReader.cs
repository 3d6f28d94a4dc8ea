namespace TcpHolePunching
{
    /// <summary>
    /// Reads back what an IValueWriter wrote, in the same order.
    /// </summary>
    public interface IValueReader
    {
        int ReadInt32();
        long ReadInt64();
        byte[] ReadBytes();
    }
}
