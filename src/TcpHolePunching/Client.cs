/*
 * Holds one socket with a 64 KiB buffer, an optional partner endpoint and a FrameParser property
 * that callers set themselves.
 */
using System;
using System.Net;
using System.Net.Sockets;

namespace TcpHolePunching
{
    public class Client
    {
        public Socket Socket { get; set; }
        public byte[] Buffer { get; set; }
        public FrameParser Frames { get; set; }
        public EndPoint RemoteEndPointPartner { get; set; } // Remote EndPoint of the record associated with the client

        public Client(Socket socket, EndPoint remoteEndPointPartner = null)
        {
            Socket = socket;
            Buffer = new byte[65536];

            // A null partner leaves the property at its default of null.
            if (remoteEndPointPartner != null)
            {
                RemoteEndPointPartner = remoteEndPointPartner;
            }
        }

        /// <summary>
        /// Returns null instead of throwing when there is no socket or when reading the remote
        /// endpoint fails, e.g. after the socket is closed.
        /// </summary>
        public EndPoint RemoteEndPoint
        {
            get
            {
                if (Socket == null)
                {
                    return null;
                }

                try
                {
                    return Socket.RemoteEndPoint;
                }
                catch (Exception)
                {
                    return null;
                }
            }
        }
    }
}
