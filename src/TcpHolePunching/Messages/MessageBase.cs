/*
 * Base for the message types: it writes and reads the type code as one Int32, and holds the "><"
 * marker bytes that subclasses append and the sEnded text they read back.
 */
using System.Text;
using System;

namespace TcpHolePunching.Messages
{
    public abstract class MessageBase
    {
        public MessageType MessageType { get; set; }
        public String sEnded { get; set; }
        public byte[] bEnded = Encoding.UTF8.GetBytes("><");

        public MessageBase(MessageType messageType)
        {
            this.MessageType = messageType;
        }

        public virtual void WritePayload(IValueWriter writer)
        {
            writer.WriteInt32((int)this.MessageType);
        }

        public virtual void ReadPayload(IValueReader reader)
        {
            // Replaces the type given to the constructor with the one read from the stream.
            this.MessageType = (MessageType)reader.ReadInt32();
        }
    }
}
