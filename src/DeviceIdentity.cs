/*
 * Derives an opaque device identifier, plus a display model name and an OS release string. Get
 * tries firmware first. FirmwareMaterial walks the raw SMBIOS buffer, ReadUuid and ReadString pull
 * out fields, and Clean with IsPlaceholder normalise and filter them. The joined fields are salted
 * and hashed. The "win-" or "winm-" prefix records which source was used. No state is kept, so
 * each call reads firmware and registry again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace Sybelor;

// Stable device identity: a SHA-256 over raw SMBIOS data (Type 1 UUID and serial string, Type 2
// baseboard serial) read via GetSystemFirmwareTable('RSMB'), with placeholder values filtered out.
// If no usable firmware data exists, the registry MachineGuid is hashed instead.
// Model comes from the BIOS registry key; release comes from Environment.OSVersion, build >= 22000 => "11".
internal static class DeviceIdentity
{
    public static string Get()
    {
        string raw = "";
        // Any exception from the native call or the parsing drops through to the registry fallback
        // instead of propagating.
        try { raw = FirmwareMaterial(); } catch (System.Exception) { }
        if (raw.Length > 0)
            return "win-" + Hash("sybelor-win:" + raw);
        string machineGuid = MachineGuid();
        if (machineGuid.Length > 0)
            return "winm-" + Hash("sybelor-win:" + machineGuid);
        // An empty result means no identity could be derived.
        return "";
    }

    public static string Model()
    {
        using var bios = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\BIOS");
        var mfr = bios?.GetValue("SystemManufacturer") as string ?? "";
        var product = bios?.GetValue("SystemProductName") as string ?? "";
        var combined = (mfr + " " + product).Trim();
        // With one placeholder and one empty value, such as an empty manufacturer and "To Be
        // Filled By O.E.M.", the combined text cleans to TOBEFILLEDBYOEM and "Windows PC" is
        // returned.
        return combined.Length > 0 && !IsPlaceholder(combined) ? combined : "Windows PC";
    }

    public static string Release()
    {
        var version = System.Environment.OSVersion.Version;
        // Windows 11 still reports major version 10, so the build decides: 10.0.22631 gives "11
        // build 22631 x64" and 10.0.19045 gives "10 build 19045 x64".
        var baseName = version.Build >= 22000 ? "11" : version.Major.ToString();
        return baseName + " build " + version.Build + " " + RuntimeInformation.OSArchitecture.ToString().ToLowerInvariant();
    }

    private static string Hash(string text)
    {
        // The 64 hex characters of the digest are cut to the first 40.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant()[..40];
    }

    private static string MachineGuid()
    {
        // The 64-bit view is opened explicitly so a 32-bit process is not redirected to the
        // WOW6432Node copy of SOFTWARE.
        using var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        using var k = hklm.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
        return k?.GetValue("MachineGuid") as string ?? "";
    }

    // RSMB enumeration: Type 1 bytes 8..24 = system UUID, Type 1 string at offset 7 = system serial,
    // Type 2 string at offset 7 = baseboard serial. Placeholder values are rejected.
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern uint GetSystemFirmwareTable(uint provider, uint id, byte[]? buffer, uint size);
    private const uint RSMB = 0x52534D42;

    private static readonly string[] Placeholders =
    [
        "NONE", "NOTAPPLICABLE", "NA", "DEFAULTSTRING", "TOBEFILLEDBYOEM", "TOBEFILLEDBYOEMTOBEFILLEDBYOEM",
        "SYSTEMSERIALNUMBER", "SERIALNUMBER", "BASEBOARDSERIALNUMBER", "CHASSISSERIALNUMBER",
        "UNKNOWN", "INVALID", "NOTSPECIFIED", "OEM", "0123456789", "123456789", "1234567890", "XXXXXXXXXX"
    ];
    private static readonly string[] PlaceholderUuids =
    [
        "03000200-0400-0500-0006-000700080009",
        "12345678-1234-5678-90AB-CDDEEFAABBCC",
        "00020003-0004-0005-0006-000700080009",
    ];

    private static string FirmwareMaterial()
    {
        // The first call, with a null buffer, only reports the required size.
        var size = GetSystemFirmwareTable(RSMB, 0, null, 0);
        if (size == 0) return "";
        var bytes = new byte[(int)size];
        if (GetSystemFirmwareTable(RSMB, 0, bytes, size) != size) return "";
        string uuid = "", product = "", baseboard = "";
        // An 8-byte header precedes the structures, and its bytes 4..7 hold the table length. The
        // end is clamped to the buffer so an oversized length cannot read past it.
        int o = 8, end = Math.Min(bytes.Length, 8 + (int)System.BitConverter.ToUInt32(bytes, 4));
        while (o + 4 <= end)
        {
            byte type = bytes[o], len = bytes[o + 1];
            if (type == 127 || len < 4) break; // end-of-table / malformed
            int strings = o + len;
            // These length checks keep the string index at offset 7 and the UUID bytes 8..23
            // inside the formatted area. A later structure of the same type overwrites earlier
            // values.
            if (type == 1 && len >= 25)
            {
                uuid = ReadUuid(bytes, o + 8);
                product = ReadString(bytes, strings, end, bytes[o + 7]);
            }
            else if (type == 2 && len >= 8)
            {
                baseboard = ReadString(bytes, strings, end, bytes[o + 7]);
            }
            int p = strings; // skip the structure's string-set (double-NUL terminated)
            while (p + 1 < end && (bytes[p] != 0 || bytes[p + 1] != 0)) p++;
            // p stops on the first of the two NULs, so o moves past both. If no terminator exists,
            // p stops at end-1 and o exceeds end, which ends the loop.
            o = p + 2;
        }
        var parts = new List<string>();
        if (uuid.Length > 0) parts.Add("u=" + uuid);
        if (!IsPlaceholder(product)) parts.Add("s=" + Clean(product));
        if (!IsPlaceholder(baseboard)) parts.Add("b=" + Clean(baseboard));
        // The fixed u, s, b order keeps the string, and so the hash, the same for the same
        // hardware.
        return string.Join("|", parts);
    }

    private static string ReadUuid(byte[] t, int at)
    {
        var s = t.AsSpan(at, 16);
        bool allSame = true;
        for (int i = 1; i < 16; i++) allSame &= s[i] == s[0];
        if (allSame) return ""; // all bytes equal, e.g. all-zero or all-FF
        // The Guid span constructor reads the first three fields little-endian, which is how
        // SMBIOS stores the UUID.
        var g = new System.Guid(s).ToString().ToUpperInvariant();
        return PlaceholderUuids.Contains(g) ? "" : g;
    }

    // `number` is 1-based; 0 = not set. Strings live between `start` and `end`.
    private static string ReadString(byte[] t, int start, int end, int number)
    {
        if (number == 0) return "";
        int p = start, n = 1;
        while (p < end)
        {
            // The search for the NUL terminator is bounded by end.
            int e = System.Array.IndexOf(t, (byte)0, p, end - p);
            if (e < 0) return "";
            // For example, with number 2 and the bytes "AB\0CD\0\0", the first pass skips "AB" and
            // the second returns "CD".
            if (n == number) return Encoding.ASCII.GetString(t, p, e - p);
            if (e == p) return ""; // empty string (immediate NUL) = not present
            p = e + 1;
            n++;
        }
        return "";
    }

    private static string Clean(string s)
    {
        var sb = new StringBuilder();
        var up = s.ToUpperInvariant();
        foreach (var ch in up)
            if (char.IsAsciiLetterOrDigit(ch)) sb.Append(ch);
        return sb.ToString();
    }

    private static bool IsPlaceholder(string s)
    {
        var c = Clean(s);
        // Cleaned text shorter than 4 characters, a listed value, or a single repeated character
        // such as "00000000" counts as a placeholder. An empty string is therefore always a
        // placeholder.
        return c.Length < 4 || Placeholders.Contains(c) || c.Distinct().Count() == 1;
    }
}
