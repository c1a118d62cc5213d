/*
 * Hosts mpv's OpenGL renderer inside an AppKit view and draws video frames on the main thread.
 * Attach creates mpv's render context against this view's GL context and registers a callback that
 * mpv calls on its own thread. That callback only schedules OnMpvUpdate, which asks mpv whether a
 * new frame exists and then calls Render. Reshape, DrawRect and SaveNextFrame also go through
 * Render, which clears to black while no context exists. The shared queued flag keeps at most one
 * main-thread dispatch pending.
 */
using System;
using AppKit;
using CoreGraphics;
using Foundation;
using System.Runtime.InteropServices;
using System.Threading;

namespace Sybelor;

/// <summary>
/// mpv's render API drawing into an NSOpenGLView. The callback arrives on a mpv
/// thread; every GL call must happen on the main thread holding this context.
/// </summary>
internal sealed class VideoView : NSOpenGLView
{
    // Non-capturing static delegate = a valid NativeAOT function pointer back into
    // libmpv from GL setup (it may call it re-entrantly).
    private static readonly GetProc getProc = (_, name) => Native.GlProc(Marshal.PtrToStringUTF8(name) ?? "");
    /// <summary>
    /// Held in a field so the delegate stays reachable while mpv holds the function pointer made
    /// from it in Attach.
    /// </summary>
    private readonly MpvUpdate mpvUpdate;
    private nint renderContext;
    /// <summary>
    /// Set to 1 while an OnMpvUpdate dispatch is pending and 0 otherwise, swapped atomically from
    /// both threads.
    /// </summary>
    private int queued;
    /// <summary>
    /// A capture request stays pending until a Render call reaches mpv rendering, so it survives
    /// renders made before Attach.
    /// </summary>
    private string? probeFile;

    public VideoView(CGRect frame) : base(frame, MakeFormat())
    {
        WantsBestResolutionOpenGLSurface = true;
        mpvUpdate = _ =>
        {
            // Coalesce: one redraw already pending is enough, and dispatch is async so
            // this never blocks mpv's thread.
            if (Interlocked.Exchange(ref queued, 1) == 0)
            {
                BeginInvokeOnMainThread(OnMpvUpdate);
            }
        };
    }

    /// <summary>
    /// Requests a 3.2 core profile, double buffering, 24-bit color plus 8-bit alpha, and allows
    /// offline renderers.
    /// </summary>
    private static NSOpenGLPixelFormat MakeFormat() => new(
        NSOpenGLPixelFormatAttribute.OpenGLProfile, NSOpenGLProfile.Version3_2Core,
        NSOpenGLPixelFormatAttribute.DoubleBuffer,
        NSOpenGLPixelFormatAttribute.Accelerated,
        NSOpenGLPixelFormatAttribute.AllowOfflineRenderers,
        NSOpenGLPixelFormatAttribute.ColorSize, 24,
        NSOpenGLPixelFormatAttribute.AlphaSize, 8);

    public bool Ready => renderContext != nint.Zero;

    public bool Attach(nint mpv)
    {
        // mpv creates GL resources during context creation, so this view's context must be current
        // first.
        OpenGLContext.MakeCurrentContext();
        OpenGLContext.SwapInterval = true;
        var glInit = new Native.OpenGlInitParams { GetProcAddress = Marshal.GetFunctionPointerForDelegate(getProc) };
        var apiType = Marshal.StringToCoTaskMemUTF8(Native.RenderApiOpenGl);
        // Pinned so the address handed to mpv stays fixed; it and the UTF-8 string are freed in
        // finally right after the create call, on success or failure.
        var glInitHandle = GCHandle.Alloc(glInit, GCHandleType.Pinned);
        try
        {
            // The zeroed default entry terminates the parameter list.
            Native.RenderParam[] p =
            [
                new() { Type = Native.RenderParamApiType, Data = apiType },
                new() { Type = Native.RenderParamOpenGlInitParams, Data = glInitHandle.AddrOfPinnedObject() },
                default,
            ];
            // A negative result means failure; renderContext is reset so Ready stays false.
            if (Native.mpv_render_context_create(out renderContext, mpv, p) < 0)
            {
                renderContext = nint.Zero;
                return false;
            }
            // From here mpv may invoke mpvUpdate on its own thread at any time.
            Native.mpv_render_context_set_update_callback(renderContext, Marshal.GetFunctionPointerForDelegate(mpvUpdate), nint.Zero);
            return true;
        }
        finally
        {
            glInitHandle.Free();
            Marshal.FreeCoTaskMem(apiType);
        }
    }

