namespace TcpHolePunching
{
    public static class MessageExtensions
    {
        public static byte[] GetBytes(this TcpHolePunching.Messages.MessageBase messageBase)
        {
            // The writer starts on a 1024-byte buffer; Length is the count actually written.
            BufferValueWriter br = new(new byte[1024]);
            messageBase.WritePayload(br);
            // Copies only the written bytes, so unused buffer space is not sent.
            byte[] tempBytes = new byte[br.Length];
            System.Buffer.BlockCopy(br.Buffer, 0, tempBytes, 0, tempBytes.Length);
            
            return tempBytes;
        }
    }
}
