// Stand-in for a Google Cast device, which cannot be had here. It answers the mDNS query for
// _googlecast._tcp.local with its name, model, id and port, and serves TLS (with a self-signed
// certificate made at start) carrying the length-prefixed CastMessage frames Caster writes: it
// launches the default receiver, loads media (fetching it, as a device would, and failing the load
// when it cannot), and answers the media and volume commands with their statuses, its position
// running on while it plays. Run it only inside a network namespace of its own.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json.Nodes;

namespace Sybelor.Stubs;

internal sealed class CastDevice : IDisposable
{
    private const string App = "CC1AD845";
    private readonly UdpClient mdns = new();
    private readonly TcpListener tls;
    private readonly X509Certificate2 certificate;
    private readonly HttpClient http = new();
    private readonly string name, id;

    public readonly ConcurrentQueue<string> Commands = new();
    public string ContentId { get; private set; } = "";
    public double Volume { get; private set; } = -1;

    public CastDevice(IPAddress address, string name, string id)
    {
        (this.name, this.id) = (name, id);
        using var key = RSA.Create(2048);
        certificate = new CertificateRequest("CN=" + name, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
            .CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
        tls = new TcpListener(address, 0);
        tls.Start();
        _ = Task.Run(Accept);

        mdns.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
        mdns.Client.Bind(new IPEndPoint(IPAddress.Any, 5353));
        mdns.JoinMulticastGroup(IPAddress.Parse("224.0.0.251"), address);
        _ = Task.Run(Answer);
    }

    private async Task Answer()
    {
        var instance = name + "._googlecast._tcp.local";
        var port = ((IPEndPoint)tls.LocalEndpoint).Port;
        while (true)
        {
            UdpReceiveResult query;
            try { query = await mdns.ReceiveAsync(); } catch (Exception) { return; }
            // Any packet whose bytes contain _googlecast gets the full answer, with its questions
            // and record types left unread. A real mDNS responder answers only the questions it is
            // asked.
            if (!Encoding.ASCII.GetString(query.Buffer).Contains("_googlecast")) continue;
            // A response header with no questions and three answers: PTR, TXT and SRV.
            List<byte> p = [0, 0, 0x84, 0, 0, 0, 0, 3, 0, 0, 0, 0];
            Record(p, "_googlecast._tcp.local", 12, Name(instance));
            Record(p, instance, 16, [.. new[] { "id=" + id, "fn=" + name, "md=Stand-in Cast" }
                .SelectMany(kv => new[] { (byte)Encoding.UTF8.GetByteCount(kv) }.Concat(Encoding.UTF8.GetBytes(kv)))]);
            Record(p, instance, 33, [0, 0, 0, 0, (byte)(port >> 8), (byte)port, .. Name("stand-in.local")]);
            await mdns.SendAsync([.. p], p.Count, query.RemoteEndPoint);
        }
    }

    private static byte[] Name(string dotted) =>
        [.. dotted.Split('.').SelectMany(l => new[] { (byte)Encoding.UTF8.GetByteCount(l) }.Concat(Encoding.UTF8.GetBytes(l))), 0];

    private static void Record(List<byte> p, string owner, int type, byte[] data)
    {
        p.AddRange(Name(owner));
        p.AddRange([0, (byte)type, 0, 1, 0, 0, 0, 120, (byte)(data.Length >> 8), (byte)data.Length]);
        p.AddRange(data);
    }

    private async Task Accept()
    {
        while (true)
        {
            TcpClient client;
            try { client = await tls.AcceptTcpClientAsync(); } catch (Exception) { return; }
            _ = Task.Run(() => Serve(client));
        }
    }

    private async Task Serve(TcpClient client)
    {
        using var connection = client;
        using var ssl = new SslStream(client.GetStream());
        var writing = new SemaphoreSlim(1, 1);
        var running = false;
        var state = "IDLE";
        double time = 0;
        var since = DateTime.UtcNow;
        // The position runs on while playing, from the time it was last set.
        double Now() => state == "PLAYING" ? time + (DateTime.UtcNow - since).TotalSeconds : time;
        void Go(string to) => (time, since, state) = (Now(), DateTime.UtcNow, to);
        async Task Send(string ns, string to, JsonObject payload)
        {
            var body = Encode(to, ns, payload.ToJsonString());
            await writing.WaitAsync();
            try { await ssl.WriteAsync((byte[])[(byte)(body.Length >> 24), (byte)(body.Length >> 16), (byte)(body.Length >> 8), (byte)body.Length, .. body]); }
            finally { writing.Release(); }
        }
        Task Receiver(string to) => Send("urn:x-cast:com.google.cast.receiver", to, new JsonObject
        {
            ["type"] = "RECEIVER_STATUS",
            ["status"] = new JsonObject
            {
                ["applications"] = running
                    ? new JsonArray(new JsonObject { ["appId"] = App, ["transportId"] = "web-1", ["sessionId"] = "session-1" })
                    : new JsonArray(),
                ["volume"] = new JsonObject { ["level"] = Volume },
            },
        });
        Task Media(string to) => Send("urn:x-cast:com.google.cast.media", to, new JsonObject
        {
            ["type"] = "MEDIA_STATUS",
            ["status"] = new JsonArray(new JsonObject
            {
                ["mediaSessionId"] = 1, ["playerState"] = state, ["currentTime"] = Now(), ["media"] = new JsonObject { ["duration"] = 600 },
            }),
        });
        try
        {
            await ssl.AuthenticateAsServerAsync(certificate);
            var length = new byte[4];
            while (true)
            {
                await ssl.ReadExactlyAsync(length);
                var frame = new byte[length[0] << 24 | length[1] << 16 | length[2] << 8 | length[3]];
                await ssl.ReadExactlyAsync(frame);
                var (from, ns, text) = Decode(frame);
                var message = JsonNode.Parse(text)!;
                var type = (string?)message["type"] ?? "";
                Commands.Enqueue(type);
                // Types not listed here get no reply, among them CONNECT, the device-auth
                // challenge and GET_STATUS on the receiver namespace. A real receiver answers the
                // last two.
                switch (type)
                {
                    case "PING": await Send(ns, from, new JsonObject { ["type"] = "PONG" }); break;
                    // Any other appId only leaves running false and still sends RECEIVER_STATUS,
                    // where a real device sends LAUNCH_ERROR.
                    case "LAUNCH": running = (string?)message["appId"] == App; await Receiver(from); break;
                    case "STOP": running = false; Go("IDLE"); await Receiver(from); break;
                    case "SET_VOLUME": Volume = (double?)message["volume"]?["level"] ?? Volume; await Receiver(from); break;
                    case "LOAD":
                        ContentId = (string?)message["media"]?["contentId"] ?? "";
                        Go("BUFFERING");
                        await Media(from);
                        // The device plays once it has the media, or fails the load as a device does.
                        _ = Task.Run(async () =>
                        {
                            try { await http.GetByteArrayAsync(ContentId); Go("PLAYING"); }
                            catch (Exception)
                            {
                                Go("IDLE");
                                await Send(ns, from, new JsonObject { ["type"] = "LOAD_FAILED", ["requestId"] = (int?)message["requestId"] ?? 0 });
                                return;
                            }
                            await Media(from);
                        });
                        break;
                    case "PLAY": Go("PLAYING"); await Media(from); break;
                    case "PAUSE": Go("PAUSED"); await Media(from); break;
                    case "SEEK": (time, since) = ((double?)message["currentTime"] ?? Now(), DateTime.UtcNow); await Media(from); break;
                    case "GET_STATUS" when ns.EndsWith("media", StringComparison.Ordinal): await Media(from); break;
                }
            }
        }
        catch (Exception) { }   // the sender hung up
    }

    // CastMessage fields: 1 protocol_version, 2 source_id, 3 destination_id, 4 namespace,
    // 5 payload_type, 6 payload_utf8.
    private static byte[] Encode(string to, string ns, string payload)
    {
        List<byte> b = [0x08, 0x00];
        foreach (var (field, value) in new[] { (2, "receiver-0"), (3, to), (4, ns) }) Field(b, field, value);
        b.AddRange([0x28, 0x00]);
        Field(b, 6, payload);
        return [.. b];
    }

    private static void Field(List<byte> b, int field, string value)
    {
        var utf8 = Encoding.UTF8.GetBytes(value);
        b.Add((byte)(field << 3 | 2));
        for (var v = (uint)utf8.Length; ; v >>= 7)
        {
            if (v < 0x80) { b.Add((byte)v); break; }
            b.Add((byte)(v | 0x80));
        }
        b.AddRange(utf8);
    }

    /// <summary>The source, namespace and payload of a CastMessage.</summary>
    private static (string From, string Ns, string Payload) Decode(byte[] m)
    {
        var fields = new Dictionary<int, string>();
        for (var i = 0; i < m.Length;)
        {
            var key = Varint(m, ref i);
            if ((key & 7) == 0) { Varint(m, ref i); continue; }
            var length = (int)Varint(m, ref i);
            fields[(int)(key >> 3)] = Encoding.UTF8.GetString(m, i, length);
            i += length;
        }
        return (fields.GetValueOrDefault(2, ""), fields.GetValueOrDefault(4, ""), fields.GetValueOrDefault(6, "{}"));
    }

    private static ulong Varint(byte[] m, ref int at)
    {
        ulong v = 0;
        for (var shift = 0; at < m.Length; shift += 7)
        {
            var b = m[at++];
            v |= (ulong)(b & 0x7F) << shift;
            if (b < 0x80) break;
        }
        return v;
    }

    public void Dispose()
    {
        mdns.Dispose();
        tls.Stop();
        http.Dispose();
    }
}
