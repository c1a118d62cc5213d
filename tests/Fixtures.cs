using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using Sybelor.Stubs;

namespace Sybelor.Tests;

/// <summary>Media made by ffmpeg at test time, and a loopback server for it.</summary>
internal static class Media
{
    public static readonly string Folder = Directory.CreateTempSubdirectory("sybelor-media").FullName;

    /// <summary>Runs ffmpeg once per output; the file is kept for the rest of the run.</summary>
    public static string Make(string name, string arguments)
    {
        var path = Path.Combine(Folder, name);
        lock (Folder)
        {
            if (File.Exists(path)) return path;
            var ffmpeg = Process.Start(new ProcessStartInfo("ffmpeg", "-v error -y " + arguments.Replace("OUT", path))
                { RedirectStandardError = true })!;
            var errors = ffmpeg.StandardError.ReadToEnd();
            ffmpeg.WaitForExit();
            Assert.True(ffmpeg.ExitCode == 0, errors);
        }
        return path;
    }

    /// <summary>Three seconds of picture, two audio tracks and a subtitle track.</summary>
    public static string Movie()
    {
        var srt = Path.Combine(Folder, "subs.srt");
        File.WriteAllText(srt, "1\n00:00:00,000 --> 00:00:03,000\nHello\n");
        return Make("movie.mkv", "-f lavfi -i testsrc=size=320x240:rate=25:duration=3 -f lavfi -i sine=frequency=440:duration=3 " +
            "-f lavfi -i sine=frequency=880:duration=3 -i " + srt + " -map 0 -map 1 -map 2 -map 3 -c:v mpeg2video -g 5 -c:a mp2 -c:s srt " +
            "-metadata:s:a:0 language=eng -metadata:s:a:1 language=ara -metadata:s:s:0 language=eng OUT");
    }

    /// <summary>A short HLS media playlist, media.m3u8, with its segments in the hls folder.</summary>
    public static string Hls()
    {
        Directory.CreateDirectory(Path.Combine(Folder, "hls"));
        return Make("hls/media.m3u8", "-f lavfi -i testsrc=size=320x240:rate=25:duration=3 -f lavfi -i sine=duration=3 " +
            "-c:v mpeg2video -c:a mp2 -f hls -hls_time 1 -hls_list_size 0 OUT");
    }
}

/// <summary>
/// An HTTP server on loopback: answers each path from Text, or from the media folder, and keeps
/// every path and user agent asked for.
/// </summary>
internal sealed class Served : IDisposable
{
    private readonly HttpListener listener;
    public readonly ConcurrentQueue<(string Path, string Agent)> Requests = new();
    public Func<string, string?> Text = _ => null;
    public string Root { get; } = $"http://127.0.0.1:{Web.FreePort(IPAddress.Loopback)}/";

    public Served() => listener = Web.Serve(Root, request =>
    {
        var path = request.Url!.AbsolutePath;
        Requests.Enqueue((path, request.UserAgent ?? ""));
        var file = Path.Combine(Media.Folder, path.TrimStart('/'));
        return Text(path) is { } text ? System.Text.Encoding.UTF8.GetBytes(text) : File.Exists(file) ? File.ReadAllBytes(file) : null;
    });

    public void Dispose() => listener.Close();
}
