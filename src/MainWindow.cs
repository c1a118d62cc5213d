/*
 * Hosts the app in one AppKit window where a transparent WKWebView page sits above up to two video
 * surfaces, one drawn by mpv and one by an AVPlayerLayer. The page posts JSON {m, a} messages that
 * OnMessage dispatches to playback, casting, clipboard, picture-in-picture, recording and update
 * actions. Engine events, update progress and window state go back as script strings through
 * RunInPage, which always queues onto the main thread and drops calls once closed is set. The page
 * reports the video rectangle in a fixed 1920×1080 space, and PlaceVideo scales that rectangle
 * into the stage. openToken, usingAv and the open* fields are shared state that decide which
 * engine's events reach the page and let a failed or recorded stream be reopened on mpv.
 */
using System.Text.Json;
using CoreAnimation;
using CoreGraphics;
using AppKit;
using Foundation;
using WebKit;

namespace Sybelor;

/// <summary>
/// The app's only window. The page sits on top with a transparent background, so the
/// video can sit underneath it. Keeping the page on top means every control and view
/// state in the web UI keeps working unchanged.
/// </summary>
sealed class MainWindow : NSWindowDelegate, INSWindowDelegate
{
    /// <summary>
    /// Size of the page's fixed coordinate space; rect values from the page are in these units, and
    /// PlaceVideo letterboxes this area into the stage.
    /// </summary>
    const int StageWidth = 1920;
    const int StageHeight = 1080;

    readonly AppWindow window;
    readonly StageView stage;
    readonly PageView web;
    /// <summary>
    /// Null when mpv could not be created or attached; every use below is guarded, so the page
    /// still runs without native video.
    /// </summary>
    readonly VideoView? video;
    readonly string webFolder;
    readonly string home;
    /// <summary>
    /// Cleared in the constructor's catch and in Shutdown, so readers use ?. or take a local copy
    /// first.
    /// </summary>
    MpvPlayer? player;
    /// <summary>
    /// The Apple engine with its host view and layer; usingAv records which engine the page is
    /// driving, and the event senders and Engine() consult it.
    /// </summary>
    AvEngine? av; AppKit.NSView? avView; AVFoundation.AVPlayerLayer? avLayer; bool usingAv;
    string? recordWhenPlaying;   // a title to record once mpv is playing
    Caster? caster;
    MediaKeys? mediaKeys;
    /// <summary>
    /// OnAppleFailed compares against this, so a failure from an earlier stream is ignored; "close"
    /// sets it back to -1.
    /// </summary>
    int openToken = -1;            // which playback the page expects the next event from
    string openUrl = "", openAgent = "", openPreference = "auto";   // kept so a failure can retry
    NSObject? awake;
    NSObject? keyMonitor;
    bool fullscreen, pip, pipAfterFullscreen, zoomedBeforePip, closed;
    /// <summary>
    /// Starts as the whole stage, so until the page sends a rect the video fills the letterboxed
    /// 1920×1080 area.
    /// </summary>
    int[] rect = [0, 0, StageWidth, StageHeight];   // page coordinates of the video view, set by rect()
    /// <summary>
    /// Both are saved by TogglePip on entry and restored on exit; SavePlacement also reads them
    /// while pip is on.
    /// </summary>
    CGRect frameBeforePip;
    NSWindowStyle styleBeforePip;
    /// <summary>
    /// pendingUpdate is filled by either update check and used by InstallUpdateAsync; installing
    /// and checkingUpdate feed UpdateBusy and block a menu-started check while either is set.
    /// </summary>
    Updater.Release? pendingUpdate;
    bool installing, checkingUpdate;

    public MainWindow()
    {
        // Falls back to the assembly folder when the bundle has no resource path, so the web
        // folder is looked up either way.
        var bundle = NSBundle.MainBundle.ResourcePath ?? AppContext.BaseDirectory;
        webFolder = Path.Combine(bundle, "web");
        home = new Uri(Path.Combine(webFolder, "index.html")).AbsoluteUri;

        // This frame is only a starting point; RestorePlacement below sets the real content size
        // and centres the window.
        window = new AppWindow(new CGRect(0, 0, 1280, 720), NSWindowStyle.Titled | NSWindowStyle.Closable
            | NSWindowStyle.Miniaturizable | NSWindowStyle.Resizable, NSBackingStore.Buffered, false)
        {
            Title = "SYBELOR",
            BackgroundColor = NSColor.Black,
            ReleasedWhenClosed = false,
            CollectionBehavior = NSWindowCollectionBehavior.FullScreenPrimary,
            MinSize = new CGSize(640, 360),
            TabbingMode = NSWindowTabbingMode.Disallowed
        };
        // The window's fullscreen and close notifications arrive through the overrides further
        // down.
        window.Delegate = this;
        RestorePlacement();

        // The stage fills the content view and follows its size; it is handed PlaceVideo as its
        // Resized callback so the video frame can be recomputed.
        stage = new StageView(window.ContentView!.Bounds) { AutoresizingMask = NSViewResizingMask.WidthSizable | NSViewResizingMask.HeightSizable };
        stage.WantsLayer = true;
        stage.Layer!.BackgroundColor = NSColor.Black.CGColor;
        stage.Resized = PlaceVideo;
        window.ContentView = stage;

        // mpv setup runs in order: player, event hooks, video view, then the Apple engine; any of
        // the three caught exception types rolls mpv back and the window carries on.
        try
        {
            player = new MpvPlayer(IntPtr.Zero, SendPlayerEvent);
            // This handler and the one at the PlayingChanged line below queue their work onto the
            // main thread before touching the activity or recording state.
            player.PlayingChanged += playing => BeginInvokeOnMainThread(() => KeepAwake(playing));
            player.RecordingStopped += async saved =>
            {
                // Checks after a 500 ms wait; a missing or zero-length file is reported as an
                // empty string, so recordingChanged(false,"") means nothing was saved.
                await Task.Delay(500);
                var ok = System.IO.File.Exists(saved) && new System.IO.FileInfo(saved).Length > 0;
                RunInPage("SybelorDesktop.recordingChanged(false," + JsonSerializer.Serialize(ok ? saved : "") + ")");
            };
            // On each start of mpv playback, starts any recording that StartRecording deferred
            // while the Apple engine was playing.
            player.PlayingChanged += playing => { if (playing) BeginInvokeOnMainThread(() => RecordIfAsked()); };
            // Created hidden with a placeholder size; OpenStream shows it and PlaceVideo gives it
            // its real frame.
            video = new VideoView(new CGRect(0, 0, 16, 9)) { Hidden = true };
            stage.AddSubview(video);
            // A failed attach becomes an InvalidOperationException, so the catch below treats it
            // like a missing library.
            if (!video.Attach(player.Handle)) throw new InvalidOperationException("The video engine could not draw in this window.");
            CreateAppleEngine();
        }
        catch (Exception e) when (e is InvalidOperationException or DllNotFoundException or EntryPointNotFoundException)
        {
            Log(e.ToString());    // the page still loads, so the failure is reported instead of hidden
            // video is readonly, but it can still be reassigned here because this is the
            // constructor.
            video?.RemoveFromSuperview(); video = null;
            player?.Dispose(); player = null;
        }

        // The page is created after the mpv attempt because CreateWeb writes NATIVE_PLAYER from
        // whether player survived; it is added last, so it sits above both video views.
        web = CreateWeb();
        web.Frame = stage.Bounds;
        web.AutoresizingMask = NSViewResizingMask.WidthSizable | NSViewResizingMask.HeightSizable;
        stage.AddSubview(web);

        // A local monitor sees key-downs before the page; OnKeyDown consumes the fullscreen
        // shortcut and passes every other key on.
        keyMonitor = NSEvent.AddLocalMonitorForEventsMatchingMask(
            NSEventMask.KeyDown, OnKeyDown);

        StartMediaKeys();
        window.MakeKeyAndOrderFront(null);
        window.MakeFirstResponder(web);
        // Not awaited; it runs on its own and only reaches the page when an update is found.
        QuietUpdateCheckAsync();
    }

