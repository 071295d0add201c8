/*
 * Serves in-memory text files over HTTP on the loopback address for tests. The constructor starts
 * an HttpListener and a background thread that answers one request at a time. For each request the
 * thread records its path with the query, then replies 200 with the stored bytes or 404 with an
 * empty body. Add and Requests share the files and requests collections with that thread, and each
 * collection is guarded by a lock on itself. Dispose closes the listener, which makes the blocked
 * GetContext throw and the thread return.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace TrayAgent.Tests
{
    // A plain HTTP server on this machine (127.0.0.1) that serves the files a test gives it and records
    // the paths asked for; it stops when disposed.
    public sealed class LocalServer : IDisposable
    {
        readonly HttpListener listener = new HttpListener();
        readonly Dictionary<string, byte[]> files = new Dictionary<string, byte[]>();
        readonly List<string> requests = new List<string>();

        public LocalServer(int port)
        {
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Binds to port 0 so the system picks a free loopback port, reads that port back and
        /// releases it for the caller.
        /// </summary>
        public static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        public void Add(string path, string text)
        {
            // Adding the same path again replaces its body.
            lock (files)
                files[path] = Encoding.UTF8.GetBytes(text);
        }

        public string[] Requests
        {
            // Returns a copy, so the caller can enumerate it while the serving thread keeps
            // appending.
            get { lock (requests) return requests.ToArray(); }
        }

        void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                // Files are matched on the path alone, so a request for /a.html?x=1 finds the file
                // added as /a.html, while Requests keeps the query as well.
                string path = context.Request.Url.AbsolutePath;
                lock (requests)
                    requests.Add(context.Request.Url.PathAndQuery);
                byte[] body;
                lock (files)
                    files.TryGetValue(path, out body);
                context.Response.StatusCode = body == null ? 404 : 200;
                if (body != null)
                    context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        }

        public void Dispose()
        {
            listener.Close();
        }
    }
}
