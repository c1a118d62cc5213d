/*
 * Hosts the SYBELOR web interface in a WebView2 control that serves a local web folder through a
 * virtual host name, with a native panel behind it for mpv video. The page and this form talk in
 * both directions: the page sends JSON messages of the form {m, a}, which OnMessage dispatches,
 * and the form answers by running SybelorDesktop.* calls in the page through BeginInvoke on the UI
 * thread. The page reports where video belongs in a 1920x1080 stage, and PlaceVideo scales that
 * rectangle onto the window whenever the window or rectangle changes. Fullscreen and mini (pip)
 * mode each save the window state they replace and restore it on exit, and the window's normal
 * bounds are kept in the registry between runs.
 */
using System.Runtime.InteropServices;
using System.Text.Json;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Win32;

namespace Sybelor;

/// <summary>
/// The SYBELOR window: WebView2 showing the application, with a native mpv surface
/// behind it that the WebView keeps transparent wherever video is playing.
/// </summary>
internal sealed class MainForm : Form
{
    /// <summary>
    /// The only origin the page may navigate to; it is mapped to the local web folder in
    /// StartAsync.
    /// </summary>
    private const string AppHost = "app.sybelor.local";
    /// <summary>
    /// The page lays out in this fixed stage size, so the values in rect are stage pixels, not
    /// window pixels.
    /// </summary>
    private const int StageWidth = 1920;
    private const int StageHeight = 1080;

    private readonly WebView2 web = new WebView2();
    /// <summary>
    /// Stays hidden until the page sends "open", and is hidden again on "close".
    /// </summary>
    private readonly Panel videoPanel = new Panel { BackColor = Color.Black, Visible = false };
    private MpvPlayer? player;
    private bool fullscreen;
    private FormWindowState stateBefore;
    private FormBorderStyle borderBefore;
    /// <summary>
    /// Defaults to the whole stage until the page sends a "rect" message.
    /// </summary>
    private int[] rect = { 0, 0, StageWidth, StageHeight };
    private readonly string dataFolder;
    private MediaOverlay? overlay;
    /// <summary>
    /// Set by either update check, and possibly reset to null by the manual one; InstallUpdateAsync
    /// does nothing while it is null.
    /// </summary>
    private Updater.Release? pendingUpdate;
    /// <summary>
    /// Blocks a second install request while a download is under way, and is cleared again if it
    /// fails.
    /// </summary>
    private bool installing;
    private bool pip;
    private Rectangle pipBoundsBefore;
    private FormWindowState pipStateBefore;

    public MainForm()
    {
        Text = "SYBELOR";
        BackColor = Color.Black;
        MinimumSize = new Size(800, 480);
        Icon = Icon.ExtractAssociatedIcon(Environment.ProcessPath!);
        dataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SYBELOR");

        web.DefaultBackgroundColor = Color.Transparent;
        web.Dock = DockStyle.Fill;
        Controls.Add(web);
        // The panel is added after the WebView, and BringToFront then puts the WebView above it,
        // so video shows only where the page's transparent background lets it through.
        Controls.Add(videoPanel);
        web.BringToFront();

        // Runs in the constructor, before the form is first shown, so the restored bounds are in
        // place when it appears.
        RestorePlacement();
        Load += async (_, _) => await StartAsync();
        Resize += (_, _) => PlaceVideo();
        // Placement is saved here, while the window still exists; OnFormClosed later disposes the
        // player and the WebView.
        FormClosing += (_, _) => SavePlacement();
    }

