/*
 * Runs a background loop that takes one request at a time, counts it, passes it to the test's
 * handler and then closes the response; bodies go both ways as UTF-8.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace MivaDor.Tests
{
    /// <summary>
    /// An HttpListener on 127.0.0.1 and a free port that answers each request through handle.
    /// </summary>
    sealed class TestServer : IDisposable
    {
        readonly HttpListener listener = new HttpListener();
        int requests;
        public string Url { get; }
        public int Requests => requests;

        public TestServer(Action<HttpListenerContext> handle)
        {
            // Port 0 lets the system pick a free port; the probe is stopped so the HttpListener
            // can bind that same port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Url = $"http://127.0.0.1:{((IPEndPoint) probe.LocalEndpoint).Port}/";
            probe.Stop();
            listener.Prefixes.Add(Url);
            listener.Start();
            Task.Run(() =>
            {
                while (true)
                {
                    HttpListenerContext context;
                    // GetContext throws once Dispose closes the listener, which ends the loop and
                    // the task.
                    try { context = listener.GetContext(); }
                    catch (Exception) { return; }
                    // Counted on the server task and read from the test thread, hence Interlocked.
                    Interlocked.Increment(ref requests);
                    handle(context);
                    context.Response.Close();
                }
            });
        }

        public static string ReadBody(HttpListenerRequest request)
        {
            using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
                return reader.ReadToEnd();
        }

        public static void Reply(HttpListenerContext context, string body, int status = 200)
        {
            var bytes = Encoding.UTF8.GetBytes(body);
            context.Response.StatusCode = status;
            // Set before writing, since HttpListener does not accept a length change once body
            // bytes are sent.
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
        }

        public void Dispose() => listener.Close();
    }
}
