using System.Globalization;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace Sybelor;

// Google Cast v2 and DLNA/UPnP discovery and playback. Both are spoken directly: Cast is
// mDNS + TLS + protobuf frames, and DLNA is SSDP + HTTP/SOAP.
sealed class Caster : IDisposable
{
    /// <summary>
    /// ScanMs bounds one scan: both searches stop listening after 6.2 s, before the scan reports
    /// itself finished. LoadTimeoutPolls at PollMs is about 25 × 1.5 s = 37.5 s of a stopped
    /// renderer before a DLNA play counts as failed.
    /// </summary>
    private const int ScanMs = 7000, PollMs = 1500, LoadTimeoutPolls = 25;
    private const string NsConnection = "urn:x-cast:com.google.cast.tp.connection";
    private const string NsHeartbeat = "urn:x-cast:com.google.cast.tp.heartbeat";
    private const string NsReceiver = "urn:x-cast:com.google.cast.receiver";
    private const string NsMedia = "urn:x-cast:com.google.cast.media";
    private const string DefaultReceiver = "CC1AD845"; // the stock Default Media Receiver

    private readonly Action<string> toPage;
    private readonly object gate = new();
    private readonly Dictionary<string, Device> devices = [];
    private readonly StreamRelay relay = new();
    private readonly HttpClient http = new(new SocketsHttpHandler { ConnectTimeout = TimeSpan.FromSeconds(3) })
    {
        Timeout = TimeSpan.FromSeconds(20),
    };
    private bool scanning;

    // Tagged per scan so a stale stopper cannot end a later scan; otherwise a scan could
    // report as finished while discovery is still running, or earlier than the 7 s it set
    // out to take.
    private int scanRun;
    // The device being played; it survives a rescan so its commands still have a target.
    private volatile Device? current;
    private volatile int pollRun;
    /// <summary>
    /// dlnaStartAt is shared by the whole Caster. A later DLNA play overwrites a pending resume
    /// point.
    /// </summary>
    private long dlnaStartAt;
    private CastLink? link;

    public Caster(Action<string> toPage) => this.toPage = toPage;
    public static string Kinds => "cast,dlna";

    public void Dispose()
    {
        Disconnect();
        relay.Dispose();
        http.Dispose();
    }

    public void Scan()
    {
        int run;
        lock (gate)
        {
            scanning = true;
            run = ++scanRun;
            // Everything found by earlier scans drops out up front and drifts back in as
            // each device answers, so a TV that has gone dark ages away on its own. Only
            // the device being played is spared, because knocking it out would leave
            // nothing this copy can route its commands to.
            foreach (string key in devices.Keys.ToList())
            {
                // current?.Id is null when nothing plays, so then every entry is removed.
                if (current?.Id != key) devices.Remove(key);
            }
        }
        Report();
        // SSDP is multicast, so it has to leave through the right interface — the default
        // route is often not the home network, and a box on Wi-Fi beside its television
        // would search the wrong side and find nothing. One search per local address
        // covers both.
        foreach (IPAddress local in LocalAddresses())
        {
            Task.Run(() => SearchDlna(local));
            Task.Run(() => SearchCast(local));
        }
        Task.Run(async () =>
        {
            await Task.Delay(ScanMs);
            lock (gate)
            {
                // A newer Scan has bumped scanRun. This timer is stale and must not clear that
                // scan's flag.
                if (run != scanRun) return;
                scanning = false;
            }
            Report();
        });
    }

    private static List<IPAddress> LocalAddresses()
    {
        List<IPAddress> addresses = [];
        foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (nic.OperationalStatus != OperationalStatus.Up ||
                nic.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
            foreach (UnicastIPAddressInformation address in nic.GetIPProperties().UnicastAddresses)
            {
                // Only IPv4 addresses, since both multicast groups used are IPv4.
                if (address.Address.AddressFamily == AddressFamily.InterNetwork &&
                    !IPAddress.IsLoopback(address.Address)) addresses.Add(address.Address);
            }
        }
        return addresses;
    }

    private void SearchDlna(IPAddress local)
    {
        // Only media renderers are searched for: they are what will take the stream.
        byte[] request = Encoding.ASCII.GetBytes(
            "M-SEARCH * HTTP/1.1\r\nHOST: 239.255.255.250:1900\r\nMAN: \"ssdp:discover\"\r\nMX: 2\r\nST: urn:schemas-upnp-org:device:MediaRenderer:1\r\n\r\n");
        HashSet<string> seen = [];
        try
        {
            // Bound to the interface so the search and its answers stay on the LAN it is
            // run from regardless of what the routing table says.
            using UdpClient udp = new(new IPEndPoint(local, 0));
            // The short timeout lets the loop keep checking its deadline and sending repeats when
            // no reply comes. Repeats go out no further apart than one reply or 700 ms.
            udp.Client.ReceiveTimeout = 700;
            IPEndPoint group = new(IPAddress.Parse("239.255.255.250"), 1900);
            DateTime until = DateTime.UtcNow.AddMilliseconds(6200);
            // The request is multicast and UDP, so a single copy can be lost whole; it
            // goes out three times to cover that.
            int sent = 0;
            while (DateTime.UtcNow < until)
            {
                if (sent < 3)
                {
                    udp.Send(request, request.Length, group);
                    sent++;
                }
                try
                {
                    IPEndPoint? from = null;
                    byte[] reply = udp.Receive(ref from);
                    string? location = Header(Encoding.UTF8.GetString(reply), "LOCATION");
                    // Each renderer answers every repeat. seen keeps it to one description fetch
                    // per LOCATION.
                    if (location != null && seen.Add(location)) _ = Task.Run(() => Describe(location));
                }
                catch (SocketException) { } // the short timeout lapsing between replies
            }
        }
        catch (Exception) { }
    }

