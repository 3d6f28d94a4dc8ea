/*
 * Event data for a received message that bundles the sender's endpoint, the message type, a value
 * reader over its contents, and Length and Index integers.
 */
namespace TcpHolePunching
{
	    using TcpHolePunching.Messages;
	    using System.Net;
	    using System.Net.Sockets;
	    using System;


    public class MessageReceivedEventArgs : EventArgs
    {
        #region Properties
         public IPEndPoint From { get; set; }

         public MessageType MessageType  { get; set; }

        public IValueReader MessageReader { get; set; }

         public int Length { get; set; }

         public int Index { get; set; }
        #endregion
    }
}
