/*
 * Plays one URL at a time through a single AVPlayer and reports time, state and track changes
 * through send(token, kind, value). Each Open sets a new token. Every observer and delayed
 * callback compares its own token with the current one, so late events from an earlier item are
 * dropped. Status, time-control, end and failure notices all move to the main thread. The first
 * Playing status marks the item as played and cancels a 15-second watchdog that would otherwise
 * report a failure. Clear resets per-item state, Close also unloads the item, and Dispose removes
 * the player-wide observers.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using AppKit;
using AVFoundation;
using CoreFoundation;
using CoreGraphics;
using CoreMedia;
using Foundation;

namespace Sybelor;

/// <summary>
/// Picture and sound through AVFoundation, driven over the same contract the
/// embedded mpv engine serves.
/// </summary>
sealed class AvEngine : IDisposable
{
    readonly AVPlayer player = new();
    /// <summary>
    /// Observer handles for the current item only; Clear disposes them before the next item is
    /// opened.
    /// </summary>
    readonly List<IDisposable> watching = new();
    readonly Action<int, string, string> send;
    AVPlayerItem? item;
    readonly NSObject? timeObserver;
    readonly IDisposable? timeControlWatch;
    /// <summary>
    /// -1 means nothing is loaded; the shared observers ignore events while it is negative.
    /// </summary>
    int token = -1;
    /// <summary>
    /// Resume position in ms, applied once at ReadyToPlay and then zeroed.
    /// </summary>
    long startAt;
    /// <summary>
    /// Set on the first Playing status; it stops the watchdog and decides whether a later failure
    /// counts as silent.
    /// </summary>
    bool played;
    CancellationTokenSource? watchdog;
    AVMediaSelectionGroup? audioGroup, textGroup;

    /// <summary>VLC's own identity, so secure streams that screen agents admit VLC.</summary>
    const string DefaultAgent = "VLC/3.0.20 LibVLC/3.0.20";

    /// <summary>
    /// Track description reported whenever no item is loaded.
    /// </summary>
    const string Empty = "{\"audio\":[],\"text\":[],\"video\":null,\"engine\":\"AVPlayer\"}";

    public AvEngine(Action<int, string, string> send)
    {
        this.send = send;
        player.AllowsExternalPlayback = true;
        player.AppliesMediaSelectionCriteriaAutomatically = true;
        // Fires every half second on the main queue with a timescale of 600. Seconds become whole
        // ms, so 12.3456 s is sent as "12345", written with the invariant culture so there is
        // never a decimal comma.
        timeObserver = player.AddPeriodicTimeObserver(CMTime.FromSeconds(0.5, 600), DispatchQueue.MainQueue, t =>
        {
            if (item == null || token < 0) return;
            double s = t.Seconds;
            if (!double.IsNaN(s) && !double.IsInfinity(s))
            {
                PositionMs = Math.Floor(s * 1000);
                send(token, "time", PositionMs.ToString(CultureInfo.InvariantCulture));
            }
            ReadBandwidth();
        });
        // Every wait reason AVPlayer reports is one state: it is loading, whichever it says.
        timeControlWatch = player.AddObserver("timeControlStatus", NSKeyValueObservingOptions.New, _ =>
            NSApplication.SharedApplication.BeginInvokeOnMainThread(OnTimeControl));
    }

    /// <summary>Where the picture goes; the host puts it in a layer beside the page.</summary>
    public AVPlayerLayer CreateLayer() => AVPlayerLayer.FromPlayer(player);

    public double PositionMs { get; private set; }
    public double DurationMs { get; private set; }
    public double Bandwidth { get; private set; }
    public bool IsPlaying { get; private set; }
    public string TracksJson { get; private set; } = Empty;
    public event Action<int, bool, bool>? Failed;
    public event Action<bool>? PlayingChanged;
    public event Action<bool>? StretchChanged;

    public void Open(int newToken, string url, string userAgent, long start)
    {
        // Clear runs before the token changes, so the old item's observers are gone before the new
        // ones exist.
        Clear();
        token = newToken;
        // The page sees the start position before the first time tick arrives.
        PositionMs = start;
        startAt = start;
        played = false;

        var nsUrl = NSUrl.FromString(url);
        // An unparseable URL fails at once as silent but not failed; token stays set to newToken.
        if (nsUrl == null)
        {
            Failed?.Invoke(newToken, true, false);
            return;
        }

        // The agent travels as a header the asset is given.
        // An empty value keeps VLC's own identity.
        var headers = new NSMutableDictionary { [new NSString("User-Agent")] = new NSString(userAgent.Length > 0 ? userAgent : DefaultAgent) };
        var options = new NSDictionary(new NSString("AVURLAssetHTTPHeaderFieldsKey"), headers);
        var asset = new AVUrlAsset(nsUrl, options);
        var next = new AVPlayerItem(asset);
        item = next;

        // Each closure captures newToken and next, so a notice from a replaced item no longer
        // matches and is ignored.
        watching.Add(next.AddObserver("status", NSKeyValueObservingOptions.New, _ =>
            NSApplication.SharedApplication.BeginInvokeOnMainThread(() => OnStatus(next, newToken))));
        watching.Add(AVPlayerItem.Notifications.ObserveDidPlayToEndTime(next, (_, _) =>
            NSApplication.SharedApplication.BeginInvokeOnMainThread(() =>
            {
                if (token == newToken)
                {
                    SetPlaying(false);
                    // State values carry their own quotes, like 'buffering' and 'playing' below.
                    send(newToken, "state", "'ended'");
                }
            })));
        watching.Add(AVPlayerItem.Notifications.ObserveItemFailedToPlayToEndTime(next, (_, _) =>
            NSApplication.SharedApplication.BeginInvokeOnMainThread(() => Fail(newToken))));

        // Logs only the scheme and the text after the path's last dot, such as "https .m3u8"; a
        // path with no dot logs the whole path.
        Trace("open " + nsUrl.Scheme + " ." + (nsUrl.Path ?? "").Split('.').Last());
        player.ReplaceCurrentItemWithPlayerItem(next);
        player.Play();

        // AVPlayer says nothing about a format it will not decode; say so after a while.
        var dog = new CancellationTokenSource();
        watchdog = dog;
        // Clear or the first playback cancels the delay. If it runs anyway, token and played are
        // checked again on the main thread, since the item may have changed in between.
        _ = Task.Delay(15000, dog.Token).ContinueWith(t =>
        {
            if (!t.IsCanceled)
                NSApplication.SharedApplication.BeginInvokeOnMainThread(() =>
                {
                    if (token == newToken && !played) Fail(newToken);
                });
        }, TaskScheduler.Default);
    }

    static readonly bool Debug = Environment.GetEnvironmentVariable("SYBELOR_DEBUG") == "1";
    static void Trace(string what) { if (Debug) Console.Error.WriteLine("avplayer: " + what); }

    /// <summary>
    /// The item will not start. Whether a second engine can help is the host's
    /// call; the page only learns that this one gave up.
    /// </summary>
    void Fail(int tk)
    {
        // A stale token returns early, and so does a second call for the same item, because token
        // is set to -1 before Failed is raised.
        if (tk != token) return;
        Trace($"failed, played={played} {item?.Error?.LocalizedDescription ?? "no picture in time"}");
        // silent means nothing ever played. failed means AVFoundation reported an error or a
        // Failed status, as opposed to the watchdog running out.
        bool silent = !played;
        bool failed = item?.Error != null || item?.Status == AVPlayerItemStatus.Failed;
        player.Pause();
        SetPlaying(false);
        token = -1;
        Failed?.Invoke(tk, silent, failed);
    }

    void OnStatus(AVPlayerItem it, int tk)
    {
        // Both the token and the item must match, so a status change on a replaced item is
        // ignored.
        if (tk != token || it != item) return;
        Trace($"item {it.Status}");
        switch (it.Status)
        {
            case AVPlayerItemStatus.ReadyToPlay:
                double d = it.Duration.Seconds;
                // A NaN or infinite duration becomes 0; otherwise seconds are floored to ms, so
                // 95.4999 s gives 95499.
                DurationMs = double.IsNaN(d) || double.IsInfinity(d) ? 0 : Math.Floor(d * 1000);
                // Only positions past 5 s resume: a start of 3000 plays from the beginning, while
                // 60000 seeks to 60 s. Zeroing startAt stops a second ReadyToPlay from seeking
                // again.
                if (startAt > 5000)
                {
                    player.Seek(CMTime.FromSeconds(startAt / 1000.0, 600));
                    startAt = 0;
                }
                ReadTracks(it);
                // The event value is just "0"; the list itself is kept in TracksJson.
                send(tk, "tracks", "0");
                break;
            case AVPlayerItemStatus.Failed:
                Fail(tk);
                break;
        }
    }

    void OnTimeControl()
    {
        int tk = token;
        if (tk < 0 || item == null) return;
        Trace($"time control {player.TimeControlStatus}");
        switch (player.TimeControlStatus)
        {
            case AVPlayerTimeControlStatus.WaitingToPlayAtSpecifiedRate:
                send(tk, "state", "'buffering'");
                break;
            case AVPlayerTimeControlStatus.Playing:
                // Tracks are read again on first play, because the presentation size can still be
                // zero at ReadyToPlay.
                if (!played)
                {
                    played = true;
                    watchdog?.Cancel();
                    ReadTracks(item);
                    send(tk, "tracks", "0");
                }
                SetPlaying(true);
                send(tk, "state", "'playing'");
                break;
            case AVPlayerTimeControlStatus.Paused:
                // Paused by the page or by the system alike.
                SetPlaying(false);
                break;
        }
    }

    public void Close()
    {
        Clear();
        // Clear leaves the token alone, so Close sets it to -1 itself; player-wide callbacks then
        // stay quiet.
        token = -1;
        player.ReplaceCurrentItemWithPlayerItem(null);
        SetPlaying(false);
    }

    void Clear()
    {
        watchdog?.Cancel();
        watchdog = null;
        // Observers are disposed before item is nulled, so no handler for the old item runs
        // against the cleared state.
        foreach (var o in watching) o.Dispose();
        watching.Clear();
        item = null;
        audioGroup = textGroup = null;
        PositionMs = DurationMs = Bandwidth = 0;
        TracksJson = Empty;
    }

    public void SetPaused(bool paused)
    {
        if (paused) player.Pause();
        else player.Play();
    }

    public void Seek(long ms)
    {
        PositionMs = ms;
        // Zero tolerances ask for an exact frame, and a negative ms clamps to 0. PositionMs is set
        // now, so reads before the next tick already show the target.
        player.Seek(CMTime.FromSeconds(Math.Max(0, ms) / 1000.0, 600), CMTime.Zero, CMTime.Zero);
    }

    // The window decides how the frame fills it; there is nothing for the picture to do.
    public void SetStretch(bool stretch) => StretchChanged?.Invoke(stretch);

    public void SetVolume(int level, bool muted)
    {
        // Maps a 0 to 100 level onto 0 to 1, so 40 gives 0.4 and 150 gives 1.0.
        player.Volume = Math.Clamp(level, 0, 100) / 100f;
        player.Muted = muted;
    }

    public void SelectTrack(string type, int index)
    {
        var it = item;
        // Any type other than "AUDIO" addresses the subtitle group.
        var group = type == "AUDIO" ? audioGroup : textGroup;
        if (it == null || group == null) return;
        var options = group.Options;
        // An index outside the options, such as -1, passes null instead of an option for that
        // group.
        it.SelectMediaOption(index >= 0 && index < options.Length ? options[index] : null, group);
        ReadTracks(it);
        // The list is rebuilt after each change so the "current" flags follow the new selection.
        send(token, "tracks", "0");
    }

    void ReadTracks(AVPlayerItem it)
    {
        var audio = new JsonArray();
        var text = new JsonArray();
        // The groups are fetched again on each read, so SelectTrack always works on the current
        // asset's groups.
        audioGroup = it.Asset.GetMediaSelectionGroupForMediaCharacteristic(AVMediaCharacteristics.Audible);
        textGroup = it.Asset.GetMediaSelectionGroupForMediaCharacteristic(AVMediaCharacteristics.Legible);
        foreach (var (group, list) in new[] { (audioGroup, audio), (textGroup, text) })
        {
            if (group == null) continue;
            var chosen = it.CurrentMediaSelection.GetSelectedMediaOption(group);
            var options = group.Options;
            for (int i = 0; i < options.Length; i++)
            {
                var o = options[i];
                // index is the option's position in group.Options, the same number SelectTrack
                // takes. channels is always 0, and current compares by reference with the selected
                // option.
                list.Add(new JsonObject
                {
                    ["index"] = i,
                    ["lang"] = o.ExtendedLanguageTag ?? o.Locale?.LanguageCode ?? "",
                    ["name"] = o.DisplayName ?? "",
                    ["channels"] = 0,
                    ["current"] = ReferenceEquals(o, chosen)
                });
            }
        }
        CGSize size = it.PresentationSize;
        // video stays null until a width above zero is known; bitrate is whatever the last
        // bandwidth reading was.
        JsonObject? video = size.Width > 0 ? new JsonObject
        {
            ["width"] = (int)size.Width, ["height"] = (int)size.Height,
            ["bitrate"] = Bandwidth, ["codec"] = ""
        } : null;
        TracksJson = new JsonObject
        {
            ["audio"] = audio,
            ["text"] = text,
            ["video"] = video,
            ["engine"] = "AVPlayer"
        }.ToJsonString();
    }

    void ReadBandwidth()
    {
        var events = item?.AccessLog?.Events;
        if (events == null || events.Length == 0) return;
        var last = events[^1];
        // Uses the last access-log event and prefers its indicated bitrate, falling back to the
        // observed one; a negative observed value becomes 0.
        Bandwidth = last.IndicatedBitrate > 0 ? last.IndicatedBitrate : Math.Max(0, last.ObservedBitrate);
    }

    void SetPlaying(bool playing)
    {
        // Raises PlayingChanged only on a real change, so repeated Paused or Playing statuses fire
        // it once.
        if (playing == IsPlaying) return;
        IsPlaying = playing;
        PlayingChanged?.Invoke(playing);
    }

    public void Dispose()
    {
        // Close unloads the item first; then the player-wide observers are removed before the
        // player itself is disposed.
        Close();
        timeControlWatch?.Dispose();
        if (timeObserver != null) player.RemoveTimeObserver(timeObserver);
        player.Dispose();
    }
}