    private async Task Describe(string location)
    {
        try
        {
            string xml = await http.GetStringAsync(location);
            XElement root = XDocument.Parse(xml).Root!;
            string? urlBase = Text(root, "URLBase");
            foreach (XElement service in root.Descendants().Where(e => e.Name.LocalName == "service"))
            {
                string? type = Text(service, "serviceType");
                string? control = Text(service, "controlURL");
                if (type == null || control == null || !type.Contains(":AVTransport:", StringComparison.OrdinalIgnoreCase)) continue;
                var device = new Device
                {
                    Id = "dlna:" + location,
                    Kind = "dlna",
                    Name = Text(root, "friendlyName") is { Length: > 0 } friendly ? friendly : new Uri(location).Host,
                    Model = $"{Text(root, "manufacturer")} {Text(root, "modelName")}".Trim(),
                    ServiceType = type,
                    Control = new Uri(string.IsNullOrEmpty(urlBase) ? new Uri(location) : new Uri(urlBase), control).ToString(),
                    Address = IPAddress.TryParse(new Uri(location).Host, out IPAddress? a) ? a : null,
                };
                // Keyed by Id, so a repeat answer replaces the entry rather than adding another.
                lock (gate) devices[device.Id] = device;
                Report();
                // Only the first AVTransport service becomes a device, so a location yields at
                // most one entry.
                return;
            }
        }
        catch (Exception) { }
    }

    // --- Google Cast: mDNS browse, then TLS --------------------------------

    // A PTR query for _googlecast._tcp, asked over udp 5353 to the mDNS group. Devices
    // answer with the name, usually together with SRV/TXT so the device can be described
    // without a second round trip.
    private void SearchCast(IPAddress local)
    {
        byte[] query = MdnsQuery("_googlecast._tcp.local");
        try
        {
            using UdpClient udp = new(new IPEndPoint(local, 0));
            udp.Client.ReceiveTimeout = 700;
            IPEndPoint group = new(IPAddress.Parse("224.0.0.251"), 5353);
            DateTime until = DateTime.UtcNow.AddMilliseconds(6200);
            int sent = 0;
            while (DateTime.UtcNow < until)
            {
                if (sent < 3)
                {
                    udp.Send(query, query.Length, group);
                    sent++;
                }
                try
                {
                    IPEndPoint? from = null;
                    byte[] reply = udp.Receive(ref from);
                    Device? device = ParseCastAnswer(reply, from!.Address);
                    if (device != null)
                    {
                        lock (gate) devices[device.Id] = device;
                        Report();
                    }
                }
                catch (SocketException) { }
            }
        }
        catch (Exception) { }
    }

    private static byte[] MdnsQuery(string name)
    {
        // Twelve-byte header with id 0, no flags, one question (byte 5) and no records.
        List<byte> p =
        [
            0x00, 0x00, 0x00, 0x00, 0x00, 0x01, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
        ];
        foreach (string label in name.Split('.'))
        {
            // A label's length is one byte, so each dot-separated part must be under 64 ASCII
            // bytes.
            p.Add((byte)label.Length);
            p.AddRange(Encoding.ASCII.GetBytes(label));
        }
        p.AddRange([0x00, 0x00, 0x0C, 0x80, 0x01]); // type PTR, class IN with the QU bit
        return [.. p];
    }

