/*
 * Runs a throwaway HTTP server for tests. The constructor finds a free loopback port, starts an
 * HttpListener on it and leaves a background loop serving requests. Each request looks up its
 * handler by URL path in the table Map fills. Dispose closes the listener, so the pending wait
 * fails and the loop returns.
 */
using System.Net;
using System.Net.Sockets;

namespace NiceExplorer.Tests;

/// <summary>A small HTTP server on 127.0.0.1 and a free port; each path answers through its handler.</summary>
public sealed class LoopbackServer : IDisposable
{
    private readonly HttpListener listener = new();
    private readonly Dictionary<string, Action<HttpListenerRequest, HttpListenerResponse>> routes = new();
    public string Root { get; }
    /// <summary>The Range header of the last request.</summary>
    public string? LastRange { get; private set; }

    public LoopbackServer()
    {
        // Port 0 lets the system choose an unused port, which is read back and released before
        // HttpListener claims it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Root = $"http://127.0.0.1:{port}/";
        listener.Prefixes.Add(Root);
        listener.Start();
        _ = Task.Run(LoopAsync);
    }

    public void Map(string path, Action<HttpListenerRequest, HttpListenerResponse> handler) => routes[path] = handler;

    /// <summary>Serves <paramref name="body"/> with a content type, honouring a "bytes=N-" range.</summary>
    public void Bytes(string path, byte[] body, string type, string? disposition = null) => Map(path, (req, resp) =>
    {
        resp.ContentType = type;
        if (disposition != null) resp.AddHeader("Content-Disposition", disposition);
        int from = 0;
        // Only the open-ended "bytes=N-" form is honoured. With a 10-byte body, "bytes=4-" gives
        // 206, "bytes 4-9/10" and the last 6 bytes. Any other Range gets the whole body.
        if (req.Headers["Range"] is { } r && r.StartsWith("bytes=") && r.EndsWith('-'))
        {
            from = int.Parse(r[6..^1]);
            resp.StatusCode = 206;
            resp.AddHeader("Content-Range", $"bytes {from}-{body.Length - 1}/{body.Length}");
        }
        resp.ContentLength64 = body.Length - from;
        resp.OutputStream.Write(body, from, body.Length - from);
    });

    private async Task LoopAsync()
    {
        while (listener.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = await listener.GetContextAsync(); }
            catch { return; }
            // Recorded before routing, so requests that end in 404 or 500 count too.
            LastRange = ctx.Request.Headers["Range"];
            try
            {
                // AbsolutePath leaves out the query, so "/f?x=1" reaches the handler of "/f". A
                // handler that throws, including on a bad range number, turns the answer into 500.
                if (routes.TryGetValue(ctx.Request.Url!.AbsolutePath, out var h)) h(ctx.Request, ctx.Response);
                else ctx.Response.StatusCode = 404;
            }
            catch { ctx.Response.StatusCode = 500; }
            try { ctx.Response.Close(); } catch { }
        }
    }

    public void Dispose() => listener.Close();
}
