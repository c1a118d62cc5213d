/*
 * Most members are extern bindings that marshal strings as UTF-8 and hand raw pointers back to
 * callers, while the constants and sequential structs mirror the C values and layouts that libmpv
 * and OpenGL expect. The framework libraries and libSystem are bound by absolute path, but libmpv
 * is bound by bare name. Two helpers wrap multi-step C patterns: GlProc looks up OpenGL function
 * addresses through a framework handle it opens lazily, and Sysctl performs the
 * size-query-then-read call pair and returns the value as text.
 */
using System.Runtime.InteropServices;

namespace Sybelor;

// P/Invoke declarations for the files that talk to the OS and to libmpv
// directly: libmpv's client and render API, OpenGL calls, dlopen/dlsym, IOKit
// registry reads, and sysctl.
internal static class Native
{
    /// <summary>
    /// A bare name rather than a path, so the runtime's native library search decides which libmpv
    /// file is loaded.
    /// </summary>
    public const string MpvLib = "libmpv";

    private const string OpenGl = "/System/Library/Frameworks/OpenGL.framework/OpenGL";
    /// <summary>
    /// Cached dlopen handle, which stays zero until GlProc first succeeds in opening the framework.
    /// </summary>
    private static IntPtr openGlHandle;

    /// <summary>
    /// Standard OpenGL enum values; this one is passed to glGetIntegerv to read the id of the
    /// currently bound framebuffer.
    /// </summary>
    public const uint GlFramebufferBinding = 0x8CA6;
    public const uint GlColorBufferBit = 0x4000;
    /// <summary>
    /// With GlRgba and GlUnsignedByte, glReadPixels writes four bytes per pixel.
    /// </summary>
    public const uint GlRgba = 0x1908;
    public const uint GlUnsignedByte = 0x1401;

    /// <summary>
    /// mpv_render_param_type values; a parameter array ends with an entry whose Type is 0, a value
    /// none of these constants use.
    /// </summary>
    public const int RenderParamApiType = 1;
    public const int RenderParamOpenGlInitParams = 2;
    public const int RenderParamOpenGlFbo = 3;
    public const int RenderParamFlipY = 4;
    public const int RenderBlockForTargetTime = 12;

    /// <summary>
    /// Bit to test in the mask that mpv_render_context_update returns; when it is set, a new video
    /// frame should be rendered.
    /// </summary>
    public const ulong UpdateFrame = 1;

    // The render API type VideoView asks mpv for.
    public const string RenderApiOpenGl = "opengl";

    // mpv_format, mpv_event_id and mpv_end_file_reason values from libmpv's client.h.
    public const int FormatString = 1, FormatFlag = 3, FormatDouble = 5;
    public const int EventShutdown = 1, EventStartFile = 6, EventEndFile = 7,
        EventPlaybackRestart = 21, EventPropertyChange = 22;
    public const int EndFileEof = 0, EndFileError = 4, EndFileRedirect = 5;

    /// <summary>
    /// GlProc uses this and dlsym to open the OpenGL framework and look up functions by name; both
    /// calls return zero on failure.
    /// </summary>
    [DllImport("/usr/lib/libSystem.dylib", EntryPoint = "dlopen")]
    public static extern IntPtr dlopen([MarshalAs(UnmanagedType.LPUTF8Str)] string path, int mode);

    [DllImport("/usr/lib/libSystem.dylib", EntryPoint = "dlsym")]
    public static extern IntPtr dlsym(IntPtr handle, [MarshalAs(UnmanagedType.LPUTF8Str)] string name);

    [DllImport(OpenGl, EntryPoint = "glGetIntegerv")]
    public static extern void glGetIntegerv(uint name, out int value);

    [DllImport(OpenGl, EntryPoint = "glClearColor")]
    public static extern void glClearColor(float r, float g, float b, float a);

    [DllImport(OpenGl, EntryPoint = "glClear")]
    public static extern void glClear(uint mask);

    [DllImport(OpenGl, EntryPoint = "glViewport")]
    public static extern void glViewport(int x, int y, int w, int h);

    /// <summary>
    /// Writes w*h pixels into data, so a 2x2 read with GlRgba and GlUnsignedByte needs a buffer of
    /// 16 bytes.
    /// </summary>
    [DllImport(OpenGl, EntryPoint = "glReadPixels")]
    public static extern void glReadPixels(int x, int y, int w, int h, uint format, uint type, IntPtr data);