    public void Show()
    {
        // Unhides the app, restores a minimised window and brings it to the front, so menu actions
        // that call this act on a visible window.
        NSApplication.SharedApplication.Unhide(NSApplication.SharedApplication);
        if (window.IsMiniaturized) window.Deminiaturize(window);
        window.MakeKeyAndOrderFront(null);
        NSApplication.SharedApplication.ActivateIgnoringOtherApps(true);
    }

    static string DataFolder => SingleInstance.DataFolder;

    /// <summary>
    /// UpdateBusyChanged carries checkingUpdate || installing; LanguageKnown carries the page's
    /// language code, or "en", after each finished navigation.
    /// </summary>
    public event Action<bool>? UpdateBusyChanged;
    public event Action<string>? LanguageKnown;

    void UpdateBusy()
    {
        // Read before queuing, so listeners get the value as of this change; the event is raised
        // on the main thread.
        var busy = checkingUpdate || installing;
        BeginInvokeOnMainThread(() => UpdateBusyChanged?.Invoke(busy));
    }

    public void CheckForUpdatesFromMenu()
    {
        // Does nothing while a check or install runs; otherwise the page's own update flow
        // performs the check.
        if (checkingUpdate || installing) return;
        Show();
        // The window.AppUpdate guard turns the call into a no-op if the page has not defined
        // AppUpdate.
        RunInPage("window.AppUpdate && AppUpdate.check()");
    }

    public void OpenSettings()
    {
        Show();
        RunInPage("window.App && App.go('settings')");
    }

    static void Log(string text)
    {
        // Debug output reaches stderr only when SYBELOR_DEBUG is exactly "1".
        if (Environment.GetEnvironmentVariable("SYBELOR_DEBUG") == "1")
            Console.Error.WriteLine(text);
    }

    // ------------------------------------------------------------------ web

