// Stands in for the web servers the app calls (see LicenceServer and CloudBackupServer): a plain
// HTTP listener on 127.0.0.1 only.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace StandIn.Servers
{
    public abstract class HttpStub
    {
        HttpListener listener;

        /// <summary>The port listened on; a free one is chosen when 0 is asked for.</summary>
        public int Port { get; private set; }

        protected HttpStub(int port) { Port = port; }

        public HttpStub Start()
        {
            if (Port == 0)
            {
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                Port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
            }
            listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{Port}/");
            listener.Start();
            new Thread(Listen) { IsBackground = true }.Start();
            return this;
        }

        public void Stop() => listener.Close();

        void Listen()
        {
            while (true)
            {
                HttpListenerContext context;
                try { context = listener.GetContext(); }
                catch { return; }
                ThreadPool.QueueUserWorkItem(_ => Serve(context));
            }
        }

        void Serve(HttpListenerContext context)
        {
            try
            {
                Console.WriteLine($"{GetType().Name}: {context.Request.HttpMethod} {context.Request.Url.PathAndQuery}");
                Handle(context.Request, context.Response);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"{GetType().Name}: {ex.Message}");
                context.Response.StatusCode = 500;
            }
            finally
            {
                try { context.Response.Close(); } catch { }
            }
        }

        protected abstract void Handle(HttpListenerRequest request, HttpListenerResponse response);

        protected static void Reply(HttpListenerResponse response, string body, string contentType = "application/json; charset=utf-8")
        {
            Reply(response, Encoding.UTF8.GetBytes(body), contentType);
        }

        protected static void Reply(HttpListenerResponse response, byte[] body, string contentType)
        {
            response.ContentType = contentType;
            response.ContentLength64 = body.Length;
            response.OutputStream.Write(body, 0, body.Length);
        }

        protected static byte[] ReadBody(HttpListenerRequest request)
        {
            using (var memory = new MemoryStream())
            {
                request.InputStream.CopyTo(memory);
                return memory.ToArray();
            }
        }
    }
}
