/*
 * Event data that hands a newly accepted connection's Socket to event handlers.
 */
using System.Net.Sockets;
using System;

namespace TcpHolePunching
{
	    public class ConnectionAcceptedEventArgs : EventArgs
	    {

	        #region Properties
	         public Socket Socket { get; set; }
	        #endregion
	    }
}
