using System.Collections.Concurrent;
using System.Net;
using System.Text.Json.Nodes;
using Sybelor.Stubs;

namespace Sybelor.Tests;

/// <summary>
/// The stand-in television and Cast device, on the veth address of the namespace that
/// tests/run.sh makes; nothing here is ever on the machine's own interfaces.
/// </summary>
public sealed class Televisions : IDisposable
{
    public static readonly IPAddress Address = IPAddress.Parse("10.213.0.2");
    internal readonly DlnaRenderer Renderer = new(Address, "Living Room TV");
    internal readonly CastDevice Cast = new(Address, "Küche Cast", "cast-1");

    public void Dispose()
    {
        Renderer.Dispose();
        Cast.Dispose();
    }
}

public class CasterTests(Televisions tv) : IClassFixture<Televisions>, IDisposable
{
    private readonly ConcurrentQueue<string> page = new();
    private readonly Served upstream = new();
    private Caster? caster;

    /// <summary>A Caster as MainWindow makes it, whose page collects the scripts it is sent.</summary>
    private Caster Caster() => caster ??= new Caster(page.Enqueue);

    public void Dispose()
    {
        caster?.Dispose();
        upstream.Dispose();
    }

    /// <summary>
    /// Keeps the text between the first '(' and the last character. For example,
    /// window.Cast&amp;&amp;Cast.status({"state":"playing"}) gives {"state":"playing"}.
    /// </summary>
    private IEnumerable<JsonNode> Sent(string call) => page.Where(s => s.StartsWith("window.Cast&&Cast." + call + "(", StringComparison.Ordinal))
        .Select(s => JsonNode.Parse(s[(s.IndexOf('(') + 1)..^1])!);

    private IEnumerable<string> States => Sent("status").Select(s => (string)s["state"]!);

    private static void Until(Func<bool> done, string what)
    {
        // Checks every 100 ms and fails with the message what once 15 seconds pass without done
        // returning true.
        for (var until = DateTime.UtcNow.AddSeconds(15); !done(); Thread.Sleep(100))
            Assert.True(DateTime.UtcNow < until, what);
    }

    private string Found(string name)
    {
        Caster().Scan();
        string? id = null;
        // The assignment inside the lambda captures the id of the first device named name, across
        // every devices report so far.
        Until(() => (id = Sent("devices").SelectMany(d => d["list"]!.AsArray()).FirstOrDefault(d => (string?)d!["name"] == name)?["id"]?.ToString()) != null, name + " not found");
        return id!;
    }

    private string Movie()
    {
        Media.Movie();
        // The url points at the Served upstream, so the tests can check which path and user agent
        // reached it.
        return new JsonObject { ["url"] = upstream.Root + "movie.mkv", ["ua"] = "SYBELOR-agent", ["title"] = "News", ["mime"] = "video/x-matroska" }.ToJsonString();
    }

    [Fact]
    public void ScanListsBothDevicesAndEnds()
    {
        Caster().Scan();
        Until(() => Sent("devices").Any(d => (bool)d["scanning"]! == false), "the scan did not end");
        var last = Sent("devices").Last();
        Assert.True((bool)Sent("devices").First()["scanning"]!);
        Assert.Equal(["Küche Cast", "Living Room TV"], last["list"]!.AsArray().Select(d => (string)d!["name"]!).Order());
        Assert.Equal("cast,dlna", (string?)last["kinds"]);
    }

    [Fact]
    public void DlnaPlaysALoopbackStreamThroughTheRelay()
    {
        Caster().Play(Found("Living Room TV"), Movie());
        Until(() => States.Contains("playing"), "not playing: " + string.Join(' ', States));

        // The renderer is handed an address on the namespace's own address rather than the
        // upstream root. Fetched matches the file length only if every byte came through.
        Assert.StartsWith($"http://{Televisions.Address}:", tv.Renderer.Uri);
        Assert.Equal(new FileInfo(Path.Combine(Media.Folder, "movie.mkv")).Length, tv.Renderer.Fetched);
        Assert.Contains(upstream.Requests, r => r.Path == "/movie.mkv" && r.Agent == "SYBELOR-agent");
    }