    // The answer is PTR records for one or more service instances plus, usually, the
    // SRV/TXT/A records that accompany them. fn, md and id out of the TXT record are
    // what a cast menu shows; without a name the sender's address is the fallback.
    // Anything that is not a cast answer, or has neither name nor id, is dropped.
    private static Device? ParseCastAnswer(byte[] p, IPAddress from)
    {
        try
        {
            // A DNS header is six 16-bit big-endian counts. Bytes 4–5 hold the questions, and 6–11
            // hold the answer, authority and additional counts. Those three are summed because TXT
            // and SRV may sit in any of those sections and are read as one run.
            int questions = p[4] << 8 | p[5], records = (p[6] << 8 | p[7]) + (p[8] << 8 | p[9]) + (p[10] << 8 | p[11]);
            int at = 12;
            for (int q = 0; q < questions; q++)
            {
                ReadName(p, ref at);
                at += 4; // type and class
            }
            string name = "", model = "", id = "";
            int port = 8009;
            bool isCast = false;
            for (int r = 0; r < records && at < p.Length; r++)
            {
                string owner = ReadName(p, ref at);
                // After the owner name come type (2 bytes), class (2), TTL (4) and data length
                // (2), so the data starts 10 bytes on.
                int type = p[at] << 8 | p[at + 1], length = p[at + 8] << 8 | p[at + 9];
                int data = at + 10;
                if (owner.Contains("_googlecast", StringComparison.OrdinalIgnoreCase)) isCast = true;
                if (type == 16) // TXT: length prefixed key=value strings
                {
                    for (int i = data; i < data + length;)
                    {
                        int len = p[i];
                        // Each TXT string is one length byte and then that many bytes of
                        // key=value.
                        string kv = Encoding.UTF8.GetString(p, i + 1, len);
                        i += len + 1;
                        if (kv.StartsWith("fn=", StringComparison.Ordinal)) name = kv[3..];
                        else if (kv.StartsWith("md=", StringComparison.Ordinal)) model = kv[3..];
                        else if (kv.StartsWith("id=", StringComparison.Ordinal)) id = kv[3..];
                    }
                }
                else if (type == 33) port = p[data + 4] << 8 | p[data + 5]; // SRV: priority, weight, port, target
                at = data + length;
            }
            // && binds tighter than ||, so this drops a non-cast answer, and also a cast answer
            // that has neither a name nor an id.
            if (!isCast || name.Length == 0 && id.Length == 0) return null;
            return new Device
            {
                Id = "cast:" + (id.Length > 0 ? id : from.ToString()),
                Kind = "cast",
                Name = name.Length > 0 ? name : from.ToString(),
                Model = model,
                Address = from,
                Port = port,
            };
        }
        catch (IndexOutOfRangeException) { return null; }
    }

    // Names are a run of length-prefixed labels ended by a zero, or a two-byte pointer
    // back into the packet — the compression mDNS uses to avoid repeating a suffix.
    private static string ReadName(byte[] p, ref int at)
    {
        List<string> labels = [];
        int i = at;
        bool jumped = false;
        // The 64-step cap ends a pointer that leads back on itself. A looping name stops there
        // instead of spinning, and the name is the labels gathered so far.
        for (int guard = 0; guard < 64; guard++)
        {
            int len = p[i];
            if (len == 0) { i++; break; }
            if ((len & 0xC0) == 0xC0)
            {
                // A pointer is the low 14 bits of two bytes. For example 0xC0 0x0C points to
                // offset 12, right after the header.
                int target = ((len & 0x3F) << 8) | p[i + 1];
                // The caller resumes after the first pointer's two bytes, not where the pointer
                // led, so only the first jump moves the position.
                if (!jumped) at = i + 2;
                jumped = true;
                i = target;
                continue;
            }
            labels.Add(Encoding.UTF8.GetString(p, i + 1, len));
            i += len + 1;
        }
        // Without a pointer, the position is just past the terminating zero.
        if (!jumped) at = i;
        return string.Join('.', labels);
    }

    public void Play(string id, string json)
    {
        Device? device;
        lock (gate) devices.TryGetValue(id, out device);
        // The device being played is spared from a rescan, so it can still be found here
        // when the list no longer holds it.
        device ??= current is { Id: var cur } && cur == id ? current : null;
        if (device == null)
        {
            Status("error", 0, 0, "gone");
            return;
        }
        var spec = JsonNode.Parse(json);
        if (spec == null) return;
        // Only one device plays at a time, so a different one that was playing is ended
        // first.
        if (current != null && current != device) End(current);
        current = device;
        _ = Task.Run(() => device.Kind == "cast" ? CastPlay(device, spec) : DlnaPlay(device, spec));
    }

    public void Control(string cmd, double value)
    {
        Device? device = current;
        if (device == null) return;
        if (device.Kind == "cast")
        {
            link?.Control(cmd, value);
            return;
        }
        _ = Task.Run(() => DlnaControl(device, cmd, value));
    }

    public void Disconnect()
    {
        Device? device = current;
        current = null;
        if (device != null) End(device);
        relay.Stop();
        Status("disconnected", 0, 0, null);
    }

    // Stops the receiver and lets the poller wind down. Fire-and-forget because every
    // caller wants the control back at once, and a device that has already dropped off
    // just has its teardown fail in the background where nothing is waiting on it.
    private void End(Device device)
    {
        // Bumping pollRun makes any running Poll loop see a newer run and stop.
        pollRun++; // whatever was polling has been superseded
        if (device.Kind == "cast")
        {
            CastLink? from = link;
            // The link is cleared before its teardown starts, so a following play opens a fresh
            // link instead of reusing a closing one.
            link = null;
            from?.StopAndClose();
        }
        else _ = Task.Run(async () =>
        {
            try { await Soap(device, "Stop", ""); }
            catch (Exception) { }
        });
    }

    // A loopback stream cannot be reached from a television, and a stream that needs a
    // User-Agent goes to a renderer that cannot send one, so both are relayed; https is
    // relayed for DLNA renderers too. Everything else goes as told.
    private string Reachable(Device device, JsonNode spec, bool castDevice)
    {
        string url = (string?)spec["url"] ?? "";
        string userAgent = (string?)spec["ua"] ?? "";
        // Precedence groups this as (no UA and not loopback and (cast or not https)) or no device
        // address. In either case the URL is passed as given. A relay that fails falls back to the
        // original URL.
        if (userAgent.Length == 0 && !IsLoopback(url) && (castDevice || !url.StartsWith("https:", StringComparison.OrdinalIgnoreCase)) || device.Address == null) return url;
        try { return relay.Link(url, LocalAddressFor(device.Address), userAgent); }
        catch (Exception) { return url; }
    }

