using AppKit;

namespace Sybelor;

internal static class MacProgram
{
    private static void Main()
    {
        NSApplication.Init();
        // A second launch on the same data folder brings the running window forward and ends.
        if (!SingleInstance.Claim())
        {
            SingleInstance.ShowFirst();
            return;
        }
        NSApplication.SharedApplication.Delegate = new AppDelegate();
        NSApplication.SharedApplication.Run();
    }
}
