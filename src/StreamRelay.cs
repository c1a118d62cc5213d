using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Sybelor;

/// <summary>
/// Serves a stream that a television cannot fetch itself (a loopback address, a user agent it
/// cannot send, https on a DLNA renderer) over plain http on a local address the TV reaches.
/// A link's first path segment names the stream and the rest is the upstream's own path, so
/// references relative to a playlist come through the relay too.
/// </summary>
sealed class StreamRelay : IDisposable
{
    private static readonly string[] Passed = ["Content-Type", "Content-Length", "Content-Range", "Accept-Ranges"];

    private readonly object gate = new();
    private readonly Dictionary<string, TcpListener> listeners = [];
    private readonly Dictionary<string, (Uri Upstream, string Agent)> links = [];
    private readonly HttpClient http = new() { Timeout = Timeout.InfiniteTimeSpan };
    private CancellationTokenSource stopping = new();
    private int next;

    /// <summary>An http address on localAddress, on a port the OS picks, that streams url.</summary>
    public string Link(string url, string localAddress, string userAgent)
    {
        var upstream = new Uri(url);
        TcpListener? listener;
        string id;
        lock (gate)
        {
            // One listener per local address serves every link on it.
            if (!listeners.TryGetValue(localAddress, out listener))
            {
                listener = new TcpListener(IPAddress.Parse(localAddress), 0);
                listener.Start();
                listeners[localAddress] = listener;
                var token = stopping.Token;
                var accepting = listener;
                _ = Task.Run(() => Accept(accepting, token));
            }
            id = "s" + ++next;
            links[id] = (upstream, userAgent);
        }
        return $"http://{localAddress}:{((IPEndPoint)listener.LocalEndpoint).Port}/{id}{upstream.PathAndQuery}";
    }

    /// <summary>Ends every link, and the transfers still running on them.</summary>
    public void Stop()
    {
        lock (gate)
        {
            stopping.Cancel();
            stopping = new CancellationTokenSource();
            foreach (var listener in listeners.Values) listener.Stop();
            listeners.Clear();
            links.Clear();
        }
    }

    public void Dispose()
    {
        Stop();
        http.Dispose();
    }

    private async Task Accept(TcpListener listener, CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            TcpClient client;
            try { client = await listener.AcceptTcpClientAsync(token); }
            catch (Exception) { return; }   // stopped
            _ = Task.Run(() => Serve(client, token));
        }
    }

    private async Task Serve(TcpClient client, CancellationToken token)
    {
        using var connection = client;
        try
        {
            var tv = client.GetStream();
            var head = (await ReadHead(tv, token)).Split("\r\n");
            // "GET /s1/live/index.m3u8 HTTP/1.1": the first segment is the link, the rest the upstream's path.
            var request = head[0].Split(' ');
            var slash = request[1].IndexOf('/', 1);
            var id = slash < 0 ? request[1][1..] : request[1][1..slash];
            (Uri Upstream, string Agent) link;
            lock (gate) links.TryGetValue(id, out link);
            if (link.Upstream == null)
            {
                await tv.WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.1 404 Not Found\r\nContent-Length: 0\r\nConnection: close\r\n\r\n"), token);
                return;
            }
            var method = request[0] == "HEAD" ? HttpMethod.Head : HttpMethod.Get;
            using var upstream = new HttpRequestMessage(method, new Uri(link.Upstream, slash < 0 ? "/" : request[1][slash..]));
            if (link.Agent.Length > 0) upstream.Headers.TryAddWithoutValidation("User-Agent", link.Agent);
            // A TV seeks with ranges, which the upstream answers itself.
            var range = head.FirstOrDefault(h => h.StartsWith("Range:", StringComparison.OrdinalIgnoreCase));
            if (range != null) upstream.Headers.TryAddWithoutValidation("Range", range[6..].Trim());
            using var response = await http.SendAsync(upstream, HttpCompletionOption.ResponseHeadersRead, token);
            var reply = new StringBuilder($"HTTP/1.1 {(int)response.StatusCode} {response.ReasonPhrase}\r\n");
            foreach (var (name, values) in response.Headers.Concat(response.Content.Headers))
                if (Passed.Contains(name, StringComparer.OrdinalIgnoreCase)) reply.Append($"{name}: {string.Join(", ", values)}\r\n");
            reply.Append("Connection: close\r\n\r\n");
            await tv.WriteAsync(Encoding.ASCII.GetBytes(reply.ToString()), token);
            if (method == HttpMethod.Get) await (await response.Content.ReadAsStreamAsync(token)).CopyToAsync(tv, token);
        }
        // A TV that hangs up mid-stream, an upstream that fails, or Stop: the connection just ends.
        catch (Exception) { }
    }

    /// <summary>The request line and headers, up to the blank line that ends them.</summary>
    private static async Task<string> ReadHead(NetworkStream stream, CancellationToken token)
    {
        var head = new List<byte>();
        var one = new byte[1];
        while (head.Count < 16384 && await stream.ReadAsync(one, token) == 1)
        {
            head.Add(one[0]);
            if (head.Count >= 4 && head[^1] == '\n' && head[^2] == '\r' && head[^3] == '\n' && head[^4] == '\r') break;
        }
        return Encoding.ASCII.GetString(head.ToArray());
    }
}
