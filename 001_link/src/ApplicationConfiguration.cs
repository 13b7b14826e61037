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
        Application.SetHighDpiMode(HighDpiMode.SystemAware);
    }
}
