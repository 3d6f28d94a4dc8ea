/*
 * Serializes a MouseInformation message as a computed Int32 length, the base type code, UTF-8 text
 * and the marker bytes, reading them back in the same order.
 */
using System.Text;
using System;

namespace TcpHolePunching.Messages
{
    public class MouseInformationMessage : MessageBase
    {
        public int nLength { get; set; }
        public String sMessage { get; set; }

        public MouseInformationMessage() : base(MessageType.MouseInformation) { }

        public override void WritePayload(IValueWriter writer)
        {
            byte[] messageBytes = Encoding.UTF8.GetBytes(this.sMessage);
            // This value is recomputed on each write, so any preset value is replaced; for
            // example, text of 10 UTF-8 bytes gives 16+10+2=28.
            this.nLength = 16 + messageBytes.Length + bEnded.Length;
            writer.WriteInt32(nLength);
            base.WritePayload(writer);
            writer.WriteBytes(messageBytes);
            writer.WriteBytes(bEnded);
        }

        public override void ReadPayload(IValueReader reader)
        {
            this.nLength = reader.ReadInt32();
            base.ReadPayload(reader);
            this.sMessage = Encoding.UTF8.GetString(reader.ReadBytes());
            sEnded = Encoding.UTF8.GetString(reader.ReadBytes());
        }
    }
}
