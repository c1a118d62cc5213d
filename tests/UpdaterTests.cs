/*
 * Exercises the update flow against a local feed. Each test writes an installer into Media.Folder,
 * wraps it in an UpdateFeed and points the updater at that feed through a process-wide environment
 * variable. It then calls CheckAsync, DownloadAsync and Install in that order.
 */
using System.Net;
using Sybelor.Stubs;

namespace Sybelor.Tests;

public class UpdaterTests
{
    private static string Installer(string name, byte[] bytes)
    {
        var file = Path.Combine(Media.Folder, name);
        File.WriteAllBytes(file, bytes);
        return file;
    }

    private static void PointAt(string feed) => Environment.SetEnvironmentVariable("SYBELOR_UPDATE_FEED", feed);

    [Fact]
    public async Task FindsDownloadsAndStartsANewerRelease()
    {
        var marker = Path.Combine(Media.Folder, "installed");
        // The script touches the marker when it runs. The trailing # turns the 400,000 zero bytes
        // that follow into a shell comment; they only make the download large enough to report
        // progress several times.
        var file = Installer("setup.sh", [.. System.Text.Encoding.ASCII.GetBytes($"#!/bin/sh\ntouch {marker}\n#"), .. new byte[400_000]]);
        using var feed = new UpdateFeed(file, "9.1.0", "Faster channels");
        PointAt(feed.FeedUrl);

        var release = await Updater.CheckAsync();
        Assert.Equal(("9.1.0", "Faster channels"), (release!.Version, release.Notes));
        var percents = new List<int>();
        var path = await Updater.DownloadAsync(release, percents.Add);

        // Matching the sorted copy shows progress never goes backwards.
        Assert.Equal(percents.Order(), percents);
        Assert.Equal(100, percents[^1]);
        Assert.True(percents.Count > 2);
        Assert.Equal(File.ReadAllBytes(file), File.ReadAllBytes(path));
        // On Unix the downloaded copy needs the execute bit before Install can run the script.
        if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        Updater.Install(path);
        // The script may finish after Install returns, so poll for up to 50 × 100 ms = 5 seconds.
        for (var i = 0; i < 50 && !File.Exists(marker); i++) await Task.Delay(100);
        Assert.True(File.Exists(marker));
    }

    [Fact]
    public async Task TheSameVersionIsNoUpdate()
    {
        using var feed = new UpdateFeed(Installer("same.bin", [1, 2, 3]), Updater.Current, "");
        PointAt(feed.FeedUrl);
        Assert.Null(await Updater.CheckAsync());
    }

    [Fact]
    public async Task AFileThatDoesNotMatchItsHashFailsTheSafetyCheck()
    {
        var file = Installer("changed.bin", [1, 2, 3]);
        using var feed = new UpdateFeed(file, "9.1.0", "");
        PointAt(feed.FeedUrl);
        var release = await Updater.CheckAsync();
        // Changing the bytes after the check makes the download differ from the hash the feed
        // described.
        File.WriteAllBytes(file, [3, 2, 1]);
        await Assert.ThrowsAsync<InvalidDataException>(() => Updater.DownloadAsync(release!, _ => { }));
    }

    [Fact]
    public async Task AnUnreachableFeedThrows()
    {
        // Nothing listens on a just-freed port, so the request fails to connect.
        PointAt($"http://127.0.0.1:{Web.FreePort(IPAddress.Loopback)}/feed.json");
        await Assert.ThrowsAsync<HttpRequestException>(Updater.CheckAsync);
    }
}
