/*
 * Runs an HTTP listener on a free loopback port for download tests. The constructor picks the
 * port, starts listening and loops, handing each incoming request to Answer on its own task, so a
 * request held on HeldPath doesn't block the others. Answer counts every request by path first. It
 * then waits on Release if the path is held, and returns the file body, or 403 without the right
 * token, or 404 for an unknown path. Dispose sets Release before closing the listener so held
 * requests can finish.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace Downloader.Tests
{
    /// <summary>
    /// Serves fixed files on 127.0.0.1 to requests that carry the header "X-Token: a:b"; counts the requests
    /// of each path and holds HeldPath back until Release is set.
    /// </summary>
    public sealed class TestServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();

        public readonly string Url;

        public readonly Dictionary<string, byte[]> Files = new Dictionary<string, byte[]>();

        public readonly ConcurrentDictionary<string, int> Requests = new ConcurrentDictionary<string, int>();

        public readonly ManualResetEventSlim Release = new ManualResetEventSlim();

        public string HeldPath;

        public TestServer()
        {
            // Binding port 0 lets the OS pick a free port; the probe is stopped so the
            // HttpListener can take that same port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();
            _listener.Prefixes.Add(Url);
            _listener.Start();
            Task.Run(async () =>
            {
                while (_listener.IsListening)
                {
                    HttpListenerContext context = await _listener.GetContextAsync();
                    _ = Task.Run(() => Answer(context));
                }
            });
        }

        private void Answer(HttpListenerContext context)
        {
            string path = context.Request.Url.AbsolutePath;
            // Counted before the hold and the token check, so refused and still-held requests are
            // counted too.
            Requests.AddOrUpdate(path, 1, (_, count) => count + 1);
            if (path == HeldPath)
            {
                Release.Wait();
            }
            bool allowed = context.Request.Headers["X-Token"] == "a:b";
            if (allowed && Files.TryGetValue(path, out byte[] body))
            {
                context.Response.OutputStream.Write(body, 0, body.Length);
            }
            else
            {
                context.Response.StatusCode = allowed ? 404 : 403;
            }
            context.Response.Close();
        }

        public void Dispose()
        {
            Release.Set();
            _listener.Close();
        }
    }
}