    /// <summary>
    /// Packs the major version into the upper 16 bits and the minor version into the lower 16 bits.
    /// </summary>
    [DllImport(MpvLib, CallingConvention = CallingConvention.Cdecl)]
    public static extern ulong mpv_client_api_version();

    /// <summary>
    /// Returns zero when no handle can be created; options are set on the handle before
    /// mpv_initialize is called.
    /// </summary>
    [DllImport(MpvLib, CallingConvention = CallingConvention.Cdecl)]
    public static extern IntPtr mpv_create();

    [DllImport(MpvLib, CallingConvention = CallingConvention.Cdecl)]
    public static extern int mpv_initialize(IntPtr mpv);

    [DllImport(MpvLib, CallingConvention = CallingConvention.Cdecl)]
    public static extern void mpv_terminate_destroy(IntPtr mpv);

    /// <summary>
    /// Returns zero on success and a negative mpv error code on failure.
    /// </summary>
    [DllImport(MpvLib, CallingConvention = CallingConvention.Cdecl)]
    public static extern int mpv_set_property_string(IntPtr mpv,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string name, [MarshalAs(UnmanagedType.LPUTF8Str)] string value);

    /// <summary>The text must be released with mpv_free.</summary>
    [DllImport(MpvLib, CallingConvention = CallingConvention.Cdecl)]
    public static extern IntPtr mpv_get_property_string(IntPtr mpv, [MarshalAs(UnmanagedType.LPUTF8Str)] string name);

    [DllImport(MpvLib, CallingConvention = CallingConvention.Cdecl)]
    public static extern void mpv_free(IntPtr data);

    /// <summary>The arguments are UTF-8 strings, and the list must end with a zero entry.</summary>
    [DllImport(MpvLib, CallingConvention = CallingConvention.Cdecl)]
    public static extern int mpv_command(IntPtr mpv, IntPtr[] args);

    /// <summary>
    /// mpv returns userData in every property-change event for this property, and format chooses
    /// how the value is delivered, using the Format constants above.
    /// </summary>
    [DllImport(MpvLib, CallingConvention = CallingConvention.Cdecl)]
    public static extern int mpv_observe_property(IntPtr mpv, ulong userData,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string name, int format);

    /// <summary>Returns a pointer to an mpv_event that stays valid until the next call.</summary>
    [DllImport(MpvLib, CallingConvention = CallingConvention.Cdecl)]
    public static extern IntPtr mpv_wait_event(IntPtr mpv, double timeout);

    /// <summary>
    /// Makes an mpv_wait_event call that is blocking on another thread return early.
    /// </summary>
    [DllImport(MpvLib, CallingConvention = CallingConvention.Cdecl)]
    public static extern void mpv_wakeup(IntPtr mpv);

    /// <summary>
    /// The parameter array must end with an entry whose Type is zero; the call returns a negative
    /// error code on failure.
    /// </summary>
    [DllImport(MpvLib, CallingConvention = CallingConvention.Cdecl)]
    public static extern int mpv_render_context_create(out IntPtr context, IntPtr mpv, RenderParam[] parameters);

    /// <summary>
    /// mpv calls the native function pointer callback from its own threads and passes data back to
    /// it, so the callback should only signal that a render is needed.
    /// </summary>
    [DllImport(MpvLib, CallingConvention = CallingConvention.Cdecl)]
    public static extern void mpv_render_context_set_update_callback(IntPtr context, IntPtr callback, IntPtr data);

    [DllImport(MpvLib, CallingConvention = CallingConvention.Cdecl)]
    public static extern ulong mpv_render_context_update(IntPtr context);

    /// <summary>
    /// Draws into the framebuffer described by an OpenGlFbo parameter; FlipY and BlockForTargetTime
    /// entries in the same zero-terminated array change how the frame is drawn.
    /// </summary>
    [DllImport(MpvLib, CallingConvention = CallingConvention.Cdecl)]
    public static extern int mpv_render_context_render(IntPtr context, RenderParam[] parameters);

