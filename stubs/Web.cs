// Plumbing the stand-ins share: a free port, and a small HTTP server on HttpListener.
using System.Net;
using System.Net.Sockets;

namespace Sybelor.Stubs;

internal static class Web
{
    public static int FreePort(IPAddress address)
    {
        var probe = new TcpListener(address, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    /// <summary>Answers every request under root with the body handle gives, or 404 for null.</summary>
    public static HttpListener Serve(string root, Func<HttpListenerRequest, byte[]?> handle)
    {
        var listener = new HttpListener();
        listener.Prefixes.Add(root);
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await listener.GetContextAsync(); } catch (Exception) { return; }
                _ = Task.Run(async () =>
                {
                    try
                    {
                        var body = handle(context.Request);
                        context.Response.StatusCode = body == null ? 404 : 200;
                        if (body != null)
                        {
                            context.Response.ContentLength64 = body.Length;
                            await context.Response.OutputStream.WriteAsync(body);
                        }
                        context.Response.Close();
                    }
                    catch (Exception) { context.Response.Abort(); }
                });
            }
        });
        return listener;
    }
}
