using AppKit;
using CoreGraphics;

namespace Sybelor;

// Flipped so the page and the mpv render target share a coordinate
// origin, and reports resize events so the video shim can track them.
internal sealed class StageView : NSView
{
    public Action Resized;

    public StageView(CGRect frame) : base(frame) { }

    public override bool IsFlipped => true;

    public override void SetFrameSize(CGSize newSize)
    {
        // The base call runs first so Resized handlers read the new bounds.
        base.SetFrameSize(newSize);
        Resized?.Invoke();
    }
}
