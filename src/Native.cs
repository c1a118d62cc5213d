using System.Runtime.InteropServices;

namespace Sybelor;

// P/Invoke declarations for the files that talk to the OS and to libmpv
// directly: OpenGL calls, dlopen/dlsym, IOKit registry reads, and sysctl.
internal static class Native
{
    public const string MpvLib = "libmpv";

    private const string OpenGl = "/System/Library/Frameworks/OpenGL.framework/OpenGL";
    private static IntPtr openGlHandle;

    /// <summary>
    /// Standard OpenGL enum values, passed straight to the GL calls below.
    /// </summary>
    public const uint GlFramebufferBinding = 0x8CA6;
    public const uint GlColorBufferBit = 0x4000;
    public const uint GlRgba = 0x1908;
    public const uint GlUnsignedByte = 0x1401;

    /// <summary>
    /// These must match libmpv's render parameter type numbering. mpv reads a RenderParam array
    /// until an entry with Type 0, so every array passed in must end with one.
    /// </summary>
    public const int RenderApiType = 1;
    public const int RenderInitParams = 2;
    public const int RenderFbo = 3;
    public const int RenderFlipY = 4;
    public const int RenderBlockForTargetTime = 12;

    public const ulong RenderUpdateFrame = 1;

    [DllImport("/usr/lib/libSystem.dylib", EntryPoint = "dlopen")]
    public static extern IntPtr dlopen([MarshalAs(UnmanagedType.LPUTF8Str)] string path, int mode);

    [DllImport("/usr/lib/libSystem.dylib", EntryPoint = "dlsym")]
    public static extern IntPtr dlsym(IntPtr handle, [MarshalAs(UnmanagedType.LPUTF8Str)] string name);

    [DllImport("/System/Library/Frameworks/OpenGL.framework/OpenGL", EntryPoint = "glGetIntegerv")]
    public static extern void glGetIntegerv(uint name, out int value);

    [DllImport("/System/Library/Frameworks/OpenGL.framework/OpenGL", EntryPoint = "glClearColor")]
    public static extern void glClearColor(float r, float g, float b, float a);

    [DllImport("/System/Library/Frameworks/OpenGL.framework/OpenGL", EntryPoint = "glClear")]
    public static extern void glClear(uint mask);

    [DllImport("/System/Library/Frameworks/OpenGL.framework/OpenGL", EntryPoint = "glViewport")]
    public static extern void glViewport(int x, int y, int w, int h);

    [DllImport("/System/Library/Frameworks/OpenGL.framework/OpenGL", EntryPoint = "glReadPixels")]
    public static extern void glReadPixels(int x, int y, int w, int h, uint format, uint type, IntPtr data);

    [DllImport(MpvLib, CallingConvention = CallingConvention.Cdecl)]
    public static extern int mpv_render_context_create(out IntPtr context, IntPtr mpv, RenderParam[] parameters);

    [DllImport(MpvLib, CallingConvention = CallingConvention.Cdecl)]
    public static extern void mpv_render_context_set_update_callback(IntPtr context, IntPtr callback, IntPtr data);

    [DllImport(MpvLib, CallingConvention = CallingConvention.Cdecl)]
    public static extern ulong mpv_render_context_update(IntPtr context);

    [DllImport(MpvLib, CallingConvention = CallingConvention.Cdecl)]
    public static extern int mpv_render_context_render(IntPtr context, RenderParam[] parameters);

    [DllImport(MpvLib, CallingConvention = CallingConvention.Cdecl)]
    public static extern void mpv_render_context_report_swap(IntPtr context);

    [DllImport(MpvLib, CallingConvention = CallingConvention.Cdecl)]
    public static extern void mpv_render_context_free(IntPtr context);

    [DllImport("/System/Library/Frameworks/IOKit.framework/IOKit", EntryPoint = "IOServiceMatching")]
    public static extern IntPtr IOServiceMatching([MarshalAs(UnmanagedType.LPUTF8Str)] string name);

    [DllImport("/System/Library/Frameworks/IOKit.framework/IOKit", EntryPoint = "IOServiceGetMatchingService")]
    public static extern uint IOServiceGetMatchingService(uint mainPort, IntPtr matching);

    [DllImport("/System/Library/Frameworks/IOKit.framework/IOKit", EntryPoint = "IORegistryEntryCreateCFProperty")]
    public static extern IntPtr IORegistryEntryCreateCFProperty(uint entry, IntPtr key, IntPtr allocator, uint options);

    [DllImport("/System/Library/Frameworks/IOKit.framework/IOKit", EntryPoint = "IOObjectRelease")]
    public static extern int IOObjectRelease(uint obj);

    /// <summary>
    /// Field order and sizes must match the libmpv C structs exactly, because they are passed by
    /// pointer.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct OpenGlFbo
    {
        public int Fbo;
        public int W;
        public int H;
        public int InternalFormat;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct OpenGlInitParams
    {
        public IntPtr GetProcAddress;
        public IntPtr Context;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct RenderParam
    {
        public int Type;
        public IntPtr Data;
    }

    [DllImport("/usr/lib/libSystem.dylib", EntryPoint = "sysctlbyname")]
    public static extern int sysctlbyname(
        [MarshalAs(UnmanagedType.LPUTF8Str)] string name,
        byte[] value, ref IntPtr size,
        IntPtr newValue, IntPtr newSize);

    public static IntPtr GlProc(string name)
    {
        // The handle is cached after the first success. If dlopen fails, every call retries and
        // returns Zero, which mpv treats as a missing function.
        if (openGlHandle == IntPtr.Zero)
            openGlHandle = dlopen(OpenGl, 1); // RTLD_LAZY
        return openGlHandle == IntPtr.Zero ? IntPtr.Zero : dlsym(openGlHandle, name);
    }

    public static string Sysctl(string name)
    {
        IntPtr size = IntPtr.Zero;
        // This is a two-call pattern: the first call with a null buffer only reports the needed
        // size. Failure or a zero size yields "".
        if (sysctlbyname(name, null, ref size, IntPtr.Zero, IntPtr.Zero) != 0 || size == IntPtr.Zero)
            return "";
        var buffer = new byte[(int)size];
        if (sysctlbyname(name, buffer, ref size, IntPtr.Zero, IntPtr.Zero) != 0)
            return "";
        // sysctl strings end in a NUL terminator, which is stripped here.
        return System.Text.Encoding.UTF8.GetString(buffer).TrimEnd('\0').Trim();
    }
}
