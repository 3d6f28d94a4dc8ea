/*
 * Encodes four messages into one byte stream, sends it to itself over a loopback TCP connection in
 * 7-byte pieces, and decodes what arrives. A background task does the sending while the main
 * thread receives. Each receive is appended to the accepted Client's FrameParser, which is then
 * drained of whole frames. Describe picks the message class from the type field and prints the
 * decoded fields. The exit code is 1 for wrong arguments, 2 for a corrupt stream and 0 otherwise.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using TcpHolePunching;
using TcpHolePunching.Messages;

namespace TcpHolePunchingExample
{
    /// <summary>
    /// Sends the four sized messages over a loopback TCP connection to itself and prints what the
    /// accepting side carves out of the stream.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            // Exactly four arguments are needed: text, mouse text, a file path and a PC ID. Any
            // other count prints the usage line and returns 1.
            if (args.Length != 4)
            {
                Console.WriteLine("usage: TcpHolePunchingExample <text> <mouse text> <file> <PC ID>");
                return 1;
            }

            using var listener = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            // Port 0 lets the system choose a free loopback port, and the sender connects to
            // whatever LocalEndPoint then reports.
            listener.Bind(new IPEndPoint(IPAddress.Loopback, 0));
            // The sender connects before Accept runs, so the pending connection waits in this
            // backlog of one.
            listener.Listen(1);
            using var sender = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            sender.Connect(listener.LocalEndPoint);
            // A frame, and so the file, may be up to 1 MiB.
            var client = new Client(listener.Accept()) { Frames = new FrameParser(1 << 20) };

            // File.ReadAllBytes runs here, before anything is sent, so a missing file throws at
            // this point. The unregistration message carries the sender's own endpoint and the
            // listener's endpoint.
            MessageBase[] messages =
            {
                new Message { sMessage = args[0] },
                new MouseInformationMessage { sMessage = args[1] },
                new FileTransferDataMessage { sMessage = args[2], bData = File.ReadAllBytes(args[2]), nCounter = 0 },
                new RequestIntroducerUnregistrationMessage
                {
                    sPCID = args[3],
                    InternalPeerEndPoint = (IPEndPoint)sender.LocalEndPoint,
                    ExternalPeerEndPoint = (IPEndPoint)sender.RemoteEndPoint
                }
            };
            // GetBytes gives each message as a length-prefixed frame, and the frames are simply
            // concatenated. Only the length fields mark where one ends and the next begins.
            byte[] stream = messages.SelectMany(m => m.GetBytes()).ToArray();
            // Written in small pieces, so that frames cross receive boundaries.
            Task sending = Task.Run(() =>
            {
                // Math.Min shortens the last piece, so a 20-byte stream goes out as 7, 7 and 6
                // bytes.
                for (int offset = 0; offset < stream.Length; offset += 7)
                    sender.Send(stream, offset, Math.Min(7, stream.Length - offset), SocketFlags.None);
            });

            // The loop counts decoded frames, not bytes. It stops after one frame per message, or
            // earlier if Receive returns 0 because the peer closed.
            for (int received = 0; received < messages.Length;)
            {
                // Receive returns as soon as any bytes are available, so count is unrelated to
                // frame boundaries.
                int count = client.Socket.Receive(client.Buffer);
                if (count == 0)
                    break;
                // Only the first count bytes are appended; the rest of the shared Buffer still
                // holds bytes from earlier receives.
                client.Frames.Append(client.Buffer, count);

                FrameParser.Status status;
                // One receive can complete several frames or none at all. Draining until NeedMore
                // ensures every complete frame is handled before blocking in Receive again.
                while ((status = client.Frames.TryRead(out byte[] frame, out string error)) != FrameParser.Status.NeedMore)
                {
                    // Once a length is rejected the stream cannot be resynchronised, so the
                    // connection is closed and the program returns 2.
                    if (status == FrameParser.Status.Corrupt)
                    {
                        Console.WriteLine("corrupt stream: " + error);
                        client.Socket.Close();
                        return 2;
                    }

                    Console.WriteLine(Describe(frame));
                    received++;
                }
            }

            // Wait rethrows, wrapped in an AggregateException, any exception the sending task hit,
            // so a failed send does not end in a 0 exit code.
            sending.Wait();
            client.Socket.Close();
            return 0;
        }

        /// <summary>The type follows the frame's length; the matching class decodes the rest.</summary>
        private static string Describe(byte[] frame)
        {
            var reader = new BufferValueReader(frame);
            // Every frame starts with its Int32 length, so the type sits at offset 4. An undefined
            // value still casts without error and falls through to default.
            switch ((MessageType)BitConverter.ToInt32(frame, 4))
            {
                case MessageType.Internal:
                    var message = new Message();
                    // The reader starts at byte 0, so ReadPayload consumes the length prefix as
                    // well; that is why nLength can be printed.
                    message.ReadPayload(reader);
                    return $"{message.MessageType} nLength={message.nLength} sMessage={message.sMessage}";
                case MessageType.MouseInformation:
                    var mouse = new MouseInformationMessage();
                    mouse.ReadPayload(reader);
                    return $"{mouse.MessageType} nLength={mouse.nLength} sMessage={mouse.sMessage}";
                case MessageType.FileTransferData:
                    var file = new FileTransferDataMessage();
                    file.ReadPayload(reader);
                    // Only the size of the file data is printed, not its contents.
                    return $"{file.MessageType} nLength={file.nLength} file={file.sMessage} bytes={file.bData.Length} nCounter={file.nCounter}";
                case MessageType.RequestIntroducerUnregistration:
                    var unregistration = new RequestIntroducerUnregistrationMessage();
                    unregistration.ReadPayload(reader);
                    return $"{unregistration.MessageType} nLength={unregistration.nLength} sPCID={unregistration.sPCID} " +
                           $"internal={unregistration.InternalPeerEndPoint} external={unregistration.ExternalPeerEndPoint}";
                default:
                    return "unknown message type";
            }
        }
    }
}