    PageView CreateWeb()
    {
        // The bridge script is embedded in the assembly and read whole before being adapted below.
        using var resource = typeof(MainWindow).Assembly.GetManifestResourceStream("bridge.js")!;
        using var reader = new StreamReader(resource);
        var bridge = reader.ReadToEnd();
        // bridge.js was written for WebView2's postMessage. Only the receiving side differs,
        // so it is rewritten here instead of being duplicated for each platform.
        if (!bridge.Contains("window.chrome.webview.postMessage({ m: method, a: args || [] });", StringComparison.Ordinal))
            throw new InvalidOperationException("bridge.js no longer posts the way this shell expects.");
        // WebKit delivers a message body as an NSObject, which ScriptHandler turns back into text,
        // so the bridge now posts the object as a JSON string.
        bridge = bridge.Replace(
            "window.chrome.webview.postMessage({ m: method, a: args || [] });",
            "window.webkit.messageHandlers.sybelor.postMessage(JSON.stringify({ m: method, a: args || [] }));",
            StringComparison.Ordinal);
        // Fills the bridge's tokens: NATIVE_PLAYER says whether mpv loaded, the open call gains
        // the player preference as a sixth argument that OnMessage reads, CAST_KINDS gets the
        // caster kinds, mirroring is reported as off, and the recording message names the Movies
        // folder. Unlike the postMessage line, these replacements are not checked, so a missing
        // token leaves that part of the script unchanged.
        bridge = bridge.Replace("NATIVE_PLAYER", player != null ? "true" : "false", StringComparison.Ordinal)
                       .Replace("post('open', [tk, url, ua, startMs, title || 'SYBELOR']);",
                                "post('open', [tk, url, ua, startMs, title || 'SYBELOR', (window.Prefs && Prefs.get('player')) || 'auto']);",
                                StringComparison.Ordinal)
                       .Replace("CAST_KINDS", "'" + Caster.Kinds + "'", StringComparison.Ordinal)
                       .Replace("CAN_MIRROR", "false", StringComparison.Ordinal)
                       .Replace("Recording saved in Videos › SYBELOR", "Recording saved in Movies › SYBELOR", StringComparison.Ordinal);
        // The caster is given RunInPage as its way of calling back into the page.
        caster = new Caster(RunInPage);

        var config = new WKWebViewConfiguration();
        // Injected at document start into the main frame only, so the bridge exists before the
        // page's own scripts run.
        config.UserContentController.AddUserScript(new WKUserScript(new NSString(bridge),
            WKUserScriptInjectionTime.AtDocumentStart, true));
        // Registers the handler name the rewritten bridge posts to; each message reaches OnMessage
        // as text.
        config.UserContentController.AddScriptMessageHandler(new ScriptHandler(OnMessage), "sybelor");
        // Media in the page may start without a user gesture.
        config.MediaTypesRequiringUserActionForPlayback = WKAudiovisualMediaTypes.None;
        // Appended to WebKit's user agent, so requests carry the app version.
        config.ApplicationNameForUserAgent = "SYBELOR/" + Updater.Current;
        if (SingleInstance.TestProfile && OperatingSystem.IsMacOSVersionAtLeast(14))
        {
            // A separate store per test profile, derived from its data folder.
            var md5 = System.Security.Cryptography.MD5.HashData(System.Text.Encoding.UTF8.GetBytes(DataFolder));
            // MD5 yields exactly 16 bytes, the size of a UUID, so the same data folder always maps
            // to the same store identifier.
            config.WebsiteDataStore = WKWebsiteDataStore.Create(new NSUuid(md5));
        }
        // Let the page load its own files without a local web server.
        config.Preferences.SetValueForKey(NSNumber.FromBoolean(true), new NSString("allowFileAccessFromFileURLs"));
        ((NSObject)config).SetValueForKey(NSNumber.FromBoolean(true), new NSString("allowUniversalAccessFromFileURLs"));
        // Developer extras, and Web Inspector access on macOS 13.3 or later, are enabled only when
        // SYBELOR_DEBUG is "1".
        var debug = Environment.GetEnvironmentVariable("SYBELOR_DEBUG") == "1";
        if (debug) config.Preferences.SetValueForKey(NSNumber.FromBoolean(true), new NSString("developerExtrasEnabled"));

        var view = new PageView(stage.Bounds, config);
        // With the page drawing no background, the video views beneath show through wherever the
        // page is transparent.
        view.SetValueForKey(NSNumber.FromBoolean(false), new NSString("drawsBackground"));
        view.UnderPageBackgroundColor = NSColor.Clear;
        view.AllowsBackForwardNavigationGestures = false;
        view.AllowsMagnification = false;
        if (debug && OperatingSystem.IsMacOSVersionAtLeast(13, 3)) view.Inspectable = true;
        // Navigation keeps loads inside the bundled page and reloads it if its process dies;
        // NoPopups refuses new windows.
        view.NavigationDelegate = new Navigation(this);
        view.UIDelegate = new NoPopups();
        // The second argument grants read access to the whole web folder, so index.html can load
        // its scripts and assets from disk.
        view.LoadFileUrl(NSUrl.FromString(home), NSUrl.FromFilename(webFolder));
        return view;
    }

    /// <summary>Runs a file of page script a few seconds after load, when one is named.</summary>
    void RunTestScript()
    {
        // Nothing happens unless SYBELOR_TEST_SCRIPT names an existing file; because this runs
        // from DidFinishNavigation, the script runs again after every reload.
        var path = Environment.GetEnvironmentVariable("SYBELOR_TEST_SCRIPT") ?? "";
        if (path.Length == 0 || !System.IO.File.Exists(path)) return;
        var code = System.IO.File.ReadAllText(path);
        // The 1.5 s delay is a fixed wait, not tied to page readiness; RunInPage moves the run
        // onto the main thread.
        System.Threading.Tasks.Task.Delay(1500).ContinueWith(_ => RunInPage(code));
    }

    void RunInPage(string code)
    {
        // Every page call is queued to the main thread, so callers on engine, network or timer
        // threads can use it.
        BeginInvokeOnMainThread(() =>
        {
            // Once Shutdown sets closed, calls still queued are dropped instead of reaching the
            // view.
            if (closed) return;
            web.EvaluateJavaScript(code, (_, error) =>
            {
                // Script errors are only logged; callers never get a result back.
                if (error != null) Log(error.ToString());
            });
        });
    }

    /// <summary>The page describes the rectangle a channel fits in; everything else is the video view's.</summary>
    void PlaceVideo()
    {
        if (video == null) return;
        var stage = this.stage.Bounds;
        // Skips a stage one point or smaller, which would give a near-zero scale.
        if (stage.Width <= 1 || stage.Height <= 1) return;
        // Example: a 1280×800 stage gives scale min(0.667, 0.741) = 0.667, so the 1920×1080 area
        // becomes 1280×720 with a vertical offset of 40; a page rect of [960,0,960,540] becomes
        // x=640, y=40, 640×360.
        var scale = Math.Min(stage.Width / StageWidth, stage.Height / StageHeight);
        var left = (stage.Width - StageWidth * scale) / 2;
        var top = (stage.Height - StageHeight * scale) / 2;
        // Rounded to whole points and at least 1×1, so a tiny or zero rect still gives a valid
        // frame.
        video.Frame = new CGRect(Math.Round(left + rect[0] * scale), Math.Round(top + rect[1] * scale),
            Math.Max(1, Math.Round(rect[2] * scale)), Math.Max(1, Math.Round(rect[3] * scale)));
        // The Apple engine's view takes the same frame, so switching engines needs no separate
        // layout.
        if (avView != null) avView.Frame = video.Frame;
    }

