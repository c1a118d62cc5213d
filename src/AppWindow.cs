/*
 * An NSWindow subclass whose instances always report that they can become the key window and the
 * main window.
 */
using AppKit;
using CoreGraphics;

namespace Sybelor;

internal sealed class AppWindow : NSWindow
{
    public AppWindow(CGRect rect, NSWindowStyle style, NSBackingStore backing, bool defer)
        : base(rect, style, backing, defer) { }

    public override bool CanBecomeKeyWindow => true;
    public override bool CanBecomeMainWindow => true;
}
