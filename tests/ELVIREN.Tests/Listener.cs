/*
 * Serves fixed HTML pages over HTTP on a free loopback port for the scraper tests. The constructor
 * finds a port, starts an HttpListener and starts a background loop. The loop records each
 * requested path and query in Requests, then answers from the page map. Dispose closes the
 * listener, and that ends the loop.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace ELVIREN.Tests;

/// <summary>A local web server for tests: answers each path (with its query) from a map; anything else is 404.</summary>
public sealed class Listener : IDisposable
{
    private readonly HttpListener listener = new();
    public List<string> Requests { get; } = [];
    public string Url { get; }

    public Listener(IDictionary<string, string> pages, int status = 200)
    {
        // Binding to port 0 lets the operating system choose a free port, which is then released
        // so HttpListener can take it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Url = $"http://127.0.0.1:{port}";
        listener.Prefixes.Add(Url + "/");
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                // GetContextAsync throws once the listener has been closed, and the catch turns
                // that into the end of the loop.
                try { context = await listener.GetContextAsync(); } catch { return; }
                var path = context.Request.Url!.PathAndQuery;
                // The lock is needed because the tests read Requests from their own thread while
                // this loop appends to it.
                lock (Requests) Requests.Add(path);
                var found = pages.TryGetValue(path, out var body);
                // A path missing from the map gets 404 with an empty body. The configured status
                // applies only to pages that are found.
                context.Response.StatusCode = found ? status : 404;
                var bytes = Encoding.UTF8.GetBytes(body ?? "");
                context.Response.ContentType = "text/html; charset=utf-8";
                await context.Response.OutputStream.WriteAsync(bytes);
                context.Response.Close();
            }
        });
    }

    public void Dispose() => listener.Close();
}
