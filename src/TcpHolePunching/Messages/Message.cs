/*
 * Serializes an Internal text message as a computed Int32 length, the base type code, the UTF-8
 * text and the marker bytes, and reads them back in that order.
 */
using System.Text;
using System;
namespace TcpHolePunching.Messages
{
    public class Message : MessageBase
    {
        public int nLength { get; set; }
        public String sMessage { get; set; }

        public Message() : base(MessageType.Internal) { }

        public override void WritePayload(IValueWriter writer)
        {
            // Encoding.GetBytes throws ArgumentNullException if sMessage is null.
            byte[] messageBytes = Encoding.UTF8.GetBytes(this.sMessage);
            // This value is recomputed on each write; for example, the text "hello" gives
            // 16+5+2=23.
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
