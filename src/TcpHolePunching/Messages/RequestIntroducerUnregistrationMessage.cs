/*
 * Serializes a RequestIntroducerUnregistration message. It writes a computed Int32 length, the
 * base type code, then the internal and external endpoints, each as address bytes followed by an
 * Int32 port. The sPCID as UTF-8 and the marker bytes come last. ReadPayload rebuilds both
 * IPEndPoints by reading these fields in the same order.
 */
using System.Text;
using System.Net;

namespace TcpHolePunching.Messages
{
    public class RequestIntroducerUnregistrationMessage : MessageBase
    {
        public int nLength { get; set; }
        public IPEndPoint InternalPeerEndPoint { get; set; }
        public IPEndPoint ExternalPeerEndPoint { get; set; }
        public string sPCID { get; set; }

        public RequestIntroducerUnregistrationMessage() : base(MessageType.RequestIntroducerUnregistration) { }

        public override void WritePayload(IValueWriter writer)
        {
            byte[] internalPeerAddress = InternalPeerEndPoint.Address.GetAddressBytes();
            byte[] externalPeerAddress = ExternalPeerEndPoint.Address.GetAddressBytes();
            byte[] pcidBytes = Encoding.UTF8.GetBytes(this.sPCID);
            // An address is 4 bytes for IPv4 and 16 for IPv6; for example, two IPv4 endpoints and
            // sPCID "AB" give 32+4+4+2+2=44.
            this.nLength = 32 + internalPeerAddress.Length + externalPeerAddress.Length + pcidBytes.Length + bEnded.Length;
            writer.WriteInt32(nLength);
            base.WritePayload(writer);
            writer.WriteBytes(internalPeerAddress);
            // The port goes out as a full Int32 and must be read back with ReadInt32 before the
            // next address.
            writer.WriteInt32(InternalPeerEndPoint.Port);
            writer.WriteBytes(externalPeerAddress);
            writer.WriteInt32(ExternalPeerEndPoint.Port);
            writer.WriteBytes(pcidBytes);
            writer.WriteBytes(bEnded);
        }

        public override void ReadPayload(IValueReader reader)
        {
            this.nLength = reader.ReadInt32();
            base.ReadPayload(reader);
            // The IPAddress constructor throws ArgumentException unless the byte array it reads
            // has 4 or 16 bytes.
            IPAddress internalAddress = new IPAddress(reader.ReadBytes());
            this.InternalPeerEndPoint = new IPEndPoint(internalAddress, reader.ReadInt32());
            IPAddress externalAddress = new IPAddress(reader.ReadBytes());
            this.ExternalPeerEndPoint = new IPEndPoint(externalAddress, reader.ReadInt32());
            this.sPCID = Encoding.UTF8.GetString(reader.ReadBytes());
            sEnded = Encoding.UTF8.GetString(reader.ReadBytes());
        }
    }
}
