// Stand-in for a DLNA media renderer (a television), which cannot be had here. It answers the
// SSDP search for MediaRenderer, serves its device description, and takes the AVTransport and
// RenderingControl actions Caster sends. On Play it fetches the address it was given, as a TV
// would, so a relay or address fault shows; then it reports PLAYING with a position that
// advances. Run it only inside a network namespace of its own.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Xml.Linq;

namespace Sybelor.Stubs;

internal sealed class DlnaRenderer : IDisposable
{
    private const string Transport = "urn:schemas-upnp-org:service:AVTransport:1";
    private const string Rendering = "urn:schemas-upnp-org:service:RenderingControl:1";

    private readonly UdpClient ssdp = new();
    private readonly HttpListener listener;
    private readonly HttpClient http = new();
    private readonly string location;
    private double position;
    private DateTime since;

    public string State { get; private set; } = "NO_MEDIA_PRESENT";
    public string Uri { get; private set; } = "";
    public long Fetched { get; private set; }
    public int Volume { get; private set; } = -1;
    public readonly ConcurrentQueue<string> Actions = new();

    public DlnaRenderer(IPAddress address, string name)
    {
        var root = $"http://{address}:{Web.FreePort(address)}/";
        location = root + "description.xml";
        var description = Encoding.UTF8.GetBytes(
            "<?xml version=\"1.0\"?><root xmlns=\"urn:schemas-upnp-org:device-1-0\"><device>" +
            $"<deviceType>urn:schemas-upnp-org:device:MediaRenderer:1</deviceType><friendlyName>{name}</friendlyName>" +
            "<manufacturer>Stand-in</manufacturer><modelName>Renderer</modelName><serviceList>" +
            $"<service><serviceType>{Rendering}</serviceType><controlURL>/upnp/control/RenderingControl</controlURL></service>" +
            $"<service><serviceType>{Transport}</serviceType><controlURL>/upnp/control/AVTransport</controlURL></service>" +
            "</serviceList></device></root>");
        listener = Web.Serve(root, request => request.HttpMethod == "GET" ? description : Soap(request));

        ssdp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
        ssdp.Client.Bind(new IPEndPoint(IPAddress.Any, 1900));
        ssdp.JoinMulticastGroup(IPAddress.Parse("239.255.255.250"), address);
        _ = Task.Run(Answer);
    }

    /// <summary>The position in seconds, which runs on while playing.</summary>
    public double Position => State == "PLAYING" ? position + (DateTime.UtcNow - since).TotalSeconds : position;

    private async Task Answer()
    {
        while (true)
        {
            UdpReceiveResult search;
            try { search = await ssdp.ReceiveAsync(); } catch (Exception) { return; }
            var text = Encoding.ASCII.GetString(search.Buffer);
            // A search is matched on its text alone: ST and MX are not checked, and the reply goes
            // out at once. A UPnP device delays its reply at random, up to MX seconds.
            if (!text.StartsWith("M-SEARCH", StringComparison.Ordinal) || !text.Contains("MediaRenderer")) continue;
            var reply = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nCACHE-CONTROL: max-age=1800\r\nEXT:\r\n" +
                $"LOCATION: {location}\r\nST: urn:schemas-upnp-org:device:MediaRenderer:1\r\nUSN: uuid:stand-in::urn:schemas-upnp-org:device:MediaRenderer:1\r\n\r\n");
            await ssdp.SendAsync(reply, reply.Length, search.RemoteEndPoint);
        }
    }

    private byte[]? Soap(HttpListenerRequest request)
    {
        var action = (request.Headers["SOAPAction"] ?? "").Trim('"').Split('#')[^1];
        using var reader = new StreamReader(request.InputStream);
        var body = XDocument.Parse(reader.ReadToEnd());
        string Arg(string name) => body.Descendants().FirstOrDefault(e => e.Name.LocalName == name)?.Value ?? "";
        Actions.Enqueue(action);
        var answer = "";
        lock (Actions)
        {
            switch (action)
            {
                case "SetAVTransportURI": Uri = Arg("CurrentURI"); Halt("STOPPED"); position = 0; break;
                case "Stop": Halt("STOPPED"); position = 0; break;
                case "Pause": Halt("PAUSED_PLAYBACK"); break;
                case "Play" when State == "PAUSED_PLAYBACK": Run(); break;
                case "Play": _ = Task.Run(Fetch); break;
                case "Seek": position = TimeSpan.Parse(Arg("Target")).TotalSeconds; since = DateTime.UtcNow; break;
                case "SetVolume": Volume = int.Parse(Arg("DesiredVolume")); break;
                case "GetTransportInfo":
                    answer = $"<CurrentTransportState>{State}</CurrentTransportState><CurrentTransportStatus>OK</CurrentTransportStatus><CurrentSpeed>1</CurrentSpeed>";
                    break;
                case "GetPositionInfo":
                    // TrackDuration is always ten minutes, whatever the URI, and TrackURI, AbsTime
                    // and the other fields a UPnP renderer returns are left out.
                    answer = $"<Track>1</Track><TrackDuration>0:10:00</TrackDuration><RelTime>{TimeSpan.FromSeconds((int)Position):h\\:mm\\:ss}</RelTime>";
                    break;
                // An unknown action gets a plain 404 from Web.Serve. A UPnP device answers a 500
                // SOAP fault with error 401, Invalid Action.
                default: return null;
            }
        }
        var service = action == "SetVolume" ? Rendering : Transport;
        return Encoding.UTF8.GetBytes("<?xml version=\"1.0\"?><s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\"><s:Body>" +
            $"<u:{action}Response xmlns:u=\"{service}\">{answer}</u:{action}Response></s:Body></s:Envelope>");
    }

    /// <summary>A TV reads what it is told to play; only once it has the bytes does it play.</summary>
    private async Task Fetch()
    {
        try
        {
            var bytes = await http.GetByteArrayAsync(Uri);
            lock (Actions) { Fetched = bytes.Length; Run(); }
        }
        catch (Exception) { lock (Actions) Halt("STOPPED"); }
    }

    private void Run()
    {
        since = DateTime.UtcNow;
        State = "PLAYING";
    }

    private void Halt(string state)
    {
        position = Position;
        State = state;
    }

    public void Dispose()
    {
        ssdp.Dispose();
        listener.Close();
        http.Dispose();
    }
}
