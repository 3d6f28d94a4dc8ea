/*
 * Serializes a message by having it write its payload into a BufferValueWriter, then copying out
 * the written bytes.
 */
namespace TcpHolePunching
{
    public static class MessageExtensions
    {
        public static byte[] GetBytes(this TcpHolePunching.Messages.MessageBase messageBase)
        {
            BufferValueWriter writer = new(new byte[1024]);
            messageBase.WritePayload(writer);
            byte[] bytes = new byte[writer.Length];
            // Copies only writer.Length bytes, dropping the unused tail of the 1024-byte working
            // buffer.
            System.Buffer.BlockCopy(writer.Buffer, 0, bytes, 0, bytes.Length);
            
            return bytes;
        }
    }
}
