// Replacement for the maker's library (Util.Net, LiteTcpServer): a small TCP server for QA tools.
// Build() starts listening on the end point; each connection is logged and closed (the program
// registers no handlers). The listener stops when the process exits.
using System;
using System.Net;
using System.Net.Sockets;
using Util.IO;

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
        readonly TcpListener listener;

        internal LiteTcpServer(IPEndPoint endPoint)
        {
            EndPoint = endPoint;
            listener = new TcpListener(endPoint);
            listener.Start();
            AppDomain.CurrentDomain.ProcessExit += (sender, e) => listener.Stop();
            Log.Info("QA server listens on {0}", endPoint);
            listener.BeginAcceptTcpClient(OnAccept, null);
        }

        public IPEndPoint EndPoint { get; private set; }

        void OnAccept(IAsyncResult result)
        {
            TcpClient client;
            try
            {
                client = listener.EndAcceptTcpClient(result);
            }
            catch (ObjectDisposedException)
            {
                return;
            }
            catch (SocketException ex)
            {
                Log.Warn("QA server: accept failed", ex);
                return;
            }
            using (client)
                Log.Info("QA server: connection from {0}", client.Client.RemoteEndPoint);
            listener.BeginAcceptTcpClient(OnAccept, null);
        }
    }
}