    /// <summary>
    /// Tells mpv that a rendered frame was presented, which mpv uses for frame timing.
    /// </summary>
    [DllImport(MpvLib, CallingConvention = CallingConvention.Cdecl)]
    public static extern void mpv_render_context_report_swap(IntPtr context);

    /// <summary>
    /// Must run before mpv_terminate_destroy is called on the handle that owns the context.
    /// </summary>
    [DllImport(MpvLib, CallingConvention = CallingConvention.Cdecl)]
    public static extern void mpv_render_context_free(IntPtr context);

    /// <summary>
    /// The returned dictionary is consumed by IOServiceGetMatchingService, so the caller does not
    /// release it.
    /// </summary>
    [DllImport("/System/Library/Frameworks/IOKit.framework/IOKit", EntryPoint = "IOServiceMatching")]
    public static extern IntPtr IOServiceMatching([MarshalAs(UnmanagedType.LPUTF8Str)] string name);

    /// <summary>
    /// Passing 0 as mainPort selects the default port; a result of 0 means no service matched, and
    /// any nonzero result must be released with IOObjectRelease.
    /// </summary>
    [DllImport("/System/Library/Frameworks/IOKit.framework/IOKit", EntryPoint = "IOServiceGetMatchingService")]
    public static extern uint IOServiceGetMatchingService(uint mainPort, IntPtr matching);

    /// <summary>
    /// key is a CFString; the caller owns the returned CF object, which is zero when the property
    /// is missing.
    /// </summary>
    [DllImport("/System/Library/Frameworks/IOKit.framework/IOKit", EntryPoint = "IORegistryEntryCreateCFProperty")]
    public static extern IntPtr IORegistryEntryCreateCFProperty(uint entry, IntPtr key, IntPtr allocator, uint options);

    [DllImport("/System/Library/Frameworks/IOKit.framework/IOKit", EntryPoint = "IOObjectRelease")]
    public static extern int IOObjectRelease(uint obj);

    /// <summary>
    /// Field order and int sizes mirror mpv_opengl_fbo; an InternalFormat of 0 leaves the format
    /// unknown to mpv.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct OpenGlFbo
    {
        public int Fbo;
        public int W;
        public int H;
        public int InternalFormat;
    }

    /// <summary>
    /// Mirrors mpv_opengl_init_params: mpv calls GetProcAddress with Context and a function name to
    /// resolve OpenGL entry points.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct OpenGlInitParams
    {
        public IntPtr GetProcAddress;
        public IntPtr Context;
    }

    /// <summary>
    /// Mirrors mpv_render_param, where Data points at a value whose type depends on Type.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct RenderParam
    {
        public int Type;
        public IntPtr Data;
    }

    /// <summary>
    /// size works both ways: with a null value buffer the call writes the byte count it needs into
    /// size.
    /// </summary>
    [DllImport("/usr/lib/libSystem.dylib", EntryPoint = "sysctlbyname")]
    public static extern int sysctlbyname(
        [MarshalAs(UnmanagedType.LPUTF8Str)] string name,
        byte[] value, ref IntPtr size,
        IntPtr newValue, IntPtr newSize);

    /// <summary>
    /// A failed dlopen leaves the handle zero, so the next call tries to open it again; a missing
    /// symbol yields zero.
    /// </summary>
    public static IntPtr GlProc(string name)
    {
        if (openGlHandle == IntPtr.Zero)
            openGlHandle = dlopen(OpenGl, 1); // RTLD_LAZY
        return openGlHandle == IntPtr.Zero ? IntPtr.Zero : dlsym(openGlHandle, name);
    }

    public static string Sysctl(string name)
    {
        IntPtr size = IntPtr.Zero;
        // An unknown name, or a value of length zero, gives an empty string.
        if (sysctlbyname(name, null, ref size, IntPtr.Zero, IntPtr.Zero) != 0 || size == IntPtr.Zero)
            return "";
        var buffer = new byte[(int)size];
        // The second call fills the buffer; TrimEnd then removes any trailing NUL bytes before the
        // surrounding whitespace is trimmed.
        if (sysctlbyname(name, buffer, ref size, IntPtr.Zero, IntPtr.Zero) != 0)
            return "";
        return System.Text.Encoding.UTF8.GetString(buffer).TrimEnd('\0').Trim();
    }
}
