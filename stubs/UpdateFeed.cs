// Stand-in for the SYBELOR update server, which cannot be had here. On loopback it serves
// /feed.json, the release feed for one file (the version and notes it is given, the file's
// address and the SHA-256 it computes at start), and the file itself, read anew each time.
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;

namespace Sybelor.Stubs;

internal sealed class UpdateFeed : IDisposable
{
    private readonly HttpListener listener;

    public UpdateFeed(string file, string version, string notes)
    {
        var root = $"http://127.0.0.1:{Web.FreePort(IPAddress.Loopback)}/";
        var name = Path.GetFileName(file);
        FeedUrl = root + "feed.json";
        var feed = JsonSerializer.SerializeToUtf8Bytes(new
        {
            version, notes, url = root + Uri.EscapeDataString(name),
            sha256 = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(file))),
        });
        listener = Web.Serve(root, request => request.Url!.AbsolutePath switch
        {
            "/feed.json" => feed,
            var path when Uri.UnescapeDataString(path) == "/" + name => File.ReadAllBytes(file),
            _ => null,
        });
    }

    /// <summary>What SYBELOR_UPDATE_FEED is set to, to point the program at this feed.</summary>
    public string FeedUrl { get; }

    public void Dispose() => listener.Close();
}
