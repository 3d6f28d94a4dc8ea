/*
 * EventArgs payload holding a destination endpoint, a message type and a length as settable
 * properties.
 */
using TcpHolePunching.Messages;
using System.Net;
using System;

namespace TcpHolePunching
{
    public class MessageSentEventArgs : EventArgs
    {
        public EndPoint To { get; set; }
        public MessageType Type { get; set; }
        public int Length { get; set; }
    }
}
