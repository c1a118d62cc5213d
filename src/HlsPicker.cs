/*
 * Fetches an HLS master playlist and, when it lists enough variants, rewrites it as a
 * single-variant playlist for AVPlayer. ChooseAsync checks the address, downloads the text and
 * passes it, with the address reached after redirects, to Pick. Pick reads variant pairs through
 * Attr, chooses one by screen height and bandwidth, and rebuilds the text with only the media
 * groups that variant uses. Any failure or unsuitable input yields null, which means play the
 * original address.
 */
using System.Globalization;
using System.Net.Http.Headers;
using System.Text;
using System.Text.RegularExpressions;

namespace Sybelor;

/// <summary>
/// Picks ONE variant from an HLS master playlist before handing the URL to
/// AVPlayer. AVPlayer's native HLS logic picks a rendition and then never
/// upgrades it on its own, and on a 1920-wide window we've seen it choose the
/// 960x540 rendition and hold it all evening. mpv/libavformat always fetch the
/// master and let its adaptive logic do its job, which is why the channel that
/// looked broken in Sybelor played fine in mpv.
///
/// Handing over a single rendition removes the adaptation entirely: there is
/// nothing left to pick.
/// </summary>
internal static class HlsPicker
{
    /// <summary>
    /// Pick returns null for masters with fewer variants than this, so they play untouched.
    /// </summary>
    private const int ManyLevels = 4;

    // A playlist whose certificate fails the check is not read: the original address plays.
    private static readonly HttpClient Http = new(new HttpClientHandler { AllowAutoRedirect = true }) { Timeout = TimeSpan.FromSeconds(6) };

    /// <summary>A replacement playlist TEXT for AVPlayer (its custom-scheme hook answers with it), or null to play the original.</summary>
    public static async Task<string?> ChooseAsync(string url, string userAgent, int screenHeight)
    {
        // Only real HLS playlists — a GIF/MP4 error URL must load as requested.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var baseUri) || !baseUri.AbsolutePath.EndsWith(".m3u8", StringComparison.OrdinalIgnoreCase)) return null;

        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, baseUri);
            request.Headers.TryAddWithoutValidation("User-Agent", userAgent);
            using var response = await Http.SendAsync(request);
            // A playlist is a few KB. A multi-MB "playlist" is really a media
            // segment served WITHOUT a .ts extension; reading a second copy of it
            // to decide what to do grows the process for no benefit. Hand these
            // back untouched.
            if (!response.IsSuccessStatusCode || response.Content.Headers.ContentLength > 2_000_000) return null;
            // Relative references inside the text must resolve against where the
            // playlist actually lives (it may itself have been redirected).
            var final = response.RequestMessage?.RequestUri ?? baseUri;
            return Pick(await response.Content.ReadAsStringAsync(), final, screenHeight);
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or UriFormatException) { return null; /* play the original; it gets its own chances */ }
    }

    /// <summary>Returns the playlist text to play, or null to leave AVPlayer on the original URL.</summary>
    internal static string? Pick(string text, Uri baseUri, int screenHeight)
    {
        // TrimEntries also strips the carriage return from CRLF playlists, so the prefix and
        // emptiness checks below see clean lines.
        var lines = text.Split('\n', StringSplitOptions.TrimEntries);
        // Every STREAM-INF is followed by its URI line, so walk pairs once.
        var variants = new List<(long Bandwidth, int Height, string Audio, string Subs, string Inf, string Uri)>();
        for (var i = 0; i + 1 < lines.Length; i++)
        {
            // A STREAM-INF whose next line is another tag or blank has no URI, so it is skipped
            // and never counts toward ManyLevels.
            if (!lines[i].StartsWith("#EXT-X-STREAM-INF:", StringComparison.Ordinal) || lines[i + 1].StartsWith('#') || lines[i + 1].Length == 0) continue;
            var inf = lines[i];
            // A missing or unparsable BANDWIDTH leaves bw at 0, and NumberStyles.None also rejects
            // signs and spaces.
            long.TryParse(Attr(inf, "BANDWIDTH"), NumberStyles.None, CultureInfo.InvariantCulture, out var bw);
            var res = Attr(inf, "RESOLUTION"); var x = res.IndexOf('x');
            // For RESOLUTION=1280x720, x is 4 and the text after it, "720", gives h = 720; a
            // missing or malformed value gives 0, which counts as unknown height.
            var h = x > 0 && int.TryParse(res[(x + 1)..], NumberStyles.None, CultureInfo.InvariantCulture, out var rh) ? rh : 0;
            variants.Add((bw, h, Attr(inf, "AUDIO"), Attr(inf, "SUBTITLES"), inf, lines[i + 1]));
        }
        // Short masters are left to AVPlayer as they are.
        if (variants.Count < ManyLevels) return null;

        // Highest bandwidth among the variants no taller than the screen (or of
        // unknown height); if none fits, take the lowest.
        var fits = variants.Where(v => v.Height == 0 || v.Height <= screenHeight).ToList();
        // With a screen height of 1080 and variants 540, 720, 1080 and 2160 tall, the first three
        // fit, and the one among them with the highest bandwidth wins.
        var pick = fits.Count > 0 ? fits.MaxBy(v => v.Bandwidth) : variants.MinBy(v => v.Bandwidth);

        var sb = new StringBuilder("#EXTM3U\n#EXT-X-VERSION:7\n");
        // Audio/subtitle renditions the variant references, with their URIs made absolute.
        foreach (var media in lines.Where(l => l.StartsWith("#EXT-X-MEDIA:", StringComparison.Ordinal)))
        {
            var group = Attr(media, "GROUP-ID");
            var type = Attr(media, "TYPE");
            if (!((type == "AUDIO" && group == pick.Audio) || (type == "SUBTITLES" && group == pick.Subs))) continue;
            var uri = Attr(media, "URI");
            // Only the quoted URI text is replaced, so the line's other attributes stay as
            // written.
            sb.Append(uri.Length == 0 ? media : media.Replace("URI=\"" + uri + "\"", "URI=\"" + new Uri(baseUri, uri).AbsoluteUri + "\"")).Append('\n');
        }
        // The chosen STREAM-INF line is copied verbatim, so its AUDIO and SUBTITLES groups still
        // name the media lines kept above.
        return sb.Append(pick.Inf).Append('\n').Append(new Uri(baseUri, pick.Uri).AbsoluteUri).Append('\n').ToString();
    }

    /// <summary>
    /// Returns an attribute's value from a tag line, or an empty string when it is absent.
    /// </summary>
    private static string Attr(string line, string name)
    {
        // Attribute lists are comma-separated but COMMA-LEGAL inside quoted strings
        // (a title can contain one), so match per attribute rather than splitting.
        var m = Regex.Match(line, "(?:[:,])" + name + "=(?:\"([^\"]*)\"|([^,]*))");
        // Group 1 holds a quoted value without its quotes, and group 2 holds an unquoted value up
        // to the next comma. Requiring ':' or ',' before the name keeps BANDWIDTH from matching
        // inside AVERAGE-BANDWIDTH.
        return m.Success ? (m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value) : "";
    }
}
