/*
 * Sets process-wide WinForms defaults: visual styles, GDI text rendering and per-monitor DPI
 * awareness.
 */
using System.Windows.Forms;

internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.SetHighDpiMode(HighDpiMode.PerMonitorV2);
    }
}
