using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;
using System.Text.RegularExpressions;

namespace Link.Core.Logs;

/// <param name="Company">The first folder level under LocalLow (by default the company-name folder).</param>
public sealed record RecentUnityLog(string Company, string Product, string LogPath, string? ExeName)
{
    public string Name => Company + " - " + Product;
}

public static class AppLogs
{
    public static IReadOnlyList<RecentUnityLog> RecentUnity(string localLow, DateTime fromUtc)
    {
        List<RecentUnityLog> items = [];

        try
        {
            if (!Directory.Exists(localLow))
            {
                return items;
            }

            foreach (string company in Directory.EnumerateDirectories(localLow))
            {
                foreach (string product in SafeDirs(company))
                {
                    // The previous session's log is listed too, when it was written after fromUtc.
                    foreach (string name in new[] { "Player.log", "Player-prev.log" })
                    {
                        string file = Path.Combine(product, name);
                        try
                        {
                            // GetLastWriteTimeUtc can throw on locked or vanished files; such
                            // files are skipped instead of ending the scan.
                            if (!File.Exists(file) || File.GetLastWriteTimeUtc(file) < fromUtc)
                            {
                                continue;
                            }
                        }
                        catch
                        {
                            continue;
                        }

                        items.Add(new(
                            Path.GetFileName(company),
                            Path.GetFileName(product),
                            file,
                            ExeNameOf(file)));
                    }
                }
            }
        }
        catch
        {
            // A missing LocalLow or missing access rights count as empty.
        }

        return items;
    }

    private static IEnumerable<string> SafeDirs(string dir)
    {
        try
        {
            // ToList enumerates inside the try, so access errors in this directory are caught here
            // and one bad folder does not stop the scan.
            return Directory.EnumerateDirectories(dir).ToList();
        }
        catch
        {
            return Array.Empty<string>();
        }
    }

    /// <summary>
    /// Works the EXE name back from the `&lt;name&gt;_Data` folder path printed near the top of Player.log.
    /// The log is opened for shared reading, so it can be read while Unity itself still holds it.
    /// The first 5 lines are scanned and the first Data path found is taken.
    /// </summary>
    private static readonly Regex s_dataDir = new(@"[/\\]([^/\\]+)_Data[/\\]", RegexOptions.Compiled);

    internal static string? ExeNameOf(string playerLog)
    {
        try
        {
            using FileStream stream = new(
                playerLog, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            using StreamReader reader = new(stream);

            // The Data path appears near the top, so only the first 5 lines are read; shorter
            // files end early.
            for (int i = 0; i < 5; i++)
            {
                string? line = reader.ReadLine();
                if (line is null)
                {
                    break;
                }

                Match match = s_dataDir.Match(line);
                if (match.Success)
                {
                    // For example ".../Game_Data/..." gives "Game.exe".
                    return match.Groups[1].Value + ".exe";
                }
            }
        }
        catch
        {
            // The list is still shown when the name cannot be read.
        }

        return null;
    }

    /// <summary>
    /// The WebXR host's console log: the one under Link's data root (LinkPaths.LinkDataDir) when it exists,
    /// otherwise the path under %APPDATA%.
    /// </summary>
    public static string WebXrConsoleLog
    {
        get
        {
            string primary = Path.Combine(LinkPaths.LinkDataDir, "webxr-console.log");
            // The copy under the Link data root wins when both exist.
            if (File.Exists(primary))
            {
                return primary;
            }

            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "dorvivia-webxr-host", "webxr-console.log");
        }
    }

    /// <summary>
    /// The previous console log, pushed out by rotation.
    /// </summary>
    public static string WebXrConsolePrevious
    {
        get
        {
            // For example "webxr-console.log" becomes "webxr-console.prev.log" in the same folder.
            return Path.ChangeExtension(WebXrConsoleLog, ".prev.log");
        }
    }

