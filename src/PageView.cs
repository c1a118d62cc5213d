using AppKit;
using CoreGraphics;
using WebKit;

namespace Sybelor;

internal sealed class PageView : WKWebView
{
    /// <summary>
    /// Kept because PerformWindowDrag needs a real mouse-down event, not a synthesized one.
    /// </summary>
    private NSEvent lastMouseDown;

    public PageView(CGRect frame, WKWebViewConfiguration configuration)
        : base(frame, configuration) { }

    // The page handles contextmenu itself, so the native menu is emptied
    // and never appears.
    public override void WillOpenMenu(NSMenu menu, NSEvent theEvent) => menu.RemoveAllItems();

    // performWindowDrag needs the original NSEvent backing it.
    public override void MouseDown(NSEvent theEvent)
    {
        lastMouseDown = theEvent;
        base.MouseDown(theEvent);
    }

    // Accept the first click that activates a background window instead
    // of spending it on the activation, so it still reaches the page.
    public override bool AcceptsFirstMouse(NSEvent theEvent) => true;

    public void DragWindow()
    {
        // Drags only while the left button (bit 0) is still held, so a call arriving after release
        // does not start a drag from a stale event.
        if (lastMouseDown != null && Window != null &&
            (NSEvent.CurrentPressedMouseButtons & 1) != 0)
            Window.PerformWindowDrag(lastMouseDown);
    }
}