    /// <summary>The second engine. Separate from mpv rather than replacing it - see AvEngine.</summary>
    void CreateAppleEngine()
    {
        av = new AvEngine(SendAvEvent);
        av.PlayingChanged += playing => KeepAwake(playing);
        av.Failed += OnAppleFailed;
        // Stretch switches the layer between filling the frame and keeping the aspect ratio inside
        // it.
        av.StretchChanged += stretch => { if (avLayer != null) avLayer.VideoGravity = stretch ? AVFoundation.AVLayerVideoGravity.Resize : AVFoundation.AVLayerVideoGravity.ResizeAspect; };
        avLayer = av.CreateLayer();
        avLayer.VideoGravity = AVFoundation.AVLayerVideoGravity.ResizeAspect;
        avLayer.BackgroundColor = NSColor.Black.CGColor;
        // Hidden until OpenStream picks the Apple engine; it is added after the mpv view and
        // before the page, so it sits between them.
        avView = new AppKit.NSView(new CGRect(0, 0, 16, 9)) { Hidden = true, WantsLayer = true };
        avView.Layer = avLayer;
        stage.AddSubview(avView);
    }

    /// <summary>Starts a stream on whichever engine is in use, stopping the other so only one is decoding.</summary>
    void OpenStream(int tk, string url, string agent, long startMs, bool apple)
    {
        // Set first because SendAvEvent and SendPlayerEvent read it to drop events from the engine
        // not in use.
        usingAv = apple && av != null;
        if (usingAv)
        {
            // mpv is closed before AVPlayer opens, and the views swap so only the Apple view
            // shows.
            player?.Close();
            if (video != null) video.Hidden = true;
            avView!.Hidden = false;
            av!.Open(tk, url, agent, startMs);
        }
        else
        {
            av?.Close();
            if (avView != null) avView.Hidden = true;
            if (video != null) video.Hidden = false;
            // The real screen's pixel height, or a quality limit is compared against the wrong
            // screen: NSScreen.Frame is in points, the limit is in video rows.
            player?.Open(tk, url, agent, startMs, ScreenPixelHeight());
        }
        // Re-run so the newly shown view gets the current page rect.
        PlaceVideo();
    }

    /// <summary>mpv is still here, so a stream the Apple engine will not open can play anyway.</summary>
    void OnAppleFailed(int tk, bool neverPlayed, bool refused)
    {
        // Failures for a stream the page has since replaced or closed are ignored.
        if (tk != openToken) return;
        // Falls back only when the stream never played, the preference is "auto" and mpv exists;
        // any other failure goes to the page as an error event.
        if (neverPlayed && openPreference == "auto" && player != null)
        {
            Log("AVPlayer could not open the stream; trying libmpv");
            // A refusal is recorded for this URL in EngineChoice, which OnMessage consults when a
            // stream is opened.
            if (refused) EngineChoice.RememberFailure(openUrl);
            // Resumes from the Apple engine's position, or 0 when there is none.
            OpenStream(tk, openUrl, openAgent, (long)(av?.PositionMs ?? 0), false);
        }
        else RunInPage("window.SybelorDesktop&&SybelorDesktop.event(" + tk + ",'error','Stream unavailable',0,0,0,null)");
    }

    void SendAvEvent(int tk, string type, string data)
    {
        var engine = av;
        // Dropped while mpv is the engine in use, so the inactive Apple engine cannot overwrite
        // mpv's state in the page.
        if (engine == null || !usingAv) return;
        var tracksJson = type == "tracks" ? JsonSerializer.Serialize(engine.TracksJson) : "null";
        // Arguments are token, quoted type, data inserted as raw script (so it must already be a
        // valid script literal), position, duration, bandwidth, and tracks only for "tracks"
        // events; invariant culture keeps a decimal comma out of the script.
        RunInPage("window.SybelorDesktop&&SybelorDesktop.event(" + tk + ",'" + type + "'," + data + ","
                  + engine.PositionMs.ToString(System.Globalization.CultureInfo.InvariantCulture) + ","
                  + engine.DurationMs.ToString(System.Globalization.CultureInfo.InvariantCulture) + ","
                  + engine.Bandwidth.ToString(System.Globalization.CultureInfo.InvariantCulture) + "," + tracksJson + ")");
    }

    void SendPlayerEvent(int tk, string type, string data)
    {
        // Read into a local once, so every value below comes from the same player even if the
        // field is cleared meanwhile.
        var p = player;
        if (p == null || usingAv) return;   // the Apple engine reports its own state
        var tracksJson = type == "tracks" ? JsonSerializer.Serialize(p.TracksJson) : "null";
        RunInPage("window.SybelorDesktop&&SybelorDesktop.event(" + tk + ",'" + type + "'," + data + ","
                  + p.PositionMs.ToString(System.Globalization.CultureInfo.InvariantCulture) + ","
                  + p.DurationMs.ToString(System.Globalization.CultureInfo.InvariantCulture) + ","
                  + p.Bandwidth.ToString(System.Globalization.CultureInfo.InvariantCulture) + ","
                  + tracksJson + ")");
    }

