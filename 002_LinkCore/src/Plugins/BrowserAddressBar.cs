using System.ComponentModel;
using System.Diagnostics;

namespace Link.Core.Plugins;

/// <summary>Opens an address in a browser window of its own.</summary>
public static class BrowserAddressBar
{
    /// <summary>Starts <paramref name="exe"/> with <paramref name="url"/> in a new window; false when the browser cannot be started.</summary>
    public static bool OpenInNewWindow(string exe, string url)
    {
        try
        {
            using var p = Process.Start(new ProcessStartInfo(exe) { UseShellExecute = false, ArgumentList = { "--new-window", url } });
            return p is not null;
        }
        catch (Exception e) when (e is Win32Exception or InvalidOperationException) { return false; }
    }
}
