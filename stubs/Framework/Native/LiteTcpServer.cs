// Replacement for the maker's library (Util.Net, LiteTcpServer): a small TCP server for QA tools.
// The program builds one and never starts it.
using System;
using System.Net;

namespace Util.Net
{
    public class LiteTcpServerBuilder
    {
        public LiteTcpServerBuilder(int port)
        {
            Port = port;
            IpAddress = IPAddress.Loopback;
        }

        public int Port { get; private set; }

        public IPAddress IpAddress { get; set; }

        public LiteTcpServer Build()
        {
            return new LiteTcpServer(new IPEndPoint(IpAddress, Port));
        }
    }

    public class LiteTcpServer
    {
        internal LiteTcpServer(IPEndPoint endPoint)
        {
            EndPoint = endPoint;
        }

        public IPEndPoint EndPoint { get; private set; }
    }
}
