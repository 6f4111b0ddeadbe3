/*
 * Each test builds one of these, points the client at Url and then reads the reply it produced or
 * the body it sent. The constructor registers the prefix and starts the listener before Serve
 * begins, so a request sent right after construction is not refused. Dispose closes the listener,
 * which makes the pending GetContextAsync throw and ends the Serve loop.
 */
using Newtonsoft.Json;
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace ExcelFlow.Tests
{
    /// <summary>
    /// A chat-completions service on 127.0.0.1 that answers every request with the given status and
    /// reply text, and keeps the last request body.
    /// </summary>
    internal sealed class ChatService : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly int _status;
        private readonly string _reply;

        public ChatService(string reply, int status = 200)
        {
            _reply = reply;
            _status = status;
            // HttpListener requires a prefix that ends in "/", hence the trailing slash; the
            // client tests' unreachable case drops it without effect, because nothing listens on
            // that port.
            Url = $"http://127.0.0.1:{FreePort()}/v1/chat/completions/";
            _listener.Prefixes.Add(Url);
            _listener.Start();
            // Serve is not awaited: it keeps answering until Dispose, and each test only looks at
            // LastRequest after its own request has completed.
            Task.Run(Serve);
        }

        public string Url { get; }

        public string LastRequest { get; private set; }

        public static int FreePort()
        {
            // Port 0 lets the operating system choose a free port; the probe is stopped at once so
            // the listener, or nobody, can take it.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        private async Task Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    // Closing the listener makes this throw, which is the only way out of the loop
                    // besides IsListening turning false.
                    context = await _listener.GetContextAsync();
                }
                catch (Exception)
                {
                    return;
                }
                using (var reader = new StreamReader(context.Request.InputStream))
                {
                    // Each request overwrites LastRequest, so it always holds the body of the most
                    // recent call.
                    LastRequest = reader.ReadToEnd();
                }
                // Builds the chat-completions shape, so the client's parser finds the reply text
                // at choices[0].message.content.
                byte[] body = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(
                    new { choices = new[] { new { message = new { role = "assistant", content = _reply } } } }));
                // Status and content type have to be set before the first write to OutputStream,
                // because that write sends the headers.
                context.Response.StatusCode = _status;
                context.Response.ContentType = "application/json";
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        }

        public void Dispose()
        {
            _listener.Close();
        }
    }
}
