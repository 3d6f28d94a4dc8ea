/*
 * Serializes a FileTransferData message as a computed Int32 length, the base type code, UTF-8
 * text, an Int64 counter, the raw data bytes and the "><" marker bytes. ReadPayload consumes the
 * same fields in the same order.
 */
using System.Text;
using System;
namespace TcpHolePunching.Messages
{
    public class FileTransferDataMessage : MessageBase
    {
        public int nLength { get; set; }
        public String sMessage { get; set; }
        public long nCounter { get; set; }
        public byte[] bData { get; set; }

        public FileTransferDataMessage() : base(MessageType.FileTransferData) { }

        public override void WritePayload(IValueWriter writer)
        {
            byte[] messageBytes = Encoding.UTF8.GetBytes(this.sMessage);
            // This value is recomputed on every write and replaces any preset value. For example,
            // a 2-byte message, 100 data bytes and the 2 marker bytes give 20+2+8+100+2=132.
            this.nLength = 20 + messageBytes.Length + sizeof(long) + this.bData.Length + bEnded.Length;
            writer.WriteInt32(nLength);
            base.WritePayload(writer);
            writer.WriteBytes(messageBytes);
            writer.WriteInt64(this.nCounter);
            writer.WriteBytes(this.bData);
            writer.WriteBytes(bEnded);
        }

        public override void ReadPayload(IValueReader reader)
        {
            this.nLength = reader.ReadInt32();
            base.ReadPayload(reader);
            this.sMessage = Encoding.UTF8.GetString(reader.ReadBytes());
            this.nCounter = reader.ReadInt64();
            this.bData = reader.ReadBytes();
            sEnded = Encoding.UTF8.GetString(reader.ReadBytes());
        }
    }
}
