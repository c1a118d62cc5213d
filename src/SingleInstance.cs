/*
 * Claim holds an exclusive lock file in the data folder and writes this process id beside it, and
 * a false result means another instance holds the lock. ShowFirst then reaches that instance in
 * two ways: by activating the recorded process id and by posting a distributed notification that
 * the running instance receives through ListenForShow. The notification name includes a hash of
 * the data folder, so instances that use different folders ignore each other.
 */
using System.Security.Cryptography;
using System.Text;
using AppKit;
using Foundation;

namespace Sybelor;

// Keeps one running instance per data folder: a later launch activates
// the running one and asks it to show itself.
internal static class SingleInstance
{
    /// <summary>
    /// Stays open for the life of the process, and the lock lasts only while this stream is open.
    /// </summary>
    private static FileStream held;

    public static string DataFolder { get; } = FindDataFolder();

    private static string FindDataFolder()
    {
        string custom = Environment.GetEnvironmentVariable("SYBELOR_DATA_DIR");
        // An unset or blank variable selects the user's Application Support folder; a relative
        // custom path is resolved against the current directory.
        if (string.IsNullOrWhiteSpace(custom))
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                "Library", "Application Support", "SYBELOR");
        return Path.GetFullPath(custom);
    }

    private static string Tag
    {
        get
        {
            byte[] folderHash = SHA256.HashData(Encoding.UTF8.GetBytes(DataFolder));
            // Twelve lowercase hex digits from the SHA-256 of the folder path, so the same path
            // always gives the same tag.
            return Convert.ToHexString(folderHash)[..12].ToLowerInvariant();
        }
    }
    private static string ShowNotice => "com.sybelor.app.show." + Tag;
    private static string PidFile => Path.Combine(DataFolder, "instance.pid");

    public static bool TestProfile =>
        !string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("SYBELOR_DATA_DIR"));

    public static bool Claim()
    {
        try
        {
            Directory.CreateDirectory(DataFolder);
            // OpenOrCreate works whether or not an earlier run left the file behind; the exclusive
            // share mode is what makes a second open fail.
            held = new FileStream(
                Path.Combine(DataFolder, "instance.lock"),
                FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        }
        catch (IOException)
        {
            // Another instance already holds the lock.
            return false;
        }
        catch (UnauthorizedAccessException)
        {
            // An unwritable data directory must not prevent the launch.
            return true;
        }
        // If the PID cannot be written, ShowFirst loses only its activation step, and the
        // notification still reaches the running instance.
        try { File.WriteAllText(PidFile, Environment.ProcessId.ToString()); }
        catch (IOException) { }
        return true;
    }

    public static void ShowFirst()
    {
        try
        {
            // A missing PID file throws FileNotFoundException, a kind of IOException, and is
            // ignored; a PID with no running app is skipped by the null check.
            if (int.TryParse(File.ReadAllText(PidFile).Trim(), out int pid))
                NSRunningApplication.GetRunningApplication(pid)?.Activate(NSApplicationActivationOptions.ActivateAllWindows);
        }
        catch (IOException) { }
        // The final true asks for immediate delivery.
        NSDistributedNotificationCenter.DefaultCenter.PostNotificationName(
            ShowNotice, null, null, true);
    }

    public static void ListenForShow(Action show) =>
        NSDistributedNotificationCenter.DefaultCenter.AddObserver(
            new NSString(ShowNotice), _ => show());
}
