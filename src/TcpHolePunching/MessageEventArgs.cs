/*
 * Event data that carries one text message, in sMessage, to handlers.
 */
using System.Net.Sockets;
using System;

namespace TcpHolePunching
{
	    public class MessageEventArgs : EventArgs
	    {
	        #region Properties
	         public string sMessage { get; set; }
	         #endregion
	    }
}
