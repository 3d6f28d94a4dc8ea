/*
 * Tests for the TcpHolePunching wire format. Each message round-trips through GetBytes and
 * ReadPayload with its length prefix checked. FrameParser is fed a stream in pieces and given
 * out-of-range lengths. Client.RemoteEndPoint is checked before and after its socket is disposed.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using TcpHolePunching;
using TcpHolePunching.Messages;
using Xunit;

namespace RemoteViewer.Tests
{
    public class MessageTests
    {
        /// <summary>Encodes with GetBytes, checks the length prefix, and decodes into a new message.</summary>
        private static T RoundTrip<T>(T message, int expectedLength) where T : MessageBase, new()
        {
            // GetBytes puts the total frame length in the first four bytes, so the array size and
            // the prefix must both equal expectedLength.
            byte[] bytes = message.GetBytes();
            Assert.Equal(expectedLength, bytes.Length);
            Assert.Equal(expectedLength, BitConverter.ToInt32(bytes, 0));
            T back = new T();
            // The reader starts at byte 0, so ReadPayload also reads the length prefix back into
            // nLength.
            back.ReadPayload(new BufferValueReader(bytes));
            Assert.Equal(message.MessageType, back.MessageType);
            // Every decoded message ends with sEnded set to "><".
            Assert.Equal("><", back.sEnded);
            return back;
        }

        [Fact]
        public void Message_RoundTrips()
        {
            var back = RoundTrip(new Message { sMessage = "hi" }, 20);
            Assert.Equal((20, "hi"), (back.nLength, back.sMessage));
        }

        [Fact]
        public void MouseInformationMessage_RoundTrips()
        {
            var back = RoundTrip(new MouseInformationMessage { sMessage = "abc" }, 21);
            Assert.Equal((21, "abc"), (back.nLength, back.sMessage));
        }

        [Fact]
        public void FileTransferDataMessage_LargerThanTheWritersStartBuffer_RoundTrips()
        {
            byte[] data = Enumerable.Range(0, 2000).Select(i => (byte)i).ToArray();
            // The 2000 data bytes make the message outgrow the writer's starting buffer, so
            // Reserve has to grow it during GetBytes.
            var back = RoundTrip(new FileTransferDataMessage { sMessage = "f", nCounter = 7, bData = data }, 20 + 1 + 8 + 2000 + 2);
            Assert.Equal(("f", 7L), (back.sMessage, back.nCounter));
            Assert.Equal(data, back.bData);
        }

        [Theory]
        [InlineData("127.0.0.1", "127.0.0.2", 45)]
        [InlineData("::1", "fe80::1", 69)]
        public void RequestIntroducerUnregistrationMessage_RoundTrips(string inside, string outside, int length)
        {
            var message = new RequestIntroducerUnregistrationMessage
            {
                InternalPeerEndPoint = new IPEndPoint(IPAddress.Parse(inside), 1620),
                ExternalPeerEndPoint = new IPEndPoint(IPAddress.Parse(outside), 50001),
                sPCID = "PC1"
            };
            var back = RoundTrip(message, length);
            Assert.Equal(message.InternalPeerEndPoint, back.InternalPeerEndPoint);
            Assert.Equal(message.ExternalPeerEndPoint, back.ExternalPeerEndPoint);
            Assert.Equal("PC1", back.sPCID);
        }

        [Fact]
        public void MessageWay_WritesOnlyItsType()
        {
            // MessageWay writes only its four-byte type, with no length prefix.
            byte[] bytes = new MessageWay { MessageType = MessageType.MouseInformation }.GetBytes();
            Assert.Equal(4, bytes.Length);
            var back = new MessageWay();
            back.ReadPayload(new BufferValueReader(bytes));
            Assert.Equal(MessageType.MouseInformation, back.MessageType);
        }
    }

    public class FrameParserTests
    {
        [Fact]
        public void FramesAppendedInPieces_ComeOutWholeAndInOrder()
        {
            // The three frames are 20, 21 and 20 bytes long, 61 bytes in all.
            byte[] first = new Message { sMessage = "hi" }.GetBytes();
            byte[] second = new MouseInformationMessage { sMessage = "abc" }.GetBytes();
            byte[] third = new Message { sMessage = "yo" }.GetBytes();
            byte[] stream = first.Concat(second).Concat(third).ToArray();
            // Its buffer starts at 48 bytes, fewer than the 61 that the last piece leaves in it.
            var parser = new FrameParser(24);

            parser.Append(stream, 2);
            // Two bytes do not even hold the length prefix.
            Assert.Equal(FrameParser.Status.NeedMore, parser.TryRead(out _, out _));
            parser.Append(stream[2..], 8);
            // After 10 bytes the first frame's length of 20 is known, but only 10 of its bytes are
            // buffered.
            Assert.Equal(FrameParser.Status.NeedMore, parser.TryRead(out _, out _));
            // The last 51 bytes complete all three frames at once.
            parser.Append(stream[10..], stream.Length - 10);

            foreach (byte[] expected in new[] { first, second, third })
            {
                Assert.Equal(FrameParser.Status.Ok, parser.TryRead(out byte[] frame, out _));
                Assert.Equal(expected, frame);
            }
            Assert.Equal(FrameParser.Status.NeedMore, parser.TryRead(out _, out _));
            // All 61 bytes were consumed, so nothing remains buffered.
            Assert.Equal(0, parser.Buffered);
        }

        [Theory]
        [InlineData(7)]
        [InlineData(65)]
        public void LengthOutsideEightToTheCap_IsCorrupt(int length)
        {
            // The accepted range is 8 up to the cap of 64, so 7 and 65 are each one outside it.
            // The result is Corrupt, no frame, and an error text that includes the length.
            var parser = new FrameParser(64);
            parser.Append(BitConverter.GetBytes(length), 4);
            Assert.Equal(FrameParser.Status.Corrupt, parser.TryRead(out byte[] frame, out string error));
            Assert.Null(frame);
            Assert.Contains(length.ToString(), error);
        }

        [Fact]
        public void CapBelowEight_Throws()
        {
            // A cap below 8 is rejected when the parser is constructed.
            Assert.Throws<ArgumentOutOfRangeException>(() => new FrameParser(7));
        }
    }

    public class ClientTests
    {
        [Fact]
        public void RemoteEndPoint_IsThePeersWhileConnected_ElseNull()
        {
            // With a null socket, RemoteEndPoint is null rather than throwing.
            Assert.Null(new Client(null).RemoteEndPoint);

            using var listener = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            listener.Bind(new IPEndPoint(IPAddress.Loopback, 0));
            listener.Listen(1);
            using var peer = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            peer.Connect(listener.LocalEndPoint);
            var client = new Client(listener.Accept());

            // The accepted socket's remote endpoint is the peer's local endpoint.
            Assert.Equal(peer.LocalEndPoint, client.RemoteEndPoint);
            client.Socket.Dispose();
            // After the socket is disposed, RemoteEndPoint becomes null instead of throwing.
            Assert.Null(client.RemoteEndPoint);
        }
    }
}
