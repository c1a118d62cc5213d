namespace Sybelor;

internal static class Shell
{
    public static void Start(string program, params string[] args)
    {
        // Environment edits below require shell execution off.
        var info = new System.Diagnostics.ProcessStartInfo(program) { UseShellExecute = false };
        // Each argument becomes one argv entry, so spaces or quotes need no escaping.
        foreach (var a in args) info.ArgumentList.Add(a);

        // The bundled app points library, toolkit and runtime lookups at its
        // own files. Child programs must not inherit those paths; drop them so
        // each program finds the distro's own libraries, modules and data.
        foreach (string v in new[] {
            "LD_LIBRARY_PATH", "GIO_EXTRA_MODULES", "GIO_MODULE_DIR",
            "GDK_PIXBUF_MODULE_FILE", "GTK_PATH", "GTK_EXE_PREFIX",
            "GTK_DATA_PREFIX", "GST_PLUGIN_SYSTEM_PATH_1_0", "GST_PLUGIN_PATH_1_0",
            "GST_PLUGIN_SCANNER_1_0", "GST_REGISTRY_1_0", "GSETTINGS_SCHEMA_DIR",
            "SYBELOR_INSTALLED", "DOTNET_ROOT" })
            info.Environment.Remove(v);

        // Restore the system's original XDG data dirs, saved by the launcher.
        string? xdg = System.Environment.GetEnvironmentVariable("SYBELOR_SYSTEM_XDG_DATA_DIRS");
        // When unset, the inherited XDG_DATA_DIRS is kept.
        if (xdg != null) info.Environment["XDG_DATA_DIRS"] = xdg;

        // Disposing frees only the handle; the child keeps running unawaited.
        System.Diagnostics.Process.Start(info)?.Dispose();
    }
}