    private async Task StartAsync()
    {
        try
        {
            if (MpvPlayer.Available())
            {
                // mpv draws into the hidden panel's handle, and its events reach the page through
                // SendPlayerEvent.
                player = new MpvPlayer(videoPanel.Handle, SendPlayerEvent);
                player.PlayingChanged += playing =>
                {
                    KeepAwake(playing);
                    if (!playing) SetOverlayStatus(Windows.Media.MediaPlaybackStatus.Closed);
                };
                player.RecordingStopped += async saved =>
                {
                    // After a half-second wait, a recording counts as finished only if the file
                    // exists and is not empty; otherwise the page is sent an empty string instead
                    // of the path.
                    await Task.Delay(500);
                    var finished = File.Exists(saved) && new FileInfo(saved).Length > 0;
                    RunInPage($"SybelorDesktop.recordingChanged(false,{JsonSerializer.Serialize(finished ? saved : "")})");
                };
            }
        }
        catch (Exception)
        {
            // libmpv missing or incompatible: SYBELOR still runs, the stream plays in the web player.
            player = null;
        }

        // Credentialed requests to the providers need CORS the origin cannot grant,
        // so web security is disabled for this self-contained window only.
        var options = new CoreWebView2EnvironmentOptions(
            "--disable-web-security --disable-site-isolation-trials " +
            "--autoplay-policy=no-user-gesture-required --disable-features=msSmartScreenProtection");

        CoreWebView2Environment env;
        try
        {
            // The WebView2 profile lives under the per-user app data folder, not next to the
            // program.
            env = await CoreWebView2Environment.CreateAsync(null, Path.Combine(dataFolder, "WebView2"), options);
            await web.EnsureCoreWebView2Async(env);
        }
        catch (WebView2RuntimeNotFoundException)
        {
            MessageBox.Show(this, "SYBELOR needs the Microsoft Edge WebView2 Runtime. " +
                "Please run the SYBELOR installer again, or install it from Microsoft.",
                "SYBELOR", MessageBoxButtons.OK, MessageBoxIcon.Error);
            // The return skips all further setup, since there is no CoreWebView2 to configure.
            Close();
            return;
        }

        var core = web.CoreWebView2;
        var s = core.Settings;
        // These settings turn off the browser's context menus, dialogs, zoom, swipe navigation,
        // autofill and developer tools.
        s.AreDefaultContextMenusEnabled = false;
        s.AreDefaultScriptDialogsEnabled = false;
        s.AreBrowserAcceleratorKeysEnabled = false;   // F5, F12, Alt+arrows, ctrl+F...
        s.IsStatusBarEnabled = false;
        s.IsZoomControlEnabled = false;
        s.IsPinchZoomEnabled = false;
        s.IsSwipeNavigationEnabled = false;
        s.IsPasswordAutosaveEnabled = false;
        s.IsGeneralAutofillEnabled = false;
        s.AreDevToolsEnabled = false;

        var webFolder = Path.Combine(AppContext.BaseDirectory, "web");
        core.SetVirtualHostNameToFolderMapping(AppHost, webFolder,
            CoreWebView2HostResourceAccessKind.Allow);

        using (var stream = typeof(MainForm).Assembly.GetManifestResourceStream("bridge.js")!)
        using (var reader = new StreamReader(stream))
        {
            // The NATIVE_PLAYER text in the embedded bridge script becomes a literal true or
            // false. The script is registered before navigation, so it runs again on every
            // document, including after a reload.
            var bridge = reader.ReadToEnd().Replace("NATIVE_PLAYER", player != null ? "true" : "false");
            await core.AddScriptToExecuteOnDocumentCreatedAsync(bridge);
        }

        core.WebMessageReceived += OnMessage;
        core.NavigationStarting += (_, e) =>
        {
            // Every navigation outside the app host is cancelled; external links go through the
            // "external" message instead.
            if (!e.Uri.StartsWith($"http://{AppHost}/", StringComparison.OrdinalIgnoreCase)) e.Cancel = true;
        };
        core.NewWindowRequested += (_, e) => { e.Handled = true; };
        core.ProcessFailed += (_, e) =>
        {
            if (e.ProcessFailedKind == CoreWebView2ProcessFailedKind.BrowserProcessExited ||
                e.ProcessFailedKind == CoreWebView2ProcessFailedKind.RenderProcessExited ||
                e.ProcessFailedKind == CoreWebView2ProcessFailedKind.RenderProcessUnresponsive)
            {
                // After a WebView2 process failure, playback is stopped and the page reloaded on
                // the UI thread. Reloading re-runs the bridge, so the page and player start from a
                // clean state. A dead browser process cannot be reloaded, so the app starts anew.
                BeginInvoke(() =>
                {
                    player?.Close();
                    if (e.ProcessFailedKind == CoreWebView2ProcessFailedKind.BrowserProcessExited) Application.Restart();
                    else web.CoreWebView2?.Reload();
                });
            }
        };
        web.KeyDown += OnKey;
        // Navigation comes last, after every handler and the bridge script are in place.
        web.CoreWebView2.Navigate($"http://{AppHost}/index.html");
        web.Focus();
        StartOverlay();
        // Not awaited: the check runs in the background and reports only if it finds a release.
        QuietUpdateCheckAsync();
    }

