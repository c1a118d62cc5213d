using System.Globalization;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;

namespace Sybelor;

/// <summary>
/// Picture and sound through libmpv, driven over the same contract AvEngine serves:
/// send(token, type, data) with data already a script literal.
/// </summary>
internal sealed class MpvPlayer : IDisposable
{
    const string Empty = "{\"audio\":[],\"text\":[],\"video\":null,\"engine\":\"mpv\"}";

    readonly Action<int, string, string> send;
    readonly Thread events;
    readonly object gate = new();
    /// <summary>mpv's playlist entry id of each loadfile, mapped to the token of the Open that asked for it.</summary>
    readonly Dictionary<long, int> entries = [];
    /// <summary>The page's stream; -1 after Close, so late events of a closed stream are dropped.</summary>
    int token = -1;
    /// <summary>The token of the file mpv is actually playing, which lags behind token until it starts.</summary>
    int playingToken = -1;
    bool paused, playing;
    volatile bool disposed;
    long lastTime;
    string? recording;

    public MpvPlayer(nint window, Action<int, string, string> send)
    {
        this.send = send;
        Handle = Native.mpv_create();
        if (Handle == 0) throw new InvalidOperationException("libmpv could not be created.");
        // With a window mpv draws into it; without one, the Mac's VideoView renders it through
        // the render API.
        if (window != 0) Set("wid", window.ToString(CultureInfo.InvariantCulture));
        else Set("vo", "libmpv");
        Set("hwdec", "auto-safe");
        // Each file starts from its own tracks, as AvEngine's items do, not from the last one's choice.
        Set("reset-on-next-file", "aid,sid");
        if (Native.mpv_initialize(Handle) < 0)
        {
            Native.mpv_terminate_destroy(Handle);
            throw new InvalidOperationException("libmpv could not start.");
        }
        Native.mpv_observe_property(Handle, 0, "time-pos", Native.FormatDouble);
        Native.mpv_observe_property(Handle, 0, "duration", Native.FormatDouble);
        Native.mpv_observe_property(Handle, 0, "video-bitrate", Native.FormatDouble);
        Native.mpv_observe_property(Handle, 0, "paused-for-cache", Native.FormatFlag);
        Native.mpv_observe_property(Handle, 0, "pause", Native.FormatFlag);
        Native.mpv_observe_property(Handle, 0, "track-list", Native.FormatString);
        events = new Thread(ReadEvents) { IsBackground = true, Name = "mpv events" };
        events.Start();
    }