    // --- Play paths ---------------------------------------------------------

    private async Task CastPlay(Device device, JsonNode spec)
    {
        Status("connecting", 0, 0, null);
        try
        {
            CastLink? existing = link;
            // The open link is reused only for the same device while it is still connected and not
            // cancelled.
            if (existing == null || existing.Device != device.Id || !existing.Alive)
            {
                existing?.Close();
                existing = new CastLink(device.Id, (state, pos, dur, err) =>
                {
                    // Reports from a link whose device is no longer current are dropped, so a
                    // superseded cast cannot overwrite the page's state.
                    if (current != device) return;
                    // A drop clears current and the relay, so later Control calls have no stale
                    // target.
                    if (state == "disconnected") { current = null; relay.Stop(); }
                    Status(state, pos, dur, err);
                });
                // A link that failed to open is never published, so it is closed here.
                try { await existing.Open(device.Address!, device.Port); }
                catch (Exception) { existing.Close(); throw; }
                // link is published only after Open succeeded, so Control never reaches a
                // half-opened connection.
                link = existing;
            }
            bool live = (bool?)spec["live"] == true;
            // A live stream has no resume point.
            double startAt = live ? 0 : (double?)spec["startAt"] ?? 0;
            string url = Reachable(device, spec, castDevice: true);
            await existing.Load(url, (string?)spec["mime"] ?? "video/mp4", live,
                (string?)spec["title"] ?? "", (string?)spec["subtitle"] ?? "", (string?)spec["poster"] ?? "", startAt);
            Status("loading", 0, 0, null);
        }
        catch (Exception)
        {
            // A failure after another play has taken over is not reported over that play's state.
            if (current == device)
            {
                current = null;
                Status("error", 0, 0, "connect");
            }
        }
    }

    private async Task DlnaPlay(Device device, JsonNode spec)
    {
        Status("connecting", 0, 0, null);
        bool live = (bool?)spec["live"] == true;
        string url = Reachable(device, spec, castDevice: false);
        string mime = (string?)spec["mime"] ?? "video/mp4";
        // The operations value differs for live streams. The rest of the protocolInfo is passed
        // unchanged.
        string flags = (live ? "DLNA.ORG_OP=00" : "DLNA.ORG_OP=01") + ";DLNA.ORG_CI=0;DLNA.ORG_FLAGS=01700000000000000000000000000000";
        // The DIDL is escaped once here for its own values. At the SetAVTransportURI call the
        // whole document is escaped again, because it travels as text inside the SOAP body.
        string didl = "<DIDL-Lite xmlns=\"urn:schemas-upnp-org:metadata-1-0/DIDL-Lite/\" xmlns:dc=\"http://purl.org/dc/elements/1.1/\" xmlns:upnp=\"urn:schemas-upnp-org:metadata-1-0/upnp/\">" +
                      $"<item id=\"0\" parentID=\"-1\" restricted=\"1\"><dc:title>{Esc((string?)spec["title"] ?? "")}</dc:title>" +
                      $"<upnp:class>object.item.videoItem</upnp:class>" +
                      $"<res protocolInfo=\"http-get:*:{mime}:{flags}\">{Esc(url)}</res></item></DIDL-Lite>";
        // Taken before the SOAP calls, so a stop or another play issued meanwhile supersedes this
        // poll.
        int run = ++pollRun;
        try
        {
            // Stopping first clears a renderer that would otherwise reject the new URI.
            // It is allowed to report an error when nothing was playing.
            try { await Soap(device, "Stop", ""); } catch (Exception) { }
            await Soap(device, "SetAVTransportURI", $"<CurrentURI>{Esc(url)}</CurrentURI><CurrentURIMetaData>{Esc(didl)}</CurrentURIMetaData>");
            await Soap(device, "Play", "<Speed>1</Speed>");
        }
        catch (Exception)
        {
            if (device == current) Status("error", 0, 0, "load");
            return;
        }
        // Set only once Play has been accepted. Poll performs and clears the seek.
        dlnaStartAt = live ? 0 : (long)((double?)spec["startAt"] ?? 0);
        await Poll(device, run);
    }

    private async Task DlnaControl(Device device, string cmd, double value)
    {
        try
        {
            switch (cmd)
            {
                case "pause": await Soap(device, "Pause", ""); break;
                case "play": await Soap(device, "Play", "<Speed>1</Speed>"); break;
                // Hms(3725) gives "1:02:05".
                case "seek": await Soap(device, "Seek", $"<Unit>REL_TIME</Unit><Target>{Hms((long)value)}</Target>"); break;
                case "stop":
                    pollRun++; // stop polling first, so the transition to STOPPED below is not reported as an unexpected end
                    await Soap(device, "Stop", "");
                    Status("ended", 0, 0, null);
                    break;
                case "volume":
                    // The Control URL is for AVTransport; the same device's RenderingControl
                    // is assumed to sit at the same path with the service name swapped.
                    string volTarget = device.Control.Replace("AVTransport", "RenderingControl", StringComparison.OrdinalIgnoreCase);
                    var vol = new Device { Control = volTarget, ServiceType = "urn:schemas-upnp-org:service:RenderingControl:1" };
                    // Volume 0–1 becomes 0–100. For example 0.456 sends 46, and out-of-range
                    // values clamp.
                    await Soap(vol, "SetVolume", $"<Channel>Master</Channel><DesiredVolume>{(int)Math.Round(Math.Clamp(value, 0, 1) * 100)}</DesiredVolume>");
                    break;
            }
        }
        catch (Exception)
        {
            // A failed volume change leaves playback running, so it reports nothing.
            if (cmd != "volume") Status("error", 0, 0, "lost"); // losing the TV mid-transport is terminal
        }
    }

