/*
 * RecordingServer starts listening on a free loopback port when constructed and serves requests on
 * a background loop. It answers each request with the current Status and ResponseBody. It keeps
 * only the latest request and its body for tests to inspect after their call returns.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace APIClientLibrary.Tests
{
    /// <summary>
    /// An HttpListener on 127.0.0.1 that records the last request it receives and answers with
    /// the given status and body.
    /// </summary>
    internal sealed class RecordingServer : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();

        public RecordingServer()
        {
            // Binding to port 0 lets the OS choose a free port. The port is read, released, and
            // then reused for the HttpListener prefix.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            listener.Prefixes.Add("http://127.0.0.1:" + Port + "/");
            listener.Start();
            Task.Run(ServeAsync);
        }

        public int Port { get; }
        public int Status { get; set; } = 200;
        public string ResponseBody { get; set; } = string.Empty;
        public HttpListenerRequest Request { get; private set; }
        public string Body { get; private set; }

        private async Task ServeAsync()
        {
            while (listener.IsListening)
            {
                var context = await listener.GetContextAsync();
                using (var reader = new StreamReader(context.Request.InputStream))
                {
                    // The body is read before Request is published and before the response is
                    // written. A caller that has received its response can therefore read both
                    // values.
                    Body = await reader.ReadToEndAsync();
                }
                Request = context.Request;
                context.Response.StatusCode = Status;
                await context.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(ResponseBody));
                context.Response.Close();
            }
        }

        public void Dispose()
        {
            // Closing the listener makes IsListening false, which ends the serve loop.
            listener.Close();
        }
    }
}
