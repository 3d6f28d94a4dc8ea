/*
 * A message with no fields beyond the base type code, tagged Internal, so its payload is that
 * single Int32.
 */
namespace TcpHolePunching.Messages
{
    public class MessageWay : MessageBase
    {
        public MessageWay() : base(MessageType.Internal) { }

        public override void WritePayload(IValueWriter writer)
        {
            base.WritePayload(writer);
        }

        public override void ReadPayload(IValueReader reader)
        {
            base.ReadPayload(reader);
        }
    }
}