    void OnMessage(string json)
    {
        // Each message is {m: name, a: args} from the bridge, and arguments are read by position;
        // a missing "m" or "a" throws here, and an unknown name matches no case and does nothing.
        using var doc = JsonDocument.Parse(json);
        var method = doc.RootElement.GetProperty("m").GetString() ?? "";
        var a = doc.RootElement.GetProperty("a");
        switch (method)
        {
            case "device": SendDevice(); break;
            case "exit": NSApplication.SharedApplication.Terminate(NSApplication.SharedApplication); break;
            case "fullscreen": ToggleFullscreen(); break;
            // Toggles only when the requested state differs and the mini player is closed, so
            // repeating a request changes nothing.
            case "setfullscreen": if (a[0].GetBoolean() != fullscreen && !pip) ToggleFullscreen(); break;
            case "castscan": if (caster != null) caster.Scan(); break;
            // Missing strings fall back to "" and "{}", so the caster always receives text.
            case "castplay": if (caster != null) caster.Play(a[0].GetString() ?? "", a[1].GetString() ?? "{}"); break;
            case "castcontrol": if (caster != null) caster.Control(a[0].GetString() ?? "", a[1].GetDouble()); break;
            case "caststop": if (caster != null) caster.Disconnect(); break;
            case "clipboard":
                // Messages carry no reply, so the text goes back through a separate page call.
                var copied = NSPasteboard.GeneralPasteboard.GetStringForType(NSPasteboard.NSPasteboardTypeString) ?? "";
                RunInPage("SybelorDesktop.clipboardText(" + JsonSerializer.Serialize(copied) + ")");
                break;
            case "setclipboard":
                var text = a[0].GetString() ?? "";
                // An empty string leaves the clipboard as it is instead of clearing it.
                if (text.Length > 0)
                {
                    NSPasteboard.GeneralPasteboard.ClearContents();
                    NSPasteboard.GeneralPasteboard.SetStringForType(text, NSPasteboard.NSPasteboardTypeString);
                }
                break;
            case "external":
                OpenExternal(a[0].GetString() ?? "");
                break;
            case "open":
                // open arguments are token, URL, user agent, start ms, title, then the preference
                // the rewritten bridge appends; title and preference have defaults when absent.
                openToken = a[0].GetInt32();
                openUrl = a[1].GetString() ?? "";
                openAgent = a[2].GetString() ?? "";
                openPreference = a.GetArrayLength() > 5 ? a[5].GetString() ?? "auto" : "auto";
                // A new stream cancels any recording deferred for the previous one.
                recordWhenPlaying = null;
                // EngineChoice decides from the URL and preference whether the Apple engine plays
                // this stream.
                OpenStream(openToken, openUrl, openAgent, (long)a[3].GetDouble(), EngineChoice.UseApple(openUrl, openPreference));
                mediaKeys?.SetTitle(a.GetArrayLength() > 4 ? a[4].GetString() ?? "SYBELOR" : "SYBELOR");
                mediaKeys?.SetState(MediaKeys.State.Playing);
                break;
            case "close":
                // With the token at -1, a late Apple-engine failure for the old stream is ignored.
                openToken = -1;
                recordWhenPlaying = null;
                // Both engines are closed whichever one was in use, and the mpv engine becomes the
                // default again.
                player?.Close(); av?.Close(); usingAv = false;
                if (video != null) video.Hidden = true; if (avView != null) avView.Hidden = true;
                mediaKeys?.SetState(MediaKeys.State.Stopped);
                break;
            // The media-key state follows the page's pause and resume, whichever engine handles
            // them.
            case "pause": Engine(p => p.SetPaused(true), a => a.SetPaused(true)); mediaKeys?.SetState(MediaKeys.State.Paused); break;
            case "resume": Engine(p => p.SetPaused(false), a => a.SetPaused(false)); mediaKeys?.SetState(MediaKeys.State.Playing); break;
            case "pip": TogglePip(); break;
            case "pipdrag": web.DragWindow(); break;
            case "pipsize": ResizePip(a[0].GetInt32()); break;
            case "record": StartRecording(a[0].GetString() ?? ""); break;
            // Only mpv records, so a stop goes to it alone.
            case "stoprecord": player?.StopRecording(); break;
            case "recordings": OpenRecordings(); break;
            // These async methods are started without awaiting; each reports to the page itself.
            case "updatecheck": AnswerUpdateCheckAsync(); break;
            case "updateinstall": InstallUpdateAsync(); break;
            // The position arrives as a JSON number and is truncated to whole milliseconds.
            case "seek": { var ms = (long)a[0].GetDouble(); Engine(p => p.Seek(ms), av => av.Seek(ms)); } break;
            // x, y, width and height in the 1920×1080 page space, applied at once.
            case "rect": rect = [a[0].GetInt32(), a[1].GetInt32(), a[2].GetInt32(), a[3].GetInt32()]; PlaceVideo(); break;
            case "aspect":
            {
                var stretch = a[0].GetString() == "stretch";
                // Sent to both engines so the setting still holds after a switch.
                player?.SetStretch(stretch); av?.SetStretch(stretch);
                break;
            }
            case "track":
                var trackType = a[0].GetString() ?? "";
                var trackIndex = a[1].GetInt32();
                Engine(p => p.SelectTrack(trackType, trackIndex), av => av.SelectTrack(trackType, trackIndex));
                break;
            case "volume":
                // Like aspect, volume and mute go to both engines.
                player?.SetVolume(a[0].GetInt32(), a[1].GetBoolean());
                av?.SetVolume(a[0].GetInt32(), a[1].GetBoolean());
                break;
            case "testlog":
                // This hook and the two below act only when SYBELOR_DEBUG is "1".
                if (Environment.GetEnvironmentVariable("SYBELOR_DEBUG") == "1")
                    Console.Error.WriteLine("page: " + a[0].GetString());
                break;
            case "testmenu":
                // Lists or chooses the items of the first menu.
                if (Environment.GetEnvironmentVariable("SYBELOR_DEBUG") == "1")
                {
                    var wanted = a[0].GetString() ?? "";
                    // Uses the submenu of the main menu's first item; "list" prints each entry,
                    // any other value chooses entries with exactly that title.
                    var menu = NSApplication.SharedApplication.MainMenu?.ItemAt(0)?.Submenu;
                    if (menu != null)
                        for (nint i = 0; i < menu.Count; i++)
                        {
                            var item = menu.ItemAt(i);
                            if (wanted == "list") Console.Error.WriteLine("menu: " + (item.IsSeparatorItem
                                ? "---" : item.Title + " [" + item.KeyEquivalent + "] enabled=" + item.Enabled));
                            else if (item.Title == wanted)
                            {
                                Console.Error.WriteLine("menu: choose " + wanted + " enabled=" + item.Enabled);
                                // Runs the item's action as if it were clicked, but only when it
                                // is enabled.
                                if (item.Enabled) menu.PerformActionForItem(i);
                            }
                        }
                }
                break;
            case "testsnap":
                if (Environment.GetEnvironmentVariable("SYBELOR_DEBUG") == "1")
                {
                    var prefix = a[0].GetString() ?? "/tmp/sybelor";
                    // The page image is written asynchronously, converted from TIFF to PNG; the
                    // video frame is saved through the video view under a separate name.
                    web.TakeSnapshot(new WKSnapshotConfiguration(), (image, _) =>
                    {
                        var tiff = image?.AsTiff();
                        var rep = tiff != null ? new NSBitmapImageRep(tiff) : null;
                        var data = rep?.RepresentationUsingTypeProperties(NSBitmapImageFileType.Png, new NSDictionary());
                        data?.Save(prefix + "-page.png", true);
                    });
                    video?.SaveNextFrame(prefix + "-video.png");
                    // This line is printed right away, before the snapshot callback has run.
                    Console.Error.WriteLine("snap: " + prefix + " video=" + (video is { Hidden: false }) + " frame=" + video?.Frame);
                }
                break;
        }
    }