    [Fact]
    public void DlnaControlsReachTheRenderer()
    {
        Caster().Play(Found("Living Room TV"), Movie());
        Until(() => States.Contains("playing"), "not playing");
        Caster().Control("seek", 90);
        Caster().Control("volume", 0.3);
        Caster().Control("pause", 0);
        Until(() => States.Contains("paused"), "not paused");

        // The control value 0.3 arrives as 30 on the renderer's 0 to 100 scale. The seek to 90,
        // plus the time it plays before the pause, puts the position between 90 and 100.
        Assert.Equal(30, tv.Renderer.Volume);
        Assert.InRange(tv.Renderer.Position, 90, 100);
    }

    [Fact]
    public void CastLoadsPlaysAndPauses()
    {
        Caster().Play(Found("Küche Cast"), Movie());
        Until(() => States.Contains("playing"), "not playing: " + string.Join(' ', States));
        Caster().Control("pause", 0);
        Until(() => States.Contains("paused"), "not paused");

        Assert.True(States.ToList().IndexOf("loading") < States.ToList().IndexOf("playing"));
        // TakeLast(3) is used because the shared Commands queue also holds commands from earlier
        // tests.
        Assert.Equal(["LAUNCH", "LOAD", "PAUSE"], tv.Cast.Commands.Where(c => c is "LAUNCH" or "LOAD" or "PAUSE").TakeLast(3));
        Assert.StartsWith($"http://{Televisions.Address}:", tv.Cast.ContentId);
    }

    [Fact]
    public void ACastPlayThatCannotLoadReportsAnError()
    {
        var missing = new JsonObject { ["url"] = upstream.Root + "missing.mkv", ["ua"] = "SYBELOR-agent", ["title"] = "News" };
        Caster().Play(Found("Küche Cast"), missing.ToJsonString());
        Until(() => States.Contains("error"), "no error: " + string.Join(' ', States));

        // The error status names the failed step as play.
        Assert.Equal("play", (string?)Sent("status").First(s => (string?)s["state"] == "error")["error"]);
    }

    [Fact]
    public void StopEndsTheSessionAndReportsDisconnected()
    {
        Caster().Play(Found("Küche Cast"), Movie());
        Until(() => States.Contains("playing"), "not playing");
        Caster().Disconnect();
        // Waits for STOP to reach the device before checking that the last status is disconnected.
        Until(() => tv.Cast.Commands.Contains("STOP"), "no STOP");

        Assert.Equal("disconnected", States.Last());
    }

    [Fact]
    public async Task TheRelayServesAPlaylistsRelativeReferencesUntilStopped()
    {
        Media.Hls();
        using var relay = new StreamRelay();
        using var http = new HttpClient();
        var link = relay.Link(upstream.Root + "hls/media.m3u8", "127.0.0.1", "SYBELOR-agent");
        var segment = (await http.GetStringAsync(link)).Split('\n').First(l => l.EndsWith(".ts", StringComparison.Ordinal));
        var bytes = await http.GetByteArrayAsync(new Uri(new Uri(link), segment));

        Assert.Equal(File.ReadAllBytes(Path.Combine(Media.Folder, "hls", segment)), bytes);
        Assert.Contains(upstream.Requests, r => r.Path == "/hls/" + segment && r.Agent == "SYBELOR-agent");
        relay.Stop();
        // Once Stop has run, the same link no longer answers.
        await Assert.ThrowsAsync<HttpRequestException>(() => http.GetStringAsync(link));
    }

    [Fact]
    public void AnUnknownDeviceIsGone()
    {
        // An id that no scan produced is answered at once with error gone. Single holds because
        // this test sent nothing else.
        Caster().Play("dlna:http://10.213.0.9/none.xml", "{}");
        var status = Sent("status").Single();
        Assert.Equal(("error", "gone"), ((string?)status["state"], (string?)status["error"]));
    }
}