    /// <summary>The transport controls of Windows, which follow the desktop window.</summary>
    private void StartOverlay()
    {
        try
        {
            overlay = new MediaOverlay(Handle, button =>
            {
                var action = button switch
                {
                    Windows.Media.SystemMediaTransportControlsButton.Play => "Player.state()==='paused'&&Player.togglePause()",
                    Windows.Media.SystemMediaTransportControlsButton.Pause => "Player.state()!=='paused'&&Player.togglePause()",
                    Windows.Media.SystemMediaTransportControlsButton.Stop => "App.press(413)",
                    Windows.Media.SystemMediaTransportControlsButton.Next => "App.press(33)",
                    Windows.Media.SystemMediaTransportControlsButton.Previous => "App.press(34)",
                    _ => null,
                };
                // The action is guarded with window.Player, so nothing runs if the page has not
                // defined Player yet; buttons left unmapped do nothing.
                if (action != null) RunInPage("window.Player&&(" + action + ")");
            });
        }
        catch (Exception)
        {
            // With no overlay, every later overlay call does nothing, because each goes through
            // the null-conditional operator.
            overlay = null;
        }
    }

    private void SetOverlayStatus(Windows.Media.MediaPlaybackStatus status)
    {
        // Marshalled through BeginInvoke so it can be called from any thread. BeginInvoke throws
        // InvalidOperationException when the window handle does not exist, and that case is
        // ignored, as are overlay errors.
        try { BeginInvoke(() => { try { overlay?.SetStatus(status); } catch (Exception) { } }); }
        catch (InvalidOperationException) { }
    }

    private void RunInPage(string code)
    {
        // The script's result is never awaited; the page is expected to answer through a later
        // message if it needs to.
        try { BeginInvoke(() => web.CoreWebView2?.ExecuteScriptAsync(code)); }
        catch (InvalidOperationException) { }
    }

    private async Task QuietUpdateCheckAsync()
    {
        // Store installs are updated by the store, never by the program downloading more code.
        if (Updater.IsStoreBuild) return;
        // The check waits 20 seconds after startup, and any error ends it without a word to the
        // page.
        await Task.Delay(TimeSpan.FromSeconds(20));
        try
        {
            var found = await Updater.CheckAsync();
            if (found != null)
            {
                pendingUpdate = found;
                RunInPage($"SybelorDesktop.updateFound({JsonSerializer.Serialize(found.Version)})");
            }
        }
        catch (Exception) { }
    }

    private async Task AnswerUpdateCheckAsync()
    {
        if (Updater.IsStoreBuild)
        {
            // Every path sends exactly one updateResult, whose outcome is "store", "available",
            // "latest" or "error", and each one carries the current version.
            RunInPage($"SybelorDesktop.updateResult({JsonSerializer.Serialize(new { outcome = "store", current = Updater.Current })})");
            return;
        }
        try
        {
            // This replaces any release found by the background check, so a later install always
            // uses the latest answer.
            pendingUpdate = await Updater.CheckAsync();
            var outcome = pendingUpdate != null
                ? new { outcome = "available", current = Updater.Current, version = pendingUpdate.Version, notes = pendingUpdate.Notes }
                : (object)new { outcome = "latest", current = Updater.Current };
            RunInPage($"SybelorDesktop.updateResult({JsonSerializer.Serialize(outcome)})");
        }
        catch (Exception)
        {
            RunInPage($"SybelorDesktop.updateResult({JsonSerializer.Serialize(new { outcome = "error", current = Updater.Current })})");
        }
    }

    private async Task InstallUpdateAsync()
    {
        if (pendingUpdate == null || installing) return;
        installing = true;
        try
        {
            // Download progress is passed through to the page as it arrives.
            var path = await Updater.DownloadAsync(pendingUpdate, progress =>
                RunInPage($"SybelorDesktop.updateProgress({progress})"));
            Updater.Install(path);
            Close();
        }
        catch (Exception exception)
        {
            // Clearing the flag lets the page offer the install again. An InvalidDataException
            // gets its own message; every other failure is reported as an unfinished download.
            installing = false;
            var text = exception is InvalidDataException
                ? "The download failed its safety check."
                : "The download did not finish.";
            RunInPage($"SybelorDesktop.updateFailed({JsonSerializer.Serialize(text)})");
        }
    }