    /// <summary>Acts on whichever engine is in use, so page controls work with either one.</summary>
    void Engine(Action<MpvPlayer> mpv, Action<AvEngine> apple)
    {
        // When the chosen engine is missing, nothing runs; the action never goes to both engines.
        if (usingAv && av != null) apple(av); else if (player != null) mpv(player);
    }

    int ScreenPixelHeight()
    {
        var screen = window.Screen ?? NSScreen.MainScreen;
        // Example: a 900-point screen at backing scale 2 gives 1800; with no screen at all, 1080
        // is used.
        return screen != null ? (int)(screen.Frame.Height * screen.BackingScaleFactor) : StageHeight;
    }

    void SendDevice()
    {
        // Sent as one JSON object with id, model and release, through a separate page call.
        var payload = JsonSerializer.Serialize(new { id = DeviceIdentity.Get(), model = DeviceIdentity.Model(), release = DeviceIdentity.Release() });
        RunInPage("SybelorDesktop.device(" + payload + ")");
    }

    /// <summary>
    /// Only web addresses are opened outside the app, so a playlist cannot launch
    /// some other program by naming one.
    /// </summary>
    static void OpenExternal(string url)
    {
        // Relative, malformed and non-HTTP(S) addresses are ignored without a message.
        if (Uri.TryCreate(url, UriKind.Absolute, out var uri)
            && (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp))
            NSWorkspace.SharedWorkspace.OpenUrl(NSUrl.FromString(uri.AbsoluteUri)!);
    }

    /// <summary>Waits, then asks quietly. A failed check stays silent; Settings reports it.</summary>
    async Task QuietUpdateCheckAsync()
    {
        // Nothing runs unless Updater reports an installed copy.
        if (!Updater.Installed) return;
        // Waits 20 seconds after start before the check.
        await Task.Delay(TimeSpan.FromSeconds(20));
        try
        {
            var update = await Updater.CheckAsync();
            if (update != null)
            {
                // Kept so an install request can use it without checking again.
                pendingUpdate = update;
                RunInPage("SybelorDesktop.updateFound(" + JsonSerializer.Serialize(update.Version) + ")");
            }
        }
        catch (Exception e) { Log(e.ToString()); }
    }

    async Task AnswerUpdateCheckAsync()
    {
        // The busy flag goes up before the check and down after it, error or not, because the
        // catch does not rethrow.
        checkingUpdate = true; UpdateBusy();
        object reply;
        try
        {
            // A copy that is not installed always answers "latest" and clears any pending update.
            pendingUpdate = Updater.Installed ? await Updater.CheckAsync() : null;
            reply = pendingUpdate != null
                ? new { state = "available", current = Updater.Current, version = pendingUpdate.Version, notes = pendingUpdate.Notes }
                : (object)new { state = "latest", current = Updater.Current };
        }
        catch (Exception e)
        {
            Log(e.ToString());
            reply = new { state = "error", current = Updater.Current };
        }
        checkingUpdate = false; UpdateBusy();
        RunInPage("SybelorDesktop.updateResult(" + JsonSerializer.Serialize(reply) + ")");
    }

    async Task InstallUpdateAsync()
    {
        // Needs a release from an earlier check; a second request during an install is ignored.
        if (pendingUpdate == null || installing) return;
        installing = true; UpdateBusy();
        try
        {
            // Each progress percentage is passed straight into page script.
            var staged = await Updater.DownloadAsync(pendingUpdate, percent =>
                RunInPage("SybelorDesktop.updateProgress(" + percent + ")"));
            // Install and quit run on the main thread; installing stays true because the app
            // terminates.
            BeginInvokeOnMainThread(() =>
            {
                Updater.Install(staged);
                NSApplication.SharedApplication.Terminate(NSApplication.SharedApplication);
            });
        }
        catch (Exception e)
        {
            installing = false; UpdateBusy();
            Log(e.ToString());
            // An InvalidDataException is reported as a failed safety check; any other exception as
            // an unfinished download.
            var reason = e is InvalidDataException ? "The download failed its safety check." : "The download did not finish.";
            RunInPage("SybelorDesktop.updateFailed(" + JsonSerializer.Serialize(reason) + ")");
        }
    }

    /// <summary>
    /// Movies is the folder Finder suggests for this, and it keeps recordings out of
    /// the way of the documents people actually keep.
    /// </summary>
    static string RecordingsFolder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Movies", "SYBELOR");

    void StartRecording(string title)
    {
        // Without mpv the request is dropped.
        if (player == null) return;

        // Recording taps mpv's output, which the Apple engine is not doing. Start the same
        // stream on mpv and record once it is playing, rather than recording nothing.
        if (usingAv && openToken >= 0)
        {
            recordWhenPlaying = title;
            OpenStream(openToken, openUrl, openAgent, (long)(av?.PositionMs ?? 0), false);
            return;
        }

        // Adds ':' and '/' to the platform's list and swaps each bad character for '_'; for
        // example, "News: 9/10" becomes "News_ 9_10".
        var invalid = Path.GetInvalidFileNameChars().Concat(new[] { ':', '/' }).ToArray();
        var safe = string.Concat(title.Select(c => invalid.Contains(c) ? '_' : c)).Trim();
        // Hyphens instead of colons keep the time usable in a file name; an empty cleaned title
        // becomes "Recording".
        var stamp = DateTime.Now.ToString("yyyy-MM-dd HH-mm-ss", System.Globalization.CultureInfo.InvariantCulture);
        var name = (safe.Length > 0 ? safe : "Recording") + " " + stamp + ".mkv";
        Directory.CreateDirectory(RecordingsFolder);
        var file = Path.Combine(RecordingsFolder, name);
        // The page is told at once, before mpv confirms; RecordingStopped later reports whether a
        // non-empty file was saved.
        player.StartRecording(file);
        RunInPage("SybelorDesktop.recordingChanged(true," + JsonSerializer.Serialize(file) + ")");
    }