    /// <summary>
    /// Returns the lines from the start time on, judged only by the time at the start of each line.
    /// Continuation lines without a time follow the decision for the line before them.
    /// </summary>
    public static IEnumerable<string> WebXrLinesSince(IEnumerable<string> lines, DateTime fromUtc)
    {
        bool keep = false;
        foreach (string line in lines)
        {
            int space = line.IndexOf(' ');
            // space > 0 skips lines that start with a space, so indented continuation lines never
            // reset the decision.
            if (space > 0 && DateTime.TryParse(
                    line[..space], CultureInfo.InvariantCulture,
                    DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
                    out DateTime stamp))
            {
                // Only lines with a parsable leading time change the decision. Continuation lines
                // follow the last stamped line, and lines before the first stamp are dropped
                // because keep starts false.
                keep = stamp >= fromUtc;
            }

            if (keep)
            {
                yield return line;
            }
        }
    }
}

/// <summary>
/// Listens for OutputDebugString output.
///
/// When no debugger is attached, OutputDebugString writes to the system-wide shared DBWIN_BUFFER.
/// This creates the named events and the mapping, maps the view read-only (FILE_MAP_READ)
/// and receives each message with the sender's PID.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class DebugOutputListener : IDisposable
{
    private const int BufferSize = 4096;
    private const int ErrorAlreadyExists = 183;
    private const uint PageReadWrite = 4;
    private const uint FileMapRead = 4;

    private readonly IntPtr _bufferReady;
    private readonly IntPtr _dataReady;
    private readonly IntPtr _mapping;
    private readonly IntPtr _view;
    private readonly Thread _thread;
    private volatile bool _stop;

    [DllImport("kernel32.dll", EntryPoint = "CreateEvent", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr CreateEvent(IntPtr attributes, bool manualReset, bool initialState, string name);

    [DllImport("kernel32.dll", EntryPoint = "CreateFileMapping", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr CreateFileMapping(IntPtr file, IntPtr attributes, uint protect, uint sizeHigh, uint sizeLow, string name);

    [DllImport("kernel32.dll", EntryPoint = "MapViewOfFile", SetLastError = true)]
    private static extern IntPtr MapViewOfFile(IntPtr mapping, uint access, uint offsetHigh, uint offsetLow, nuint bytes);

    [DllImport("kernel32.dll", EntryPoint = "UnmapViewOfFile")]
    private static extern bool UnmapViewOfFile(IntPtr view);

    [DllImport("kernel32.dll", EntryPoint = "SetEvent")]
    private static extern bool SetEvent(IntPtr handle);

    [DllImport("kernel32.dll", EntryPoint = "WaitForSingleObject")]
    private static extern uint WaitForSingleObject(IntPtr handle, uint milliseconds);

    [DllImport("kernel32.dll", EntryPoint = "CloseHandle")]
    private static extern bool CloseHandle(IntPtr handle);

    /// <summary>Raised once per message, with the sender's PID and the message.</summary>
    public event Action<int, string>? Received;

    public static DebugOutputListener? TryStart()
    {
        // Both events are auto-reset: one wait consumes one signal.
        IntPtr bufferReady = CreateEvent(IntPtr.Zero, false, false, "DBWIN_BUFFER_READY");
        if (bufferReady == IntPtr.Zero)
        {
            return null;
        }

        // CreateEvent still returns a handle when the event already exists, so only the last error
        // shows that another receiver holds the DBWIN protocol. Taking part would split messages
        // between the two, so the handle is released and nothing starts.
        if (Marshal.GetLastWin32Error() == ErrorAlreadyExists)
        {
            // Another receiver is already there, so leave it alone.
            CloseHandle(bufferReady);
            return null;
        }

        IntPtr dataReady = CreateEvent(IntPtr.Zero, false, false, "DBWIN_DATA_READY");
        IntPtr mapping = CreateFileMapping(
            new IntPtr(-1), IntPtr.Zero, PageReadWrite, 0, BufferSize, "DBWIN_BUFFER");
        // The mapping is created read-write for the writers, but this side maps it read-only.
        IntPtr view = mapping == IntPtr.Zero
            ? IntPtr.Zero
            : MapViewOfFile(mapping, FileMapRead, 0, 0, BufferSize);

        if (dataReady == IntPtr.Zero || view == IntPtr.Zero)
        {
            if (view != IntPtr.Zero) UnmapViewOfFile(view);
            if (mapping != IntPtr.Zero) CloseHandle(mapping);
            if (dataReady != IntPtr.Zero) CloseHandle(dataReady);
            CloseHandle(bufferReady);
            return null;
        }

        DebugOutputListener listener = new(bufferReady, dataReady, mapping, view);
        listener._thread.Start();
        return listener;
    }

    private DebugOutputListener(IntPtr bufferReady, IntPtr dataReady, IntPtr mapping, IntPtr view)
    {
        _bufferReady = bufferReady;
        _dataReady = dataReady;
        _mapping = mapping;
        _view = view;
        _thread = new Thread(Loop) { IsBackground = true, Name = "debug-output" };
    }

    private void Loop()
    {
        // The shared block is a 4-byte PID followed by the text, so 4096 - 4 = 4092 bytes of
        // message.
        byte[] buffer = new byte[BufferSize - 4];
        while (!_stop)
        {
            // Writers wait on DBWIN_BUFFER_READY before filling the shared buffer. It has to be
            // signalled before every wait, or no further message arrives.
            SetEvent(_bufferReady);                 // signal that the next message may be written
            // 0 is WAIT_OBJECT_0. The 500 ms timeout lets the loop see _stop again, and _stop is
            // checked after a wake too, because Dispose signals _dataReady only to end the loop.
            if (WaitForSingleObject(_dataReady, 500) != 0 || _stop)
            {
                continue;                            // timeout: nothing arrived, which is fine
            }

            int pid = Marshal.ReadInt32(_view);
            Marshal.Copy(_view + 4, buffer, 0, buffer.Length);
            // If there is no NUL, the whole 4092 bytes are decoded.
            int nul = Array.IndexOf(buffer, (byte)0);   // up to the NUL
            string message = Encoding.UTF8.GetString(buffer, 0, nul < 0 ? buffer.Length : nul);

            try
            {
                // A failing handler must not end the receive thread.
                Received?.Invoke(pid, message);
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Lets callers pass an int size to the nuint native signature.
    /// </summary>
    private static IntPtr MapViewOfFile(IntPtr mapping, uint access, uint offsetHigh, uint offsetLow, int bytes) =>
        MapViewOfFile(mapping, access, offsetHigh, offsetLow, (nuint)bytes);

    /// <summary>
    /// Splits one message into lines and returns only those starting with a log-level prefix or containing [RENDER_LOG].
    /// ANSI colour codes are removed.
    /// </summary>
    private static readonly Regex s_runtimeLine = new(
        @"^\s*(TRACE|DEBUG|INFO|WARN|ERROR) \[|\[RENDER_LOG\]",
        RegexOptions.Compiled);

    private static readonly Regex s_ansi = new(@"\x1b\[[0-9;]*m", RegexOptions.Compiled);

    public static IEnumerable<string> RuntimeLines(string message)
    {
        foreach (string raw in message.Split('\n'))
        {
            // CR is trimmed so CRLF messages split on LF still match; colour codes are stripped
            // before matching so a coloured level prefix still counts.
            string line = s_ansi.Replace(raw.TrimEnd('\r'), "");
            // Lines that are empty after stripping are never returned.
            if (line.Length > 0 && s_runtimeLine.IsMatch(line))
            {
                yield return line;
            }
        }
    }

    public void Dispose()
    {
        _stop = true;
        // Waking the thread lets it leave at once instead of after up to 500 ms. The Join comes
        // before unmapping so the thread does not read a view that is already gone.
        SetEvent(_dataReady);
        _thread.Join(1000);
        UnmapViewOfFile(_view);
        CloseHandle(_mapping);
        CloseHandle(_dataReady);
        CloseHandle(_bufferReady);
    }
}
