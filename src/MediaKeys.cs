/*
 * The constructor enables six shared remote commands and binds each one to a fixed script string,
 * which it passes to the run callback whenever that command fires. SetTitle and SetState each
 * store one field and then rebuild the whole Now Playing entry from both fields, so they can be
 * called in any order. Dispose detaches every registered handler and blanks the Now Playing entry.
 */
using Foundation;
using MediaPlayer;

namespace Sybelor;

// Publishes the current channel to macOS Now Playing and routes hardware
// Play/Pause, Stop, Next, and Previous through the page's own remote
// hooks, so the OS media keys drive the app exactly like the remote.
internal sealed class MediaKeys : IDisposable
{
    public enum State { Playing, Paused, Stopped }

    private readonly Action<string> run;
    /// <summary>
    /// Each command is kept with the token AddTarget returned, because RemoveTarget needs that
    /// token to detach the handler.
    /// </summary>
    private readonly List<(MPRemoteCommand Command, NSObject Target)> targets = [];
    private string title = "SYBELOR";
    private State state = State.Stopped;

    public MediaKeys(Action<string> run)
    {
        this.run = run;
        var center = MPRemoteCommandCenter.Shared;
        // Play and Pause only toggle when the page's state differs from the one requested;
        // otherwise the && skips togglePause, so a repeated Play never pauses.
        Add(center.PlayCommand, "Player.state()==='paused'&&Player.togglePause()");
        Add(center.PauseCommand, "Player.state()!=='paused'&&Player.togglePause()");
        Add(center.TogglePlayPauseCommand, "Player.togglePause()");
        Add(center.StopCommand, "App.press(413)");
        Add(center.NextTrackCommand, "App.press(33)");
        Add(center.PreviousTrackCommand, "App.press(34)");
    }

    private void Add(MPRemoteCommand command, string code)
    {
        command.Enabled = true;
        NSObject target = command.AddTarget(_ =>
        {
            run(code);
            // Success is reported as soon as the script is handed off, whatever the page then does
            // with it.
            return MPRemoteCommandHandlerStatus.Success;
        });
        targets.Add((command, target));
    }

    public void SetTitle(string text)
    {
        title = string.IsNullOrWhiteSpace(text) ? "SYBELOR" : text;
        Publish();
    }

    public void SetState(State value)
    {
        state = value;
        Publish();
    }

    private void Publish()
    {
        MPNowPlayingInfoCenter center = MPNowPlayingInfoCenter.DefaultCenter;
        // Stopped publishes an empty info object, so no title lingers while nothing plays.
        if (state == State.Stopped)
        {
            center.NowPlaying = new MPNowPlayingInfo();
            center.PlaybackState = MPNowPlayingPlaybackState.Stopped;
            return;
        }
        center.NowPlaying = new MPNowPlayingInfo
        {
            Title = title,
            Artist = "SYBELOR",
            MediaType = MPNowPlayingInfoMediaType.Video
        };
        center.PlaybackState = state == State.Playing
            ? MPNowPlayingPlaybackState.Playing
            : MPNowPlayingPlaybackState.Paused;
    }

    public void Dispose()
    {
        foreach ((MPRemoteCommand command, NSObject target) in targets)
            command.RemoveTarget(target);
        targets.Clear();
        MPNowPlayingInfoCenter.DefaultCenter.NowPlaying = new MPNowPlayingInfo();
    }
}
