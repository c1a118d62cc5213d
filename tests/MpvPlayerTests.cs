/*
 * Runs MpvPlayer with mpv's null video and audio outputs and reads back what it reports. The
 * player's callback receives a token, a type and data, such as state and 'playing' with the quotes
 * included; these go into a queue that WaitFor polls for up to 20 seconds. Master writes the HLS
 * master playlists that a Served instance hands out. The tests then check which variant paths were
 * requested, what user agent was sent, and that HlsPicker.ChooseAsync gives null when the master
 * sits behind a certificate the machine does not trust.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json.Nodes;

namespace Sybelor.Tests;

public class MpvPlayerTests
{
    private readonly ConcurrentQueue<(int Token, string Type, string Data)> events = new();

    // These machines have no display and no sound: null outputs stand in for the Mac's render
    // context and the Windows panel.
    private MpvPlayer Player()
    {
        // Every event from every token lands in one queue, so the checks filter by token where two
        // streams overlap.
        var player = new MpvPlayer(0, (tk, type, data) => events.Enqueue((tk, type, data)));
        Native.mpv_set_property_string(player.Handle, "vo", "null");
        Native.mpv_set_property_string(player.Handle, "ao", "null");
        return player;
    }

    private void WaitFor(string type, string data, int? token = null)
    {
        var until = DateTime.UtcNow.AddSeconds(20);
        // A null token matches events of any token.
        while (!events.Any(e => e.Type == type && e.Data == data && (token == null || e.Token == token)))
        {
            Assert.True(DateTime.UtcNow < until, $"no {type} {data}: " + string.Join(' ', events.Select(e => e.Type + ":" + e.Data)));
            Thread.Sleep(50);
        }
    }

    [Fact]
    public void PlaysToTheEndWithItsTokenTimeAndTracks()
    {
        using var player = Player();
        var playing = new List<bool>();
        player.PlayingChanged += playing.Add;
        player.Open(7, Media.Movie(), "", 0, 1080);
        WaitFor("state", "'playing'");
        var tracks = JsonNode.Parse(player.TracksJson)!;
        WaitFor("state", "'ended'");

        // Every event carries the token 7 given to Open.
        Assert.All(events, e => Assert.Equal(7, e.Token));
        Assert.Contains(events, e => e.Type == "time" && double.Parse(e.Data, CultureInfo.InvariantCulture) >= 1000);
        Assert.Contains(events, e => e.Type == "tracks" && e.Data == "0");
        Assert.Equal("mpv", (string?)tracks["engine"]);
        Assert.Equal(["eng", "ara"], tracks["audio"]!.AsArray().Select(t => (string?)t!["lang"]));
        Assert.Single(tracks["text"]!.AsArray());
        Assert.Equal(320, (int?)tracks["video"]!["width"]);
        // PlayingChanged fires true at the start and false at the end.
        Assert.Equal([true, false], playing);
    }

    [Fact]
    public void ControlsReachMpv()
    {
        using var player = Player();
        var playing = new List<bool>();
        player.PlayingChanged += playing.Add;
        player.Open(1, Media.Movie(), "", 0, 1080);
        WaitFor("state", "'playing'");
        player.SetPaused(true);
        // The checks below expect 140 to end up as mpv volume 100, with mute on.
        player.SetVolume(140, true);
        player.SetStretch(true);
        // Audio 2 becomes the current second audio track. Subtitle 9 matches none of the single
        // text track, so afterwards no text track is current.
        player.SelectTrack("AUDIO", 2);
        player.SelectTrack("SUBTITLES", 9);
        // A track switch makes mpv seek to refresh; a seek given in the same instant may land
        // on the keyframe after its target.
        Thread.Sleep(300);
        // The checks expect 2000 to land time-pos near 2 seconds, within 1.9 to 2.1.
        player.Seek(2000);
        Thread.Sleep(500);

        Assert.Equal("yes", player.Get("pause"));
        Assert.Equal(100, double.Parse(player.Get("volume")!, CultureInfo.InvariantCulture));
        Assert.Equal("yes", player.Get("mute"));
        Assert.Equal("no", player.Get("keepaspect"));
        Assert.InRange(double.Parse(player.Get("time-pos")!, CultureInfo.InvariantCulture), 1.9, 2.1);
        var tracks = JsonNode.Parse(player.TracksJson)!;
        Assert.Equal([false, true], tracks["audio"]!.AsArray().Select(t => (bool)t!["current"]!));
        Assert.All(tracks["text"]!.AsArray(), t => Assert.False((bool)t!["current"]!));
        // Paused is not playing, even after a seek; resumed it plays to the end.
        player.SetPaused(false);
        WaitFor("state", "'ended'");
        // The sequence is playing, paused, resumed, then ended at the close.
        Assert.Equal([true, false, true, false], playing);
    }

    [Fact]
    public void TheNextStreamStartsFromItsOwnTracks()
    {
        using var player = Player();
        player.Open(1, Media.Movie(), "", 0, 1080);
        WaitFor("state", "'playing'");
        var first = player.TracksJson;
        player.SelectTrack("AUDIO", 2);
        player.SelectTrack("SUBTITLES", 9);
        player.Open(2, Media.Movie(), "", 0, 1080);
        WaitFor("state", "'playing'", 2);

        // The second stream's track list equals the first stream's as it opened, so the earlier
        // track choices do not carry over.
        Assert.Equal(first, player.TracksJson);
    }

    [Fact]
    public void RecordsTheStreamIntoTheFile()
    {
        using var player = Player();
        var stopped = new List<string>();
        player.RecordingStopped += stopped.Add;
        var file = Path.Combine(Media.Folder, "recording.mkv");
        player.Open(1, Media.Movie(), "", 0, 1080);
        WaitFor("state", "'playing'");
        player.StartRecording(file);
        Thread.Sleep(1000);
        player.StopRecording();
        // The windows too wait half a second for the file to close.
        Thread.Sleep(500);

        // RecordingStopped fires once, with the path the recording was started on.
        Assert.Equal([file], stopped);
        Assert.True(new FileInfo(file).Length > 0);
    }

    [Fact]
    public void PlaysOnlyTheVariantPickedForTheScreen()
    {
        using var served = new Served();
        var media = File.ReadAllText(Media.Hls());
        // Each master lists a variant per height, and every /hls/v path serves the same media
        // playlist.
        served.Text = path => path switch
        {
            "/four.m3u8" => Master(360, 540, 720, 1080),
            "/three.m3u8" => Master(360, 540, 720),
            _ => path.StartsWith("/hls/v", StringComparison.Ordinal) ? media : null,
        };
        using var player = Player();
        // With 720 as the last argument, only the v720 variant of the four-variant master must be
        // requested.
        player.Open(1, served.Root + "four.m3u8", "SYBELOR-test", 0, 720);
        WaitFor("state", "'playing'");
        player.Open(2, served.Root + "three.m3u8", "SYBELOR-test", 0, 720);
        WaitFor("state", "'ended'");

        var variants = served.Requests.Where(r => r.Path.EndsWith(".m3u8", StringComparison.Ordinal)).Select(r => r.Path).ToList();
        var fromFour = variants.TakeWhile(p => p != "/three.m3u8").Distinct();
        Assert.Equal(["/four.m3u8", "/hls/v720.m3u8"], fromFour);
        // The three-variant master must be requested again after its first read.
        Assert.Contains("/three.m3u8", variants.SkipWhile(p => p != "/three.m3u8").Skip(1));
        Assert.All(served.Requests, r => Assert.Equal("SYBELOR-test", r.Agent));
        Assert.Contains(events, e => e.Token == 2 && e.Type == "time");
    }

    [Fact]
    public void ARecordingStartedRightAfterASwitchRecordsTheNewStream()
    {
        using var served = new Served();
        var media = File.ReadAllText(Media.Hls());
        // The master takes a second to read, so the old stream ends after the recording starts.
        served.Text = path =>
        {
            if (path == "/slow.m3u8") Thread.Sleep(1000);
            return path == "/slow.m3u8" ? Master(360, 540, 720, 1080) : path.StartsWith("/hls/v", StringComparison.Ordinal) ? media : null;
        };
        using var player = Player();
        var stopped = new List<string>();
        player.RecordingStopped += stopped.Add;
        var file = Path.Combine(Media.Folder, "switch.mkv");
        player.Open(1, Media.Movie(), "", 0, 1080);
        WaitFor("state", "'playing'");
        player.Open(2, served.Root + "slow.m3u8", "", 0, 720);
        // Recording starts while the second Open is still waiting on the slow master, so the old
        // stream is still open at that moment.
        player.StartRecording(file);
        WaitFor("state", "'playing'", 2);
        Thread.Sleep(1000);

        // The switch must not stop the recording on its own.
        Assert.Empty(stopped);
        player.StopRecording();
        Thread.Sleep(500);
        Assert.True(new FileInfo(file).Length > 0);
    }

    [Fact]
    public async Task AMasterBehindAnUntrustedCertificateIsNotRead()
    {
        using var key = RSA.Create(2048);
        // The certificate is self-signed and not trusted by the machine, so the HTTPS read is
        // expected to fail and the server task swallows the handshake error.
        using var certificate = new CertificateRequest("CN=127.0.0.1", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
            .CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        _ = Task.Run(async () =>
        {
            using var client = await listener.AcceptTcpClientAsync();
            using var tls = new SslStream(client.GetStream());
            try
            {
                await tls.AuthenticateAsServerAsync(certificate);
                await tls.ReadAsync(new byte[4096]);
                var body = Encoding.UTF8.GetBytes(Master(360, 540, 720, 1080));
                await tls.WriteAsync(Encoding.ASCII.GetBytes($"HTTP/1.1 200 OK\r\nContent-Length: {body.Length}\r\nConnection: close\r\n\r\n"));
                await tls.WriteAsync(body);
            }
            catch (Exception) { }
        });

        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        // ChooseAsync gives null rather than a variant when the master cannot be read.
        Assert.Null(await HlsPicker.ChooseAsync($"https://127.0.0.1:{port}/four.m3u8", "", 720));
        listener.Stop();
    }

    /// <summary>
    /// For example, Master(720) gives #EXT-X-STREAM-INF:BANDWIDTH=720000,RESOLUTION=1280x720
    /// followed by hls/v720.m3u8; 1080 becomes 1920x1080.
    /// </summary>
    private static string Master(params int[] heights) => "#EXTM3U\n" + string.Concat(heights.Select(h =>
        $"#EXT-X-STREAM-INF:BANDWIDTH={h * 1000},RESOLUTION={h * 16 / 9}x{h}\nhls/v{h}.m3u8\n"));

    [Fact]
    public void AStreamThatCannotLoadGivesError()
    {
        using var served = new Served();
        using var player = Player();
        player.Open(3, served.Root + "missing.mp4", "", 0, 1080);
        // A path that Served does not serve must give the error 'Stream unavailable' under token
        // 3.
        WaitFor("error", "'Stream unavailable'");
        Assert.All(events, e => Assert.Equal(3, e.Token));
    }
}
