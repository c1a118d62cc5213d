using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;

namespace Sybelor;

/// <summary>
/// Reads the release feed, downloads a newer release with its SHA-256 checked, and starts its
/// installer as a program of its own.
/// </summary>
internal static class Updater
{
    // SYBELOR_UPDATE_FEED points a run or a test at another feed, such as the stand-in in stubs/.
    private const string FeedUrl = "https://sybelor.app/update/feed.json";
    // The answer of GetCurrentPackageFullName for a process without a package identity.
    private const int AppModelErrorNoPackage = 15700;

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };

    /// <summary>Url and Sha256 are the feed's download address and the hash it must match.</summary>
    public sealed record Release(string Version, string Notes, string Url, string Sha256);

    /// <summary>The version the build files give, as major.minor.patch.</summary>
    public static string Current { get; } = typeof(Updater).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";

    /// <summary>The installed bundle marks itself so; Shell keeps the mark from the programs it starts.</summary>
    public static bool Installed => !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("SYBELOR_INSTALLED"));

    /// <summary>Only the store's package has a package identity, and the store updates it.</summary>
    public static bool IsStoreBuild { get; } = OperatingSystem.IsWindows() && HasPackageIdentity();

    private static bool HasPackageIdentity()
    {
        uint length = 0;
        return GetCurrentPackageFullName(ref length, null) != AppModelErrorNoPackage;
    }

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetCurrentPackageFullName(ref uint length, char[]? name);

    /// <summary>The feed's release when it is newer than this copy, else null; throws when the feed cannot be read.</summary>
    public static async Task<Release?> CheckAsync()
    {
        var feed = Environment.GetEnvironmentVariable("SYBELOR_UPDATE_FEED") is { Length: > 0 } custom ? custom : FeedUrl;
        using var doc = JsonDocument.Parse(await Http.GetStringAsync(feed));
        var root = doc.RootElement;
        // The download's address may be relative to the feed.
        var release = new Release(root.GetProperty("version").GetString()!, root.GetProperty("notes").GetString() ?? "",
            new Uri(new Uri(feed), root.GetProperty("url").GetString()!).AbsoluteUri, root.GetProperty("sha256").GetString()!);
        return Version.Parse(release.Version) > Version.Parse(Current) ? release : null;
    }

    /// <summary>
    /// Downloads the release into the temporary folder, reporting whole percents. A file whose
    /// SHA-256 differs from the feed's is deleted and InvalidDataException thrown.
    /// </summary>
    public static async Task<string> DownloadAsync(Release release, Action<int> percent)
    {
        using var response = await Http.GetAsync(release.Url, HttpCompletionOption.ResponseHeadersRead);
        response.EnsureSuccessStatusCode();
        var total = response.Content.Headers.ContentLength ?? 0;
        var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "SYBELOR-update")).FullName;
        var path = Path.Combine(folder, Path.GetFileName(new Uri(release.Url).LocalPath));
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var shown = -1;
        await using (var input = await response.Content.ReadAsStreamAsync())
        await using (var output = File.Create(path))
        {
            var buffer = new byte[81920];
            long done = 0;
            for (int read; (read = await input.ReadAsync(buffer)) > 0;)
            {
                await output.WriteAsync(buffer.AsMemory(0, read));
                hash.AppendData(buffer, 0, read);
                done += read;
                // Each whole percent once; without a length the only one is 100 at the end.
                var now = total > 0 ? (int)(done * 100 / total) : 0;
                if (now != shown && now > 0) percent(shown = now);
            }
        }
        if (!Convert.ToHexString(hash.GetHashAndReset()).Equals(release.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            File.Delete(path);
            throw new InvalidDataException("The download does not match the release's SHA-256.");
        }
        if (shown != 100) percent(100);
        return path;
    }

    /// <summary>
    /// Starts the installer on its own, so it can replace this program once the caller has quit.
    /// On Windows it goes through the shell, which shows the prompt for the administrator rights
    /// an installer asks for.
    /// </summary>
    public static void Install(string path)
    {
        if (OperatingSystem.IsWindows()) System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(path) { UseShellExecute = true })?.Dispose();
        else if (OperatingSystem.IsMacOS()) Shell.Start("/usr/bin/open", path);
        else Shell.Start(path);
    }
}
