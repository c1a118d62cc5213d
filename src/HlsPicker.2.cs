using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace Sybelor;

// Rewrites HLS master playlists with many variants down to exactly ONE variant: the
// highest-bandwidth rung at or below the display's height (or the lowest-bandwidth rung if none
// fits), plus the audio/subtitle renditions that variant refers to. Null means "serve the
// playlist unchanged" (under four rungs, unreadable playlist, failed download).
internal static class HlsPicker
{
    // Below this rung count the playlist is served unchanged.
    private const int ManyLevels = 4;

    private static readonly HttpClient Http = new(new HttpClientHandler
    {
        AllowAutoRedirect = true
    }) { Timeout = TimeSpan.FromSeconds(6) }; // a timed-out download just serves the playlist unchanged

    public static async Task<string?> ChooseAsync(string url, string userAgent, int screenHeight)
    {
        // Only absolute URLs whose path ends in .m3u8 are treated as master playlists. Anything
        // else is served unchanged.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var baseUri)
            || !baseUri.AbsolutePath.EndsWith(".m3u8", StringComparison.OrdinalIgnoreCase))
            return null;
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, baseUri);
            request.Headers.TryAddWithoutValidation("User-Agent", userAgent);
            using var response = await Http.SendAsync(request);
            // ~2 MB max playlist: reject larger responses outright
            // rather than pulling them into memory.
            if (!response.IsSuccessStatusCode || response.Content.Headers.ContentLength is > 2_000_000)
                return null;
            // Relative URIs in the playlist resolve against this post-redirect URL, not the one
            // requested.
            var final = response.RequestMessage?.RequestUri ?? baseUri; // after redirects: the origin's URL
            return Pick(await response.Content.ReadAsStringAsync(), final, screenHeight);
        }
        catch (Exception err) when (err is HttpRequestException or TaskCanceledException or UriFormatException)
        {
            return null;
        }
    }

    // Pure string pipeline: keeps the chosen variant and its audio/subtitle renditions, and
    // every URI is made ABSOLUTE against `baseUri` so the rewritten master resolves correctly
    // wherever it is served from.
    internal static string? Pick(string text, Uri baseUri, int screenHeight)
    {
        // TrimEntries also strips the '\r' from CRLF playlists.
        var lines = text.Split('\n', StringSplitOptions.TrimEntries);
        var variants = new List<(long Bw, int Height, string Audio, string Subs, string InfLine, string UriLine)>();
        for (var i = 0; i + 1 < lines.Length; i++)
        {
            // A STREAM-INF tag only counts when the next line is its URI, not another tag or a
            // blank line.
            if (!lines[i].StartsWith("#EXT-X-STREAM-INF:", StringComparison.Ordinal) || lines[i + 1].StartsWith('#') || lines[i + 1].Length == 0)
                continue;
            var inf = lines[i];
            // If BANDWIDTH is missing or malformed, bw stays 0, which ranks the variant lowest.
            long.TryParse(Attr(inf, "BANDWIDTH"), System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var bw);
            var res = Attr(inf, "RESOLUTION");
            var x = res.IndexOf('x');
            // "1920x1080" gives 1080. A missing or unparsable RESOLUTION gives 0, which always
            // counts as fitting.
            var height = x > 0 && int.TryParse(res[(x + 1)..], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var h) ? h : 0;
            variants.Add((bw, height, Attr(inf, "AUDIO"), Attr(inf, "SUBTITLES"), inf, lines[i + 1]));
        }
        if (variants.Count < ManyLevels)
            return null;

        // Highest-bandwidth rung that fits the display (rungs without RESOLUTION count as fitting);
        // if none fits, the lowest-bandwidth rung overall.
        var (_, _, audio, subs, variantLine, variantUri) =
            variants.Where(v => v.Height == 0 || v.Height <= screenHeight).OrderByDescending(v => v.Bw).DefaultIfEmpty(variants.OrderBy(v => v.Bw).First()).First();

        var sb = new StringBuilder("#EXTM3U\n#EXT-X-VERSION:7\n");
        foreach (var l in lines.Where(l => l.StartsWith("#EXT-X-MEDIA:", StringComparison.Ordinal)))
        {
            var group = Attr(l, "GROUP-ID");
            var type = Attr(l, "TYPE");
            // Only renditions in the chosen variant's AUDIO and SUBTITLES groups are kept. An
            // empty group name matches only MEDIA lines that also lack GROUP-ID.
            if ((type == "AUDIO" && group == audio) || (type == "SUBTITLES" && group == subs))
            {
                var uri = Attr(l, "URI"); // TYPE=SUBTITLES renditions carry URI="...m3u8"
                // Only the exact quoted URI text is replaced, and other attributes stay as
                // written.
                sb.Append(uri.Length == 0 ? l : l.Replace($"URI=\"{uri}\"", $"URI=\"{new Uri(baseUri, uri).AbsoluteUri}\"", StringComparison.Ordinal)).Append('\n');
            }
        }
        // The single variant is written last, after the MEDIA lines it refers to.
        sb.Append(variantLine).Append('\n').Append(new Uri(baseUri, variantUri).AbsoluteUri).Append('\n');
        return sb.ToString();
    }

    // Quoted value, else the unquoted run stopping at the next comma — `[,:]NAME=` so a
    // suffix on another attribute can't match, and quoted values may contain commas.
    private static string Attr(string line, string name)
    {
        // `name` goes into the pattern unescaped, so it has to be a plain attribute name.
        var m = Regex.Match(line, $@"(?:[:,]){name}=(?:""([^""]*)""|([^,]*))");
        return m.Success ? (m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value) : "";
    }
}