    // Polled rather than subscribed to events; a 1.5 s poll is invisible against a
    // video's own buffering.
    private async Task Poll(Device device, int run)
    {
        bool played = false;
        int waits = 0;
        // Once the stream has played, a stopped transport is reported as an ended stream
        // at the last position and duration it showed.
        double lastPos = 0, lastDur = 0;
        // The loop ends as soon as a newer run starts or another device becomes current.
        while (run == pollRun && device == current)
        {
            try
            {
                string state = Tag(await Soap(device, "GetTransportInfo", ""), "CurrentTransportState");
                string info = await Soap(device, "GetPositionInfo", "");
                double pos = Seconds(Tag(info, "RelTime")), dur = Seconds(Tag(info, "TrackDuration"));
                string reported;
                double shownPos = pos, shownDur = dur;
                if (state == "PLAYING")
                {
                    reported = "playing";
                    // The seek to the resume point waits until the renderer is playing.
                    if (!played && dlnaStartAt > 0)
                    {
                        await Soap(device, "Seek", $"<Unit>REL_TIME</Unit><Target>{Hms(dlnaStartAt)}</Target>");
                        dlnaStartAt = 0;
                    }
                    played = true;
                }
                else if (state == "PAUSED_PLAYBACK") reported = "paused";
                else if (state is "STOPPED" or "NO_MEDIA_PRESENT")
                {
                    // Stopped before anything has played is still loading, up to the load
                    // timeout; stopped after playing is the end of the stream.
                    if (played) { reported = "ended"; shownPos = lastPos; shownDur = lastDur; }
                    else reported = ++waits > LoadTimeoutPolls ? "error" : "buffering";
                }
                else reported = "buffering";
                // Stopped renderers often report 0. Keeping the last non-zero values lets "ended"
                // show where playback actually stopped.
                if (pos > 0) lastPos = pos;
                if (dur > 0) lastDur = dur;
                // A poll superseded while its calls were out reports nothing.
                if (run != pollRun || device != current) break;
                Status(reported, shownPos, shownDur, reported == "error" ? "play" : null);
                if (reported is "ended" or "error") break;
            }
            catch (Exception)
            {
                // A failure after being superseded belongs to an older play and is not reported.
                if (run == pollRun) Status("error", 0, 0, "lost");
                break;
            }
            await Task.Delay(PollMs);
        }
    }

    private async Task<string> Soap(Device d, string action, string args)
    {
        string envelope =
            $"<?xml version=\"1.0\" encoding=\"utf-8\"?><s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\" s:encodingStyle=\"http://schemas.xmlsoap.org/soap/encoding/\">" +
            $"<s:Body><u:{action} xmlns:u=\"{d.ServiceType}\"><InstanceID>0</InstanceID>{args}</u:{action}></s:Body></s:Envelope>";
        using var req = new HttpRequestMessage(HttpMethod.Post, d.Control) { Content = new StringContent(envelope, Encoding.UTF8, "text/xml") };
        // The charset goes out quoted.
        req.Content.Headers.ContentType!.CharSet = "\"utf-8\"";
        // SOAPAction is the quoted "serviceType#action".
        req.Headers.TryAddWithoutValidation("SOAPAction", $"\"{d.ServiceType}#{action}\"");
        using HttpResponseMessage r = await http.SendAsync(req);
        string body = await r.Content.ReadAsStringAsync();
        // Any 4xx or 5xx answer, SOAP faults included, throws, so callers treat it as failure.
        if ((int)r.StatusCode >= 400) throw new IOException($"HTTP {(int)r.StatusCode}");
        return body;
    }

    // --- Reporting to the page ---------------------------------------------

    private void Report()
    {
        JsonArray list = [];
        bool scanning;
        lock (gate)
        {
            foreach (Device device in devices.Values)
                list.Add(new JsonObject { ["id"] = device.Id, ["name"] = device.Name, ["kind"] = device.Kind, ["model"] = device.Model });
            scanning = this.scanning;
        }
        JsonObject msg = new() { ["list"] = list, ["scanning"] = scanning, ["kinds"] = Kinds };
        // The call is guarded, so it does nothing until the page defines Cast.
        toPage("window.Cast&&Cast.devices(" + msg.ToJsonString() + ")");
    }

    private void Status(string state, double pos, double dur, string? error)
    {
        Device? device = current;
        var msg = new JsonObject { ["state"] = state, ["pos"] = pos, ["dur"] = dur };
        if (error != null) msg["error"] = error;
        if (device != null)
        {
            msg["id"] = device.Id;
            msg["name"] = device.Name;
            msg["kind"] = device.Kind;
        }
        toPage("window.Cast&&Cast.status(" + msg.ToJsonString() + ")");
    }