    /// <summary>Whether libmpv can be loaded at all.</summary>
    public static bool Available()
    {
        try { return Native.mpv_client_api_version() > 0; }
        catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException or BadImageFormatException) { return false; }
    }

    public nint Handle { get; }
    public double PositionMs { get; private set; }
    public double DurationMs { get; private set; }
    public double Bandwidth { get; private set; }
    public string TracksJson { get; private set; } = Empty;
    public event Action<bool>? PlayingChanged;
    public event Action<string>? RecordingStopped;

    public void Open(int newToken, string url, string userAgent, long startMs, int screenHeight)
    {
        lock (gate) token = newToken;
        // The running recording ends with its stream, as on Close.
        EndRecording();
        PositionMs = startMs;
        DurationMs = Bandwidth = 0;
        TracksJson = Empty;
        // A new stream plays, as AvEngine's does, even if the last one was left paused.
        SetPaused(false);
        // mpv sends its own name when no agent is given.
        Set("user-agent", userAgent.Length > 0 ? userAgent : "libmpv");
        Set("start", startMs > 0 ? "+" + (startMs / 1000.0).ToString(CultureInfo.InvariantCulture) : "none");
        _ = Task.Run(async () =>
        {
            // A master playlist of many variants is cut down to the one that suits the screen's
            // height, and played from memory; anything else plays from its address.
            var playlist = await HlsPicker.ChooseAsync(url, userAgent, screenHeight);
            lock (gate)
            {
                // A later Open or a Close while the playlist was read wins.
                if (token != newToken || disposed) return;
                Command("loadfile", playlist != null ? "memory://" + playlist : url, "replace");
                if (long.TryParse(Get("playlist/0/id"), out var entry)) entries[entry] = newToken;
            }
        });
    }

    public void Close()
    {
        lock (gate) token = -1;
        EndRecording();
        Command("stop");
        PositionMs = DurationMs = Bandwidth = 0;
        TracksJson = Empty;
        SetPlaying(false);
    }

    public void SetPaused(bool value)
    {
        paused = value;
        Set("pause", value ? "yes" : "no");
    }

    public void Seek(long ms)
    {
        PositionMs = ms;
        // Exact, as AvEngine seeks, rather than the nearest keyframe.
        Command("seek", (Math.Max(0, ms) / 1000.0).ToString(CultureInfo.InvariantCulture), "absolute+exact");
    }

    // Stretching fills the frame; otherwise the picture keeps its aspect inside it.
    public void SetStretch(bool stretch) => Set("keepaspect", stretch ? "no" : "yes");

    public void SetVolume(int level, bool muted)
    {
        Set("volume", Math.Clamp(level, 0, 100).ToString(CultureInfo.InvariantCulture));
        Set("mute", muted ? "yes" : "no");
    }

    /// <summary>"AUDIO" picks an audio track, anything else a subtitle; an index mpv does not list turns that kind off.</summary>
    public void SelectTrack(string type, int index)
    {
        var kind = type == "AUDIO" ? "audio" : "sub";
        var known = JsonNode.Parse(Get("track-list") ?? "[]") is JsonArray list
            && list.Any(t => (string?)t?["type"] == kind && (int?)t?["id"] == index);
        Set(kind == "audio" ? "aid" : "sid", known ? index.ToString(CultureInfo.InvariantCulture) : "no");
    }

    /// <summary>mpv writes the stream it reads, as it is, into the file.</summary>
    public void StartRecording(string path)
    {
        EndRecording();
        lock (gate) recording = path;
        Set("stream-record", path);
    }

    public void StopRecording() => EndRecording();

    void EndRecording()
    {
        string? path;
        lock (gate) { path = recording; recording = null; }
        if (path == null) return;
        Set("stream-record", "");
        RecordingStopped?.Invoke(path);
    }

    void ReadEvents()
    {
        while (!disposed)
        {
            var e = Native.mpv_wait_event(Handle, -1);
            var id = Marshal.ReadInt32(e);
            // mpv_event: event_id, error, reply_userdata, then the event's data at offset 16.
            var data = Marshal.ReadIntPtr(e, 16);
            int tk;
            lock (gate)
            {
                if (id == Native.EventStartFile)
                    playingToken = entries.GetValueOrDefault(Marshal.ReadInt64(data), -1);
                // Events of a file the page no longer expects are dropped.
                tk = playingToken == token ? token : -1;
            }
            switch (id)
            {
                case Native.EventShutdown: return;
                case Native.EventStartFile: Send(tk, "state", "'buffering'"); break;
                case Native.EventPlaybackRestart:
                    // A seek while paused restarts playback that stays paused.
                    if (tk < 0 || paused) break;
                    SetPlaying(true);
                    Send(tk, "state", "'playing'");
                    break;
                case Native.EventEndFile: OnEndFile(data); break;
                case Native.EventPropertyChange: OnProperty(tk, data); break;
            }
        }
    }

    void OnEndFile(IntPtr data)
    {
        // mpv_event_end_file: reason, error, playlist_entry_id, playlist_insert_id,
        // playlist_insert_num_entries.
        var reason = Marshal.ReadInt32(data);
        int tk;
        lock (gate)
        {
            var entry = Marshal.ReadInt64(data, 8);
            var owner = entries.Remove(entry, out var known) ? known : -1;
            tk = owner == token ? owner : -1;
            // A playlist, such as the master played from memory, is replaced by the entries it
            // names; they play for the same Open.
            if (reason == Native.EndFileRedirect)
                for (var i = 0; i < Marshal.ReadInt32(data, 24); i++) entries[Marshal.ReadInt64(data, 16) + i] = owner;
        }
        // A file of an earlier Open ends after the recording of the current one may have started.
        if (reason == Native.EndFileRedirect || tk < 0) return;
        // The current file has ended, whatever ended it, and its recording with it.
        EndRecording();
        if (reason == Native.EndFileEof) { SetPlaying(false); Send(tk, "state", "'ended'"); }
        else if (reason == Native.EndFileError) { SetPlaying(false); Send(tk, "error", "'Stream unavailable'"); }
    }

    void OnProperty(int tk, IntPtr data)
    {
        // mpv_event_property: name, format, then a pointer to the value; format 0 means no value.
        var name = Marshal.PtrToStringUTF8(Marshal.ReadIntPtr(data)) ?? "";
        var value = Marshal.ReadIntPtr(data, 16);
        if (Marshal.ReadInt32(data, 8) == 0 || tk < 0) return;
        switch (name)
        {
            case "time-pos":
                PositionMs = Math.Floor(BitConverter.Int64BitsToDouble(Marshal.ReadInt64(value)) * 1000);
                // Twice a second is what AvEngine reports too.
                if (Environment.TickCount64 - lastTime < 500) return;
                lastTime = Environment.TickCount64;
                Send(tk, "time", PositionMs.ToString(CultureInfo.InvariantCulture));
                break;
            case "duration": DurationMs = Math.Floor(BitConverter.Int64BitsToDouble(Marshal.ReadInt64(value)) * 1000); break;
            case "video-bitrate": Bandwidth = Math.Max(0, BitConverter.Int64BitsToDouble(Marshal.ReadInt64(value))); break;
            // A paused stream is not playing, as AvEngine reports it; a resumed one is again.
            case "pause": SetPlaying(Marshal.ReadInt32(value) == 0); break;
            case "paused-for-cache": Send(tk, "state", Marshal.ReadInt32(value) != 0 ? "'buffering'" : "'playing'"); break;
            // Also fires when a file has loaded its tracks.
            case "track-list": ReadTracks(); Send(tk, "tracks", "0"); break;
        }
    }

    void ReadTracks()
    {
        var audio = new JsonArray();
        var text = new JsonArray();
        JsonObject? video = null;
        foreach (var t in JsonNode.Parse(Get("track-list") ?? "[]") as JsonArray ?? [])
        {
            var type = (string?)t?["type"];
            var selected = (bool?)t?["selected"] == true;
            if (type == "video" && selected)
                video = new JsonObject
                {
                    ["width"] = (int?)t!["demux-w"] ?? 0, ["height"] = (int?)t["demux-h"] ?? 0,
                    ["bitrate"] = (double?)t["hls-bitrate"] ?? Bandwidth, ["codec"] = (string?)t["codec"] ?? "",
                };
            else if (type is "audio" or "sub")
                // index is mpv's id of the track within its kind, the one SelectTrack takes back.
                (type == "audio" ? audio : text).Add(new JsonObject
                {
                    ["index"] = (int?)t!["id"] ?? 0,
                    ["lang"] = (string?)t["lang"] ?? "",
                    ["name"] = (string?)t["title"] ?? "",
                    ["channels"] = (int?)t["demux-channel-count"] ?? 0,
                    ["current"] = selected,
                });
        }
        TracksJson = new JsonObject { ["audio"] = audio, ["text"] = text, ["video"] = video, ["engine"] = "mpv" }.ToJsonString();
    }

    void Send(int tk, string type, string data)
    {
        if (tk >= 0) send(tk, type, data);
    }

    void SetPlaying(bool value)
    {
        // PlayingChanged fires only on a real change.
        lock (gate)
        {
            if (playing == value) return;
            playing = value;
        }
        PlayingChanged?.Invoke(value);
    }

    void Set(string name, string value) => Native.mpv_set_property_string(Handle, name, value);

    internal string? Get(string name)
    {
        var text = Native.mpv_get_property_string(Handle, name);
        if (text == 0) return null;
        try { return Marshal.PtrToStringUTF8(text); }
        finally { Native.mpv_free(text); }
    }

    void Command(params string[] args)
    {
        IntPtr[] utf8 = [.. args.Select(Marshal.StringToCoTaskMemUTF8), 0];
        try { Native.mpv_command(Handle, utf8); }
        finally { foreach (var arg in utf8) Marshal.FreeCoTaskMem(arg); }
    }

    public void Dispose()
    {
        if (disposed) return;
        Close();
        lock (gate) disposed = true;
        // The event thread has to be out of mpv_wait_event before the handle is destroyed.
        Native.mpv_wakeup(Handle);
        events.Join();
        Native.mpv_terminate_destroy(Handle);
    }
}