    void RecordIfAsked()
    {
        // Cleared before use, so one request starts at most one recording; if the Apple engine is
        // in use again, the request is dropped.
        var title = recordWhenPlaying; recordWhenPlaying = null;
        if (title != null && !usingAv) StartRecording(title);
    }

    static void OpenRecordings()
    {
        // Created first so Finder has a folder to open even before any recording exists.
        Directory.CreateDirectory(RecordingsFolder);
        NSWorkspace.SharedWorkspace.OpenUrl(NSUrl.FromFilename(RecordingsFolder));
    }

    // --------------------------------------------------------------- keys

    NSEvent? OnKeyDown(NSEvent e)
    {
        // Key code 103, or 36 with Option held, toggles fullscreen; returning null consumes the
        // key so the page never sees it.
        if (e.KeyCode == 103 || (e.KeyCode == 36 && e.ModifierFlags.HasFlag(NSEventModifierMask.AlternateKeyMask)))
        {
            ToggleFullscreen();
            return null;
        }
        return e;
    }

    public void ToggleFullscreen()
    {
        if (pip) return;    // the small window is its own state, not a stage of fullscreen
        // fullscreen is updated only by the delegate callbacks below, once the window has changed
        // state.
        window.ToggleFullScreen(null);
    }

    public override void DidEnterFullScreen(NSNotification notification)
    {
        fullscreen = true;
        RunInPage("SybelorDesktop.fullscreenChanged(true)");
    }

    public override void DidExitFullScreen(NSNotification notification)
    {
        fullscreen = false;
        RunInPage("SybelorDesktop.fullscreenChanged(false)");
        // Completes a mini-player request made in fullscreen: TogglePip left fullscreen first and
        // asked to continue here.
        if (pipAfterFullscreen)
        {
            pipAfterFullscreen = false;
            TogglePip();
        }
    }

    // ----------------------------------------------------------------- PiP

    void TogglePip()
    {
        if (!pip)
        {
            // The mini player cannot start from fullscreen, so it leaves fullscreen and
            // DidExitFullScreen calls back.
            if (fullscreen) { pipAfterFullscreen = true; window.ToggleFullScreen(null); return; }
            // Zoom state, frame and style are saved so leaving the mini player, and SavePlacement,
            // can use the window as it was.
            zoomedBeforePip = window.IsZoomed;
            frameBeforePip = window.Frame;
            styleBeforePip = window.StyleMask;
            window.StyleMask = NSWindowStyle.Resizable;         // the pill needs no traffic lights
            window.Level = NSWindowLevel.Floating;
            window.CollectionBehavior = NSWindowCollectionBehavior.FullScreenAuxiliary
                | NSWindowCollectionBehavior.CanJoinAllSpaces;  // still visible over another app's fullscreen
            window.HasShadow = true;
            window.MinSize = new CGSize(240, 135);
            var visible = (window.Screen ?? NSScreen.MainScreen)!.VisibleFrame;
            // 480×270 in the bottom-right of the visible area, 24 points from the right and bottom
            // edges.
            window.SetFrame(new CGRect(visible.Right - 480 - 24, visible.Y + 24, 480, 270), true);
        }
        else
        {
            window.Level = NSWindowLevel.Normal;
            window.StyleMask = styleBeforePip;
            // Collection behaviour and minimum size go back to the constructor's values, not saved
            // ones.
            window.CollectionBehavior = NSWindowCollectionBehavior.FullScreenPrimary;
            window.MinSize = new CGSize(640, 360);
            window.SetFrame(frameBeforePip, true);
            // Focus returns to the page so keys reach it again.
            window.MakeFirstResponder(web);
        }
        // pip flips only after the window has changed, and the page is then told the new state.
        pip = !pip;
        RunInPage("SybelorDesktop.pipChanged(" + (pip ? "true" : "false") + ")");
    }

    void ResizePip(int direction)
    {
        var f = window.Frame;
        // Each step adds or removes 64 points of width, kept between 240 and 1280, with height at
        // 16:9; for example, 480 wide with +1 becomes 544×306.
        var width = Math.Clamp(f.Width + direction * 64, 240, 1280);
        var height = width * 9.0 / 16.0;
        // The top edge stays put: the new origin is the old top minus the new height.
        window.SetFrame(new CGRect(f.X, f.Bottom - height, width, height), true);
    }

    // ------------------------------------------------------------------ misc

    void KeepAwake(bool on)
    {
        // awake holds at most one activity: repeated true calls start no second one, and false
        // ends it only if one is held.
        if (on && awake == null)
            awake = NSProcessInfo.ProcessInfo.BeginActivity(
                NSActivityOptions.UserInitiated | NSActivityOptions.IdleDisplaySleepDisabled,
                "Playing video");
        else if (!on && awake != null)
        {
            NSProcessInfo.ProcessInfo.EndActivity(awake);
            awake = null;
        }
    }

    void StartMediaKeys()
    {
        // Media keys and the system integration are a convenience, not part of
        // playback. A setup failure has no place being able to stop the window.
        try
        {
            // Media-key actions arrive as script and run only when the page has a Player object.
            mediaKeys = new MediaKeys(code => RunInPage("window.Player&&(" + code + ")"));
        }
        catch (Exception e)
        {
            // Leaves media keys off for the session; every later use goes through ?. so nothing
            // else changes.
            mediaKeys = null;                              // do not leave a half-set-up object behind
            Log(e.ToString());
        }
    }

