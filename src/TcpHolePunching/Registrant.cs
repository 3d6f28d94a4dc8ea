/*
 * A plain data record for one peer: its internal and external endpoints, an sPCID string and a
 * DateTime.
 */
using System;
using System.Net;

namespace TcpHolePunching
{
    public class Registrant
    {
        public IPEndPoint InternalEndPoint { get; set; }
        public IPEndPoint ExternalEndPoint { get; set; }
        public String sPCID { get; set; }
        public DateTime dtTime { get; set; }
    }
}
