using System.Windows.Forms;
using Link.Windows;
using Link.Core;

/// <summary>
/// Must run before any window or control is created, because these process-wide defaults are fixed
/// once the first window exists.
/// </summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        // net48 has no SetHighDpiMode; SetProcessDPIAware makes the process system-DPI aware on Windows.
        if (Environment.OSVersion.Platform == PlatformID.Win32NT) SetProcessDPIAware();
    }

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    static extern bool SetProcessDPIAware();
}