    private void StartRecording(string title)
    {
        if (player == null) return;
        // Each character Windows forbids in file names becomes '_'. For example, the title "News:
        // 24/7" becomes "News_ 24_7", followed by a space, the time stamp and ".mkv". A title that
        // is empty after trimming is named "Recording".
        var safe = string.Concat(title.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c)).Trim();
        // The time in the name, to the second, keeps separate recordings of one channel apart.
        var name = (safe.Length > 0 ? safe : "Recording") + " " +
                   DateTime.Now.ToString("yyyy-MM-dd HH-mm-ss", System.Globalization.CultureInfo.InvariantCulture) + ".mkv";
        Directory.CreateDirectory(RecordingsFolder);
        var path = Path.Combine(RecordingsFolder, name);
        player.StartRecording(path);
        // The page is told the target path at once; recordingChanged(false, ...) follows when the
        // player reports that recording has stopped.
        RunInPage($"SybelorDesktop.recordingChanged(true,{JsonSerializer.Serialize(path)})");
    }

    private static string RecordingsFolder =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyVideos), "SYBELOR");

    private static void OpenRecordings()
    {
        Directory.CreateDirectory(RecordingsFolder);
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(RecordingsFolder) { UseShellExecute = true });
    }

    private void TogglePip()
    {
        if (!pip)
        {
            // Fullscreen is left first, so the state saved below is the normal window's and not
            // the fullscreen one.
            if (fullscreen) ToggleFullscreen();
            pipStateBefore = WindowState;
            WindowState = FormWindowState.Normal;
            // Bounds are read only after the state is Normal, so they are the window's restored
            // size and not its maximized size.
            pipBoundsBefore = Bounds;
            FormBorderStyle = FormBorderStyle.None;
            MinimumSize = new Size(240, 135);
            TopMost = true;
            var area = Screen.FromControl(this).WorkingArea;
            const int width = 480, height = 270;
            // The mini window is 480x270 and sits 24 pixels in from the bottom-right corner of the
            // working area of the screen the window is on.
            Bounds = new Rectangle(area.Right - width - 24, area.Bottom - height - 24, width, height);
        }
        else
        {
            TopMost = false;
            FormBorderStyle = FormBorderStyle.Sizable;
            MinimumSize = new Size(800, 480);
            // Bounds are restored before the window state, so a window that was maximized
            // maximizes again over the normal bounds it had.
            Bounds = pipBoundsBefore;
            WindowState = pipStateBefore;
        }
        pip = !pip;
        PlaceVideo();
        RunInPage($"SybelorDesktop.pipChanged({(pip ? "true" : "false")})");
    }

    // Mini window resized in steps, with the picture kept at 16:9.
    private void ResizePip(int direction)
    {
        var b = Bounds;
        // Each step adds or removes 64 pixels of width, limited to 240 to 1280. For example, a
        // width of 480 with direction 1 becomes 544 by 306, and a width of 240 with direction -1
        // stays 240 by 135. The bottom-right corner stays fixed.
        var width = Math.Clamp(b.Width + direction * 64, 240, 1280);
        var height = width * 9 / 16;
        Bounds = new Rectangle(b.Right - width, b.Bottom - height, width, height);
        PlaceVideo();
    }

    private void OnKey(object? sender, KeyEventArgs e)
    {
        if (e.KeyCode == Keys.F11 || (e.KeyCode == Keys.Enter && e.Alt))
        {
            ToggleFullscreen();
            e.Handled = true;
        }
    }

    private void OnMessage(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        // Each message must carry an "m" name and an "a" argument array; names not listed below
        // are ignored.
        using var doc = JsonDocument.Parse(e.WebMessageAsJson);
        var root = doc.RootElement;
        var method = root.GetProperty("m").GetString() ?? "";
        var args = root.GetProperty("a");
        switch (method)
        {
            case "device": SendDevice(); break;
            case "exit": Close(); break;
            case "fullscreen": ToggleFullscreen(); break;
            case "external": OpenExternal(args[0].GetString() ?? ""); break;

            case "open":
                // The panel is shown and sized before Open, so mpv starts on a surface that
                // already has its final bounds.
                videoPanel.Visible = true;
                PlaceVideo();
                // The fourth argument arrives as a JSON number and is truncated to a long; the
                // height of the current screen is passed as the last argument.
                player?.Open(args[0].GetInt32(), args[1].GetString() ?? "", args[2].GetString() ?? "",
                    (long)args[3].GetDouble(), Screen.FromControl(this).Bounds.Height);
                try
                {
                    overlay?.SetTitle(args[4].GetString() ?? "SYBELOR");
                    overlay?.SetStatus(Windows.Media.MediaPlaybackStatus.Playing);
                }
                catch (Exception) { }
                break;

            case "close":
                player?.Close();
                videoPanel.Visible = false;
                break;

            case "pause": player?.SetPaused(true); SetOverlayStatus(Windows.Media.MediaPlaybackStatus.Paused); break;
            case "resume": player?.SetPaused(false); SetOverlayStatus(Windows.Media.MediaPlaybackStatus.Playing); break;
            case "pip": TogglePip(); break;
            // The app shows its own chrome in mini mode, so the window is grabbed from
            // inside: releasing the capture and re-sending the press lets Windows drag.
            case "pipdrag":
                ReleaseCapture();
                // The message is sent to this form's own window handle, right after the mouse
                // capture is released.
                SendMessage(Handle, 0xA1, 2, IntPtr.Zero);
                break;
            case "pipsize": ResizePip(args[0].GetInt32()); break;
            case "record": StartRecording(args[0].GetString() ?? ""); break;
            case "stoprecord": player?.StopRecording(); break;
            // The recording folder, opened so what you just recorded is right there.
            case "recordings": OpenRecordings(); break;
            // Neither update task is awaited here; each reports back through RunInPage.
            case "updatecheck": AnswerUpdateCheckAsync(); break;
            case "updateinstall": InstallUpdateAsync(); break;
            case "seek": player?.Seek((long)args[0].GetDouble()); break;

            case "rect":
                // The values are stage pixels. PlaceVideo converts them at once and again on every
                // resize.
                rect = new[] { args[0].GetInt32(), args[1].GetInt32(), args[2].GetInt32(), args[3].GetInt32() };
                PlaceVideo();
                break;

            // Only the exact string "stretch" turns stretching on; any other value turns it off.
            case "aspect": player?.SetStretch(args[0].GetString() == "stretch"); break;
            case "track": player?.SelectTrack(args[0].GetString() ?? "", args[1].GetInt32()); break;
            case "volume": player?.SetVolume(args[0].GetInt32(), args[1].GetBoolean()); break;
        }
    }

    private void SendDevice()
    {
        var data = JsonSerializer.Serialize(new { id = DeviceIdentity.Get(), model = DeviceIdentity.Model(), version = DeviceIdentity.Release() });
        // Called directly and not through BeginInvoke, because messages from the page already
        // arrive on the UI thread.
        web.CoreWebView2.ExecuteScriptAsync($"SybelorDesktop.device({data})");
    }

    private void SendPlayerEvent(int token, string type, string data)
    {
        // Copying the field to a local keeps the checks and reads below on one instance, even if
        // OnFormClosed clears the field meanwhile.
        var player = this.player;
        if (player == null || IsDisposed) return;
        // Track data is attached only to "tracks" events; all other events send null in its place.
        var tracks = type == "tracks" ? JsonSerializer.Serialize(player.TracksJson) : "null";
        // Invariant culture keeps decimal points in the numbers. The data is inserted as it is, so
        // it must already be a valid script expression.
        var script = string.Create(System.Globalization.CultureInfo.InvariantCulture,
            $"SybelorDesktop.event({token},'{type}',{data},{player.PositionMs},{player.DurationMs},{player.Bandwidth},{tracks})");
        try { BeginInvoke(() => web.CoreWebView2?.ExecuteScriptAsync(script)); }
        catch (InvalidOperationException) { }
    }

    private void PlaceVideo()
    {
        var size = ClientSize;
        if (size.Width == 0 || size.Height == 0) return;
        // The stage is fitted inside the window and centred. For example, in a 1280x800 client
        // area the scale is min(0.667, 0.741) = 0.667, so top = (800 - 720) / 2 = 40, and a rect
        // of {960, 0, 960, 540} puts the panel at (640, 40) with a size of 640x360.
        var scale = Math.Min(size.Width / (double)StageWidth, size.Height / (double)StageHeight);
        var left = (size.Width - StageWidth * scale) / 2;
        var top = (size.Height - StageHeight * scale) / 2;
        videoPanel.SetBounds(
            (int)Math.Round(left + rect[0] * scale),
            (int)Math.Round(top + rect[1] * scale),
            Math.Max(1, (int)Math.Round(rect[2] * scale)),
            Math.Max(1, (int)Math.Round(rect[3] * scale)));
    }

    private void ToggleFullscreen()
    {
        if (!fullscreen)
        {
            stateBefore = WindowState;
            borderBefore = FormBorderStyle;
            // Going to Normal before removing the border and maximizing makes the maximized window
            // take effect with no border.
            WindowState = FormWindowState.Normal;
            FormBorderStyle = FormBorderStyle.None;
            WindowState = FormWindowState.Maximized;
        }
        else
        {
            WindowState = FormWindowState.Normal;
            FormBorderStyle = borderBefore;
            WindowState = stateBefore;
        }
        fullscreen = !fullscreen;
        PlaceVideo();
    }

    private static void OpenExternal(string url)
    {
        // Only real web pages outside the interface; never hand anything else to Windows.
        if (Uri.TryCreate(url, UriKind.Absolute, out var uri) &&
            (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp))
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
    }

    // While something is playing, Windows keeps the screen awake.
    [DllImport("kernel32.dll")] private static extern uint SetThreadExecutionState(uint flags);
    [DllImport("user32.dll")] private static extern bool ReleaseCapture();
    [DllImport("user32.dll")] private static extern nint SendMessage(nint window, int message, nint w, nint l);

    private const uint EsContinuous = 0x80000000;
    private const uint EsDisplayRequired = 0x00000002;
    private const uint EsSystemRequired = 0x00000001;

    private void KeepAwake(bool on)
    {
        // SetThreadExecutionState applies to the calling thread, so it runs on the UI thread.
        // Passing EsContinuous alone clears the display and system requirements set earlier.
        try { BeginInvoke(() => SetThreadExecutionState(on ? EsContinuous | EsDisplayRequired | EsSystemRequired : EsContinuous)); }
        catch (InvalidOperationException) { }
    }

    // Remember where the window was, so SYBELOR reopens where it was closed.
    private const string PlacementKey = @"Software\SYBELOR";

    private void RestorePlacement()
    {
        StartPosition = FormStartPosition.Manual;
        using var key = Registry.CurrentUser.OpenSubKey(PlacementKey);
        // A missing key or value leaves X at int.MinValue, which marks that no placement was
        // saved.
        var saved = new Rectangle(
            (int?)key?.GetValue("X") ?? int.MinValue,
            (int?)key?.GetValue("Y") ?? 0,
            (int?)key?.GetValue("Width") ?? 1280,
            (int?)key?.GetValue("Height") ?? 760);
        // The saved rectangle is used only if it overlaps the working area of at least one screen.
        var onScreen = Screen.AllScreens.Any(s => s.WorkingArea.IntersectsWith(saved));
        if (saved.X != int.MinValue && onScreen) Bounds = saved;
        else
        {
            // First launch, or the remembered screen is gone: centre it where it will fit.
            var area = Screen.PrimaryScreen?.WorkingArea ?? new Rectangle(0, 0, 1280, 760);
            var width = Math.Min(1280, area.Width);
            var height = Math.Min(760, area.Height);
            // For example, a 1366x728 working area gives 1280x728 at (43, 0), relative to the
            // area's top-left corner.
            Bounds = new Rectangle(area.Left + (area.Width - width) / 2, area.Top + (area.Height - height) / 2, width, height);
        }
        // This is set after Bounds, so the restored bounds become the size the window returns to
        // when it is unmaximized.
        if ((int?)key?.GetValue("Maximized") == 1) WindowState = FormWindowState.Maximized;
    }

    private void SavePlacement()
    {
        // Pip and fullscreen are left first, so the bounds and state written are those of the
        // normal window.
        if (pip) TogglePip();
        if (fullscreen) ToggleFullscreen();
        using var key = Registry.CurrentUser.CreateSubKey(PlacementKey);
        // When the window is not Normal, RestoreBounds gives its normal size; the Maximized flag
        // is 1 only for a maximized window.
        var bounds = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
        key.SetValue("X", bounds.X);
        key.SetValue("Y", bounds.Y);
        key.SetValue("Width", bounds.Width);
        key.SetValue("Height", bounds.Height);
        key.SetValue("Maximized", WindowState == FormWindowState.Maximized ? 1 : 0);
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        // Clears this thread's keep-awake request before the player and the WebView are released.
        SetThreadExecutionState(EsContinuous);
        player?.Dispose();
        player = null;
        web.Dispose();
        base.OnFormClosed(e);
    }
}
