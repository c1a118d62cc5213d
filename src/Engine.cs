using Foundation;
using System.Security.Cryptography;

namespace Sybelor;

// Which playback engine owns this stream. An explicit preference wins;
// otherwise streams that already failed under AVPlayer go to mpv, and
// AVPlayer takes the container formats it handles natively.
internal static class EngineChoice {
    private const string FailedKey = "player.avFailed";

    public static bool UseApple(string url, string preference) {
        if (preference == "apple") {
            return true;
        }
        // A recorded failure overrides the extension. Any preference other than "apple" or "mpv"
        // falls through to the extension test.
        if (preference == "mpv" || FailedBefore(url)) {
            return false;
        }
        string extension = Path.GetExtension(Uri.TryCreate(url, UriKind.Absolute, out Uri? parsed) ? parsed.AbsolutePath : url)
            .TrimStart('.')
            .ToLowerInvariant();
        return extension is "m3u8" or "m3u" or "mp4" or "m4v" or "mov";
    }

    // The cache keys on host and path only, so query strings that differ
    // between otherwise identical URLs map to the same entry.
    private static string Key(string url) {
        string basis = Uri.TryCreate(url, UriKind.Absolute, out Uri? parsed)
            ? parsed.Host + parsed.AbsolutePath
            : url;
        // The key is the first 16 hex characters, 8 bytes, of a SHA-256 over host plus path, or
        // over the raw string when it isn't an absolute URL.
        return Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(basis)))[..16];
    }

    private static string[] Failed =>
        NSUserDefaults.StandardUserDefaults.StringArrayForKey(FailedKey) ?? Array.Empty<string>();

    private static bool FailedBefore(string url) => Failed.Contains(Key(url));

    public static void RememberFailure(string url) {
        string key = Key(url);
        string[] existing = Failed;
        if (existing.Contains(key)) {
            return;
        }
        // Bounded, oldest falls off: this is a cache, not a history.
        string[] updated = new[] { key }.Concat(existing).Take(500).ToArray();
        NSUserDefaults.StandardUserDefaults.SetValueForKey(
            NSArray.FromStrings(updated),
            new NSString(FailedKey));
    }
}

internal static class DeviceIdentity {
    // Hardware UUID (IOPlatformUUID), salted and hashed so the raw value
    // never leaves the machine.
    public static string Get() {
        string uuid = PlatformUuid();
        if (uuid.Length > 0) {
            // Uppercasing makes both spellings of a UUID give the same id.
            return "mac-" + Hash("sybelor-mac:u=" + uuid.ToUpperInvariant());
        }

        // Fallback: kern.uuid, prefixed to keep it apart from hardware-based ids.
        string kern = Native.Sysctl("kern.uuid");
        // Empty when neither source yields a value.
        return kern.Length == 0 ? "" : "macm-" + Hash("sybelor-mac:" + kern.ToUpperInvariant());
    }

    public static string Model() {
        string model = Native.Sysctl("hw.model");
        return model.Length == 0 ? "Mac" : "Apple " + model;
    }

    public static string Release() {
        NSOperatingSystemVersion v = NSProcessInfo.ProcessInfo.OperatingSystemVersion;
        string arch = System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture == System.Runtime.InteropServices.Architecture.Arm64 ? "arm64" : "x64";
        // Under Rosetta the process says x64 while the hardware is ARM.
        if (arch == "x64" && IsTranslated()) {
            arch = "x64 (Rosetta)";
        }
        return $"{v.Major}.{v.Minor}.{v.PatchVersion} {arch}";
    }

    private static bool IsTranslated() {
        nint size = 4;
        var buf = new byte[4];
        // A failed call counts as not translated.
        return Native.sysctlbyname("sysctl.proc_translated", buf, ref size, IntPtr.Zero, IntPtr.Zero) == 0
            && BitConverter.ToInt32(buf) == 1;
    }

    private static string PlatformUuid() {
        uint entry = 0;
        try {
            entry = Native.IOServiceGetMatchingService(0, Native.IOServiceMatching("IOPlatformExpertDevice"));
            if (entry == 0) {
                return "";
            }
            using var key = new CoreFoundation.CFString("IOPlatformUUID");
            nint prop = Native.IORegistryEntryCreateCFProperty(entry, key.Handle, IntPtr.Zero, 0);
            // The property comes from a Create call, so passing true releases it once it is
            // converted.
            return prop == IntPtr.Zero ? "" : CoreFoundation.CFString.FromHandle(prop, true) ?? "";
        } catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException) {
            return "";
        } finally {
            if (entry != 0) {
                Native.IOObjectRelease(entry);
            }
        }
    }

    private static string Hash(string text) {
        return Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(text)))
            .ToLowerInvariant()[..40];
    }
}
