using System.Runtime.InteropServices;
using Windows.Foundation;
using Windows.Foundation.Collections;
using Windows.Media;
using WinRT;

namespace Sybelor;

/// <summary>
/// The native way Windows does video: SystemMediaTransportControls is the overlay that
/// appears when you press the media keys, tied here to this window.
/// </summary>
internal sealed class MediaOverlay
{
    private readonly SystemMediaTransportControls controls;

    public MediaOverlay(nint window, Action<SystemMediaTransportControlsButton> pressed)
    {
        // WinRT asks for the object this particular window uses; without it the
        // controls would be anchored to the application instead of to the window.
        var factory = ActivationFactory.Get("Windows.Media.SystemMediaTransportControls");
        var iid = new Guid("99FA3FF4-1742-42A6-902E-087D41F965EC"); // ISystemMediaTransportControls
        // The returned pointer holds its own reference. It is wrapped and then released, so only
        // the managed wrapper keeps the object alive.
        var abi = factory.AsInterface<IInterop>().GetForWindow(window, in iid);
        controls = MarshalInterface<SystemMediaTransportControls>.FromAbi(abi);
        MarshalInspectable<object>.DisposeAbi(abi);

        controls.IsEnabled = true;
        controls.IsPlayEnabled = true;
        controls.IsPauseEnabled = true;
        controls.IsStopEnabled = true;
        controls.IsNextEnabled = true;
        controls.IsPreviousEnabled = true;
        // Presses arrive on a system thread. The callback marshals to the UI thread through
        // RunInPage.
        controls.ButtonPressed += (_, e) => pressed(e.Button);
        // The initial status is Closed, so the overlay shows nothing playing until a stream opens.
        controls.PlaybackStatus = MediaPlaybackStatus.Closed;
    }

    public void SetTitle(string title)
    {
        var updater = controls.DisplayUpdater;
        updater.Type = MediaPlaybackType.Video;
        updater.VideoProperties.Title = title;
        updater.VideoProperties.Subtitle = "SYBELOR";
        // Display properties only take effect once Update is called.
        updater.Update();
    }

    public void SetStatus(MediaPlaybackStatus status) => controls.PlaybackStatus = status;

    [ComImport, Guid("ddb0472d-c911-4a1f-86d9-dc3d71a95f5a"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IInterop
    {
        /// <summary>
        /// These members follow the COM vtable order, so they must stay in sequence even though
        /// only GetForWindow is called.
        /// </summary>
        void GetIids(out int count, out nint iids);
        void GetRuntimeClassName(out nint name);
        void GetTrustLevel(out int level);
        nint GetForWindow(nint window, in Guid iid);
    }
}