    public void Detach()
    {
        if (renderContext != nint.Zero)
        {
            // Freeing releases GL objects, so the owning context is made current first.
            OpenGLContext.MakeCurrentContext();
            Native.mpv_render_context_free(renderContext);
            renderContext = nint.Zero;
        }
    }

    private void OnMpvUpdate()
    {
        // Cleared before querying, so an update arriving during rendering schedules another pass
        // instead of being lost.
        Interlocked.Exchange(ref queued, 0);
        // Redraws only when the returned flags include UpdateFrame.
        if (renderContext != nint.Zero && (Native.mpv_render_context_update(renderContext) & Native.UpdateFrame) != 0)
        {
            Render();
        }
    }

    public override void Reshape()
    {
        base.Reshape();
        // Lets the GL context adopt the new size before redrawing.
        OpenGLContext.Update();
        Render();
    }

    public override void DrawRect(CGRect dirtyRect) => Render();

    private void Render()
    {
        if (Hidden)
        {
            return;
        }
        var context = OpenGLContext;
        context.MakeCurrentContext();
        // Uses backing pixels, so a 400x300-point view at 2x scale renders 800x600; Math.Max keeps
        // a collapsed view at least 1x1.
        var backing = ConvertRectToBacking(Bounds);
        var w = Math.Max(1, (int)backing.Width);
        var h = Math.Max(1, (int)backing.Height);
        if (renderContext == nint.Zero)
        {
            Native.glViewport(0, 0, w, h);
            Native.glClearColor(0, 0, 0, 1);
            Native.glClear(Native.GlColorBufferBit);
            context.FlushBuffer();
            return;
        }

        // mpv draws into whichever framebuffer is currently bound.
        Native.glGetIntegerv(Native.GlFramebufferBinding, out var fbo);
        var target = new Native.OpenGlFbo { Fbo = fbo, W = w, H = h };
        // Set to 1 so mpv flips the image vertically for the window framebuffer's bottom-left
        // origin.
        var flipY = 1;
        var targetHandle = GCHandle.Alloc(target, GCHandleType.Pinned);
        var flipHandle = GCHandle.Alloc(flipY, GCHandleType.Pinned);
        try
        {
            Native.RenderParam[] p =
            [
                new() { Type = Native.RenderParamOpenGlFbo, Data = targetHandle.AddrOfPinnedObject() },
                new() { Type = Native.RenderParamFlipY, Data = flipHandle.AddrOfPinnedObject() },
                default,
            ];
            Native.mpv_render_context_render(renderContext, p);
        }
        finally
        {
            targetHandle.Free();
            flipHandle.Free();
        }
        // Reads back before FlushBuffer swaps, while the back buffer still holds this frame.
        if (probeFile != null)
        {
            SaveFrame(probeFile, w, h);
            probeFile = null;
        }
        context.FlushBuffer();
        // Tells mpv the frame was presented, which it uses for frame timing.
        Native.mpv_render_context_report_swap(renderContext);
    }

    /// <summary>Capture the next rendered frame to a PNG (diagnostics only).</summary>
    public void SaveNextFrame(string file)
    {
        probeFile = file;
        Render();
    }

    private static unsafe void SaveFrame(string file, int w, int h)
    {
        // Four bytes per RGBA pixel, so 800x600 needs 1,920,000 bytes.
        var pixels = new byte[w * h * 4];
        fixed (byte* p = pixels)
        {
            Native.glReadPixels(0, 0, w, h, Native.GlRgba, Native.GlUnsignedByte, (nint)p);
        }
        var rep = new NSBitmapImageRep(
            nint.Zero, w, h, 8, 4, true, false, (string)NSColorSpace.DeviceRGB, w * 4, 32);
        var dst = (byte*)rep.BitmapData;
        for (var y = 0; y < h; y++)
        {
            // GL reads bottom-up; the bitmap is top-down.
            Marshal.Copy(pixels, (h - 1 - y) * w * 4, (nint)(dst + y * w * 4), w * 4);
        }
        var png = rep.RepresentationUsingTypeProperties(NSBitmapImageFileType.Png, new NSDictionary());
        // Nothing is written if PNG encoding returns null.
        png?.Save(file, true);
    }

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate nint GetProc(nint context, nint name);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void MpvUpdate(nint data);
}
