namespace Sybelor;

internal static class WindowsProgram
{
    // WebView2 and the WinForms controls need a single-threaded apartment.
    [STAThread]
    private static void Main()
    {
        ApplicationConfiguration.Initialize();
        Application.Run(new MainForm());
    }
}