    // --- Small helpers ------------------------------------------------------

    private static bool IsLoopback(string url) =>
        Uri.TryCreate(url, UriKind.Absolute, out Uri? u) && (u.IsLoopback || u.Host == "localhost");

    // The local address the OS routes to the television through; connecting a UDP socket
    // reads it without sending anything.
    private static string LocalAddressFor(IPAddress tv)
    {
        using Socket routes = new(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        // Connecting a datagram socket only picks a route and source address, so no packet goes
        // out.
        routes.Connect(tv, 1900);
        return ((IPEndPoint)routes.LocalEndPoint!).Address.ToString();
    }

    private static string? Header(string message, string name)
    {
        foreach (string line in message.Split('\n'))
        {
            int colon = line.IndexOf(':');
            // Header names match case-insensitively. The value is everything after the first
            // colon, so a URL's own colons survive.
            if (colon > 0 && line[..colon].Trim().Equals(name, StringComparison.OrdinalIgnoreCase))
                return line[(colon + 1)..].Trim();
        }
        return null;
    }

    private static string? Text(XElement parent, string tag) =>
        parent.Descendants().FirstOrDefault(e => e.Name.LocalName == tag)?.Value.Trim();

    // Tolerates a namespace prefix on the tag, which renderers use inconsistently.
    private static string Tag(string xml, string name)
    {
        // The value is the text up to the next '<'. A missing tag gives "".
        Match m = Regex.Match(xml, "<(?:\\w+:)?" + name + ">([^<]*)</");
        return m.Success ? m.Groups[1].Value.Trim() : "";
    }

    private static double Seconds(string clock)
    {
        string[] p = clock.Split(':');
        // "0:01:30.5" gives 90.5. Anything not shaped h:m:s, such as NOT_IMPLEMENTED or "", gives
        // 0.
        return p.Length == 3 && int.TryParse(p[0], out int h) && int.TryParse(p[1], out int m) &&
               double.TryParse(p[2], NumberStyles.Float, CultureInfo.InvariantCulture, out double s)
            ? h * 3600 + m * 60 + s : 0;
    }

    private static string Hms(long sec) => string.Create(CultureInfo.InvariantCulture, $"{sec / 3600}:{sec / 60 % 60:00}:{sec % 60:00}");
    /// <summary>
    /// &amp; is replaced first, so the entities added after it are not escaped twice.
    /// </summary>
    private static string Esc(string s) => s.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;").Replace("'", "&apos;");

    private sealed class Device
    {
        public string Id = "", Name = "", Kind = "", Model = "";
        public IPAddress? Address;
        public int Port;
        public string Control = "", ServiceType = "";
    }

    // --- The Cast v2 client --------------------------------------------------
    //
    // Cast is a TLS stream in both directions: every message is a four byte big-endian
    // length followed by a protobuf CastMessage. Hand-written rather than carrying a
    // generated protobuf stack, because one message shape is all that is used.
    private sealed class CastLink
    {
        private readonly Action<string, double, double, string?> report;
        private TcpClient? tcp;
        private SslStream? ssl;
        private int requestId;
        private long mediaSession;
        private TaskCompletionSource<bool>? launched;
        private CancellationTokenSource? stop;
        private readonly SemaphoreSlim writeLock = new(1, 1);
        private volatile string transport = "";
        private volatile string session = "";
        private string lastState = "";

        public CastLink(string device, Action<string, double, double, string?> report) { Device = device; this.report = report; }
        public string Device { get; }
        public bool Alive => tcp?.Connected == true && stop?.IsCancellationRequested == false;

        public async Task Open(IPAddress address, int port)
        {
            tcp = new TcpClient();
            using var timeout = new CancellationTokenSource(5000);
            // A target that neither refuses nor answers would otherwise stall until the OS
            // gives up, which can be a minute or more.
            await tcp.ConnectAsync(address, port, timeout.Token);
            // Cast terminates TLS with a device certificate there is no authority behind,
            // so this is the one place certificate validation is switched off. No secret
            // travels on the link.
            ssl = new SslStream(tcp.GetStream(), false, (_, _, _, _) => true);
            await ssl.AuthenticateAsClientAsync(address.ToString());
            stop = new CancellationTokenSource();
            _ = Task.Run(() => ReadLoop(stop.Token));
            _ = Task.Run(() => Heartbeat(stop.Token));
            await Send(NsConnection, "receiver-0", new JsonObject { ["type"] = "CONNECT" });
            // RunContinuationsAsynchronously keeps the rest of Open off the read loop. Otherwise
            // Open would run inside Handle while the loop that completes it is stalled.
            launched = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            await Send(NsReceiver, "receiver-0", new JsonObject { ["type"] = "LAUNCH", ["appId"] = DefaultReceiver, ["requestId"] = ++requestId });
            // The launch is confirmed by a receiver status naming the app; 15 s without
            // one is a failure.
            if (await Task.WhenAny(launched.Task, Task.Delay(15000)) != launched.Task)
                throw new IOException("The receiver did not start");
            // transport was filled in by Handle from the receiver status that completed the
            // launch. Media messages go to that app, not to receiver-0.
            await Send(NsConnection, transport, new JsonObject { ["type"] = "CONNECT" });
        }

        public async Task Load(string url, string mime, bool live, string title, string subtitle, string poster, double startAt)
        {
            var metadata = new JsonObject { ["metadataType"] = live ? 0 : 1, ["title"] = title };
            if (subtitle.Length > 0) metadata["subtitle"] = subtitle;
            // A fresh load starts with no player state seen yet.
            lastState = "";
            if (poster.StartsWith("http", StringComparison.OrdinalIgnoreCase))
                metadata["images"] = new JsonArray(new JsonObject { ["url"] = poster });
            JsonObject media = new()
            {
                ["contentId"] = url,
                ["contentType"] = mime,
                ["streamType"] = live ? "LIVE" : "BUFFERED",
                ["metadata"] = metadata,
            };
            await Send(NsMedia, transport, new JsonObject
            {
                ["type"] = "LOAD",
                ["requestId"] = ++requestId,
                ["media"] = media,
                ["autoplay"] = true,
                ["currentTime"] = startAt,
            });
        }

        public void Control(string cmd, double value)
        {
            _ = Task.Run(async () =>
            {
                try
                {
                    if (cmd == "volume")
                    {
                        await Send(NsReceiver, "receiver-0", new JsonObject { ["type"] = "SET_VOLUME", ["requestId"] = ++requestId, ["volume"] = new JsonObject { ["level"] = Math.Clamp(value, 0, 1) } });
                        return;
                    }
                    // The command name goes out upper-cased, so "pause" becomes PAUSE.
                    // mediaSession is whatever the last MEDIA_STATUS named, and it is 0 before any
                    // status.
                    var msg = new JsonObject { ["type"] = cmd.ToUpperInvariant(), ["requestId"] = ++requestId, ["mediaSessionId"] = mediaSession };
                    if (cmd == "seek") msg["currentTime"] = value;
                    await Send(NsMedia, transport, msg);
                }
                catch (Exception) { report("error", 0, 0, "lost"); }
            });
        }

        // A STOP on the receiver channel ends the session on the television; the
        // connection this side holds open is closed after it either way.
        public void StopAndClose()
        {
            _ = Task.Run(async () =>
            {
                try
                {
                    if (session.Length > 0)
                    {
                        await Send(NsReceiver, "receiver-0", new JsonObject
                        {
                            ["type"] = "STOP", ["sessionId"] = session, ["requestId"] = ++requestId,
                        });
                        // Closing the connection straight after the STOP can end the
                        // stream before the TV has acted on it.
                        await Task.Delay(300);
                    }
                }
                catch (Exception) { }
                Close();
            });
        }

        public void Close()
        {
            stop?.Cancel();
            try { ssl?.Dispose(); tcp?.Dispose(); } catch (Exception) { }
        }

        private async Task Heartbeat(CancellationToken ct)
        {
            while (!ct.IsCancellationRequested)
            {
                try
                {
                    await Task.Delay(PollMs, ct);
                    await Send(NsHeartbeat, "receiver-0", new JsonObject { ["type"] = "PING" });
                    // Media status otherwise only arrives on a change, so it is asked for on
                    // the media session's transport.
                    if (transport.Length > 0 && mediaSession > 0)
                        await Send(NsMedia, transport, new JsonObject { ["type"] = "GET_STATUS", ["requestId"] = ++requestId, ["mediaSessionId"] = mediaSession });
                }
                catch (Exception) { break; }
            }
        }

        private async Task Send(string ns, string destination, JsonObject payload)
        {
            byte[] body = Encode("sender-0", destination, ns, payload.ToJsonString());
            byte[] frame = new byte[4 + body.Length];
            frame[0] = (byte)(body.Length >> 24); frame[1] = (byte)(body.Length >> 16);
            frame[2] = (byte)(body.Length >> 8); frame[3] = (byte)body.Length;
            body.CopyTo(frame, 4);
            // Heartbeat, Control, StopAndClose and the PONG reply all write from separate tasks.
            // Frames must not interleave on the TLS stream, or every later length prefix is
            // misread.
            await writeLock.WaitAsync();
            try { await ssl!.WriteAsync(frame); await ssl.FlushAsync(); }
            finally { writeLock.Release(); }
        }

        private async Task ReadLoop(CancellationToken ct)
        {
            var lenBuf = new byte[4];
            try
            {
                while (!ct.IsCancellationRequested)
                {
                    await ssl!.ReadExactlyAsync(lenBuf, ct);
                    int len = (lenBuf[0] << 24) | (lenBuf[1] << 16) | (lenBuf[2] << 8) | lenBuf[3];
                    // Lengths of zero, above 1 MiB, or negative from a set top bit end the link
                    // rather than allocating.
                    if (len <= 0 || len > 1 << 20) break;
                    var msg = new byte[len];
                    await ssl.ReadExactlyAsync(msg, ct);
                    var (ns, payload) = Decode(msg);
                    await Handle(ns, payload);
                }
            }
            catch (Exception) { }
            // A cancel this side asked for ends quietly. Only a drop the other end caused reports
            // "disconnected".
            if (!ct.IsCancellationRequested) { stop?.Cancel(); report("disconnected", 0, 0, null); }
        }

        private async Task Handle(string ns, string payload)
        {
            JsonNode? m;
            try { m = JsonNode.Parse(payload); } catch (JsonException) { return; }
            string type = (string?)m?["type"] ?? "";
            if (ns == NsHeartbeat && type == "PING")
                await Send(NsHeartbeat, "receiver-0", new JsonObject { ["type"] = "PONG" });
            else if (ns == NsReceiver && type == "RECEIVER_STATUS")
            {
                // The status is matched by app id, so other apps running on the set are ignored.
                if (m?["status"]?["applications"] is JsonArray apps && apps.FirstOrDefault(a => (string?)a?["appId"] == DefaultReceiver) is { } app)
                {
                    transport = (string?)app["transportId"] ?? "";
                    session = (string?)app["sessionId"] ?? "";
                    launched?.TrySetResult(true);
                }
                // Our session being gone without us asking for it — a TV back arrow, or
                // any other device taking over the receiver — is a clean end.
                else if (session.Length > 0)
                {
                    session = "";
                    report("disconnected", 0, 0, null);
                }
            }
            else if (ns == NsMedia && type == "MEDIA_STATUS")
            {
                JsonNode? status = (m?["status"] as JsonArray)?.FirstOrDefault();
                if (status == null) return;
                // A status without an id keeps the earlier one.
                mediaSession = (long?)status["mediaSessionId"] ?? mediaSession;
                string state = (string?)status["playerState"] ?? "";
                string reason = (string?)status["idleReason"] ?? "";
                string mapped = state switch
                {
                    "PLAYING" => "playing",
                    "PAUSED" => "paused",
                    "BUFFERING" => "buffering",
                    // The state a just-launched receiver sits in before it has been told
                    // anything is neither an end nor an error.
                    "IDLE" when reason == "FINISHED" => "ended",
                    "IDLE" when reason == "ERROR" => "error",
                    "IDLE" => lastState == "" ? "buffering" : "idle",
                    _ => "buffering",
                };
                // Remembered so that an IDLE after anything has been seen reads as "idle", not as
                // still starting.
                lastState = mapped;
                double pos = (double?)status["currentTime"] ?? 0;
                double dur = (double?)status["media"]?["duration"] ?? 0;
                // A negative duration is shown as 0.
                report(mapped, pos, dur < 0 ? 0 : dur, mapped == "error" ? "play" : null);
            }
            else if (ns == NsMedia && type is "LOAD_FAILED" or "LOAD_CANCELLED" or "INVALID_REQUEST")
            {
                // A stream a TV will not take is a failed play, not a dropped connection.
                report("error", 0, 0, "play");
            }
            else if (ns == NsConnection && type == "CLOSE")
            {
                stop?.Cancel();
                report("disconnected", 0, 0, null);
            }
        }

        // Hand-encoded per the CastMessage schema, whose field numbers are:
        // 1 protocol_version, 2 source_id, 3 destination_id, 4 namespace, 5 payload_type
        // (0 = utf8), 6 payload_utf8.
        private static byte[] Encode(string source, string dest, string ns, string payload)
        {
            // 0x08 is field 1 with wire type 0 (varint).
            List<byte> b = [0x08, 0x00]; // protocol_version = 0
            Str(b, 2, source); Str(b, 3, dest); Str(b, 4, ns);
            // 0x28 is field 5 with wire type 0.
            b.Add(0x28); b.Add(0x00); // payload_type = 0 (STRING)
            Str(b, 6, payload);
            return [.. b];
        }

        private static void Str(List<byte> b, int field, string value)
        {
            byte[] utf8 = Encoding.UTF8.GetBytes(value);
            // Key byte is field << 3 | wire type 2 (length-delimited). For example field 6 gives
            // 0x32.
            b.Add((byte)((field << 3) | 2));
            Varint(b, (ulong)utf8.Length);
            b.AddRange(utf8);
        }

        private static void Varint(List<byte> b, ulong v)
        {
            // Seven bits per byte, low group first, with the high bit set on all but the last. For
            // example 300 encodes as 0xAC 0x02.
            for (; v >= 0x80; v >>= 7) b.Add((byte)(v | 0x80));
            b.Add((byte)v);
        }

        private static (string Ns, string Payload) Decode(byte[] m)
        {
            string ns = "", payload = "";
            int i = 0;
            while (i < m.Length)
            {
                ulong key = ReadVarint(m, ref i);
                int field = (int)(key >> 3), wire = (int)(key & 7);
                // Varint fields carry nothing read here but must still be stepped over.
                if (wire == 0) { ReadVarint(m, ref i); continue; }
                if (wire != 2) break; // the schema has no other fixed/group fields to skip over
                int len = (int)ReadVarint(m, ref i);
                if (field == 4) ns = Encoding.UTF8.GetString(m, i, len);
                else if (field == 6) payload = Encoding.UTF8.GetString(m, i, len);
                i += len;
            }
            return (ns, payload);
        }

        private static ulong ReadVarint(byte[] m, ref int at)
        {
            ulong v = 0; int shift = 0;
            while (at < m.Length)
            {
                byte b = m[at++];
                v |= (ulong)(b & 0x7F) << shift;
                if ((b & 0x80) == 0) break;
                shift += 7;
            }
            return v;
        }
    }
}
