using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace Sdk.Tests.Commons
{
    /// <summary>
    /// A small HTTP server on a free 127.0.0.1 port that records each request and answers through
    /// the handler the test gives.
    /// </summary>
    internal sealed class LoopbackServer : IDisposable
    {
        internal sealed class Received
        {
            public NameValueCollection Headers;
            public byte[] Body;
        }

        private readonly HttpListener listener = new HttpListener();
        private readonly Func<Received, HttpListenerResponse, byte[]> handler;
        public readonly List<Received> Requests = new List<Received>();
        public readonly string Url;

        public LoopbackServer(Func<Received, HttpListenerResponse, byte[]> handler)
        {
            this.handler = handler;
            // The port comes from StubServer.FreePort. HttpListener only accepts prefixes that end
            // in "/".
            Url = "http://127.0.0.1:" + StubServer.FreePort() + "/";
            listener.Prefixes.Add(Url);
            listener.Start();
            // Serve runs on the thread pool, so the constructor returns as soon as the listener
            // has started.
            Task.Run(Serve);
        }

        private async Task Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                // Once the listener is stopped or closed, GetContextAsync throws. Catching that
                // here ends the loop instead of faulting the task.
                try { context = await listener.GetContextAsync(); }
                catch (Exception) { return; }
                var body = new MemoryStream();
                context.Request.InputStream.CopyTo(body);
                var received = new Received
                {
                    Headers = context.Request.Headers,
                    Body = body.ToArray()
                };
                // The list is locked while adding because this loop runs on a different thread
                // from the test that reads it.
                lock (Requests) Requests.Add(received);
                byte[] answer = handler(received, context.Response);
                context.Response.OutputStream.Write(answer, 0, answer.Length);
                context.Response.Close();
            }
        }

        public void Dispose()
        {
            listener.Stop();
            listener.Close();
        }
    }
}