    // ----------------------------------------------------------- placement

    /// <summary>Keeps the window's size, so it opens the way you left it.</summary>
    static string PlacementFile => Path.Combine(DataFolder, "window.json");

    void RestorePlacement()
    {
        // Defaults to 80% of the visible width (at least 800) at 16:9, capped to 90% of the
        // height; a 1440×900 area gives 1152×648.
        var space = NSScreen.MainScreen?.VisibleFrame ?? new CGRect(0, 0, 1440, 900);
        var width = Math.Max(800, space.Width * 0.8);
        var height = width * 9.0 / 16.0;
        if (height > space.Height * 0.9) { height = space.Height * 0.9; width = height * 16.0 / 9.0; }
        var maximised = false;
        try
        {
            // Values are applied as they are read, clamped to 640×360 through 7680×4320; a missing
            // or unreadable file keeps the defaults, and a file with w but no h keeps the saved
            // width with the default height.
            using var doc = JsonDocument.Parse(File.ReadAllText(PlacementFile));
            width = Math.Clamp(doc.RootElement.GetProperty("w").GetInt32(), 640, 7680);
            height = Math.Clamp(doc.RootElement.GetProperty("h").GetInt32(), 360, 4320);
            maximised = doc.RootElement.GetProperty("max").GetBoolean();
        }
        catch (Exception e) when (e is IOException or JsonException or KeyNotFoundException
            or InvalidOperationException or UnauthorizedAccessException) { }
        // Content size, not frame, matching what SavePlacement stores.
        window.SetContentSize(new CGSize(width, height));
        window.Center();
        // Zoom happens after centring, so a maximised window starts from the restored size.
        if (maximised) window.Zoom(null);
    }

    void SavePlacement()
    {
        try
        {
            // While the mini player is open, its own frame is not remembered; the size from before
            // it is, with the style from before it.
            var content = pip ? NSWindow.ContentRectFor(frameBeforePip, styleBeforePip) : window.ContentRectFor(window.Frame);
            // While the mini player is open, the zoom state saved before it is used instead.
            var maximised = pip ? zoomedBeforePip : window.IsZoomed;
            // The data folder may not exist yet on first run, so it is created before writing.
            Directory.CreateDirectory(DataFolder);
            File.WriteAllText(PlacementFile, JsonSerializer.Serialize(new
            {
                w = (int)content.Width, h = (int)content.Height, max = maximised
            }));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { Log(e.ToString()); }
    }

    public override bool WindowShouldClose(NSObject sender)
    {
        // Closing the window quits the whole app; returning false leaves the window to the
        // termination path.
        NSApplication.SharedApplication.Terminate(NSApplication.SharedApplication);
        return false;
    }

    public void Shutdown()
    {
        // A second call returns at once.
        if (closed) return;
        closed = true;
        // Skipped in fullscreen, so the file keeps the last windowed size.
        if (!fullscreen) SavePlacement();
        KeepAwake(false);
        // Removing the key monitor stops OnKeyDown from firing after teardown.
        if (keyMonitor != null) NSEvent.RemoveMonitor(keyMonitor);
        mediaKeys?.Dispose(); caster?.Dispose(); caster = null;
        // The video view has to stop rendering into the player before the player is freed.
        video?.Detach();
        player?.Dispose(); player = null;
        av?.Dispose(); av = null;
    }

    public sealed class Navigation : WebKit.WKNavigationDelegate
    {
        readonly MainWindow owner;
        public Navigation(MainWindow owner) { this.owner = owner; }

        public override void DecidePolicy(WKWebView webView, WKNavigationAction navigationAction, Action<WKNavigationActionPolicy> decisionHandler)
        {
            var frame = navigationAction.TargetFrame;
            var url = navigationAction.Request.Url?.AbsoluteString ?? "";
            // A null target frame means a request for a new window, which is refused.
            if (frame == null)
            {
                decisionHandler(WKNavigationActionPolicy.Cancel);
                return;
            }
            // Main-frame loads must stay under the bundled index.html URL or be about: pages;
            // subframes may load anything.
            if (frame.MainFrame && !url.StartsWith(owner.home, StringComparison.Ordinal)
                && !url.StartsWith("about:", StringComparison.Ordinal))
            {
                decisionHandler(WKNavigationActionPolicy.Cancel);
                return;
            }
            decisionHandler(WKNavigationActionPolicy.Allow);
        }

        public override void DidFinishNavigation(WKWebView webView, WKNavigation navigation)
        {
            // Runs after every finished navigation, including reloads after a crash.
            owner.RunTestScript();
            // The language is read from the page, defaulting to "en" when I18n is missing or
            // returns nothing.
            webView.EvaluateJavaScript("(window.I18n && I18n.lang()) || 'en'", (result, _) =>
            {
                owner.LanguageKnown?.Invoke(result?.ToString() ?? "en");
            });
        }

        public override void ContentProcessDidTerminate(WKWebView webView)
        {
            // Both engines are closed before the page reloads after its process ends.
            owner.player?.Close(); owner.av?.Close();
            webView.Reload();
        }
    }

    /// <summary>The app is one window; a link with a target does not open another one.</summary>
    public sealed class NoPopups : WKUIDelegate
    {
        /// <summary>
        /// Returning null means WebKit creates no new window.
        /// </summary>
        public override WKWebView CreateWebView(WKWebView webView, WKWebViewConfiguration configuration,
            WKNavigationAction navigationAction, WKWindowFeatures windowFeatures) => null!;
    }

    /// <summary>Passes each message the page posts on as text.</summary>
    public sealed class ScriptHandler : NSObject, IWKScriptMessageHandler
    {
        readonly Action<string> received;
        public ScriptHandler(Action<string> received) => this.received = received;

        /// <summary>
        /// A null body becomes "{}", which has no "m", so OnMessage throws when it looks it up.
        /// </summary>
        public void DidReceiveScriptMessage(WKUserContentController userContentController, WKScriptMessage message)
            => received(message.Body?.ToString() ?? "{}");
    }
}
