using System.Globalization;
using System.Text;

namespace Link.Core.Logs;

/// <summary>The hub's own app log: one timestamped, categorized line per entry, rolled over to a .prev.log past <see cref="MaxBytes"/>.</summary>
public static class HubLog {
    public static string Path => PathOverride ?? LinkPaths.LinkLog;

    /// <summary>
    /// Redirects <see cref="Path"/>; a test-only seam.
    /// </summary>
    internal static string? PathOverride { get; set; }

    /// <summary>
    /// Built from Path, so a PathOverride rolls over beside itself and leaves the real log's
    /// .prev.log alone.
    /// </summary>
    public static string PreviousPath => System.IO.Path.ChangeExtension(Path, ".prev.log");

    /// <summary>
    /// 4 MB; the check runs before each append, so the file can end slightly past this before it
    /// rolls.
    /// </summary>
    public const long MaxBytes = 4L << 20;
    static readonly object s_gate = new();

    public static void Write(string category, string message) {
        // Newlines inside the message become spaces, keeping each entry on one line for
        // LinesSince.
        var line = $"{DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture)} [{category}] {message.Replace('\n', ' ')}\n";
        // The gate keeps the size check, the rollover and the append from interleaving between
        // threads.
        lock (s_gate) {
            try {
                Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Path)!);
                if (File.Exists(Path) && new FileInfo(Path).Length > MaxBytes)
                    File.Move(Path, PreviousPath, true);
                File.AppendAllText(Path, line, new UTF8Encoding(false));
            } catch { /* Logging an app's own behavior is strictly best effort. */ }
        }
    }

    /// <summary>
    /// The lines from the first entry stamped at or after <paramref name="fromLocal"/> onward; lines without a timestamp follow the entry
    /// before them.
    /// </summary>
    public static IEnumerable<string> LinesSince(IEnumerable<string> lines, DateTime fromLocal) {
        bool keep = false;
        foreach (var line in lines) {
            // A stamped line resets keep, so an entry earlier than fromLocal that comes after a
            // later one is dropped again.
            if (line.Length >= 23
             && DateTime.TryParseExact(line[..23], "yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeLocal, out var t))
                keep = t >= fromLocal;
            // Lines before the first stamped entry are never kept.
            if (keep) // A continuation line belongs with the entry it continues.
                yield return line;
        }
    }
}

/// <summary>
/// Sorts log lines into noise, errors, warnings, signal lines and the rest.
/// </summary>
public static class LogLines {
    public const string StateLogMarker = "[STATE_LOG]";
    // The level tags are matched with their surrounding spacing and bracket, which keeps an ordinary message that merely contains the word
    // from being taken for a level.
    public static LogLineKind Classify(string line) {
        if (string.IsNullOrWhiteSpace(line))
            return LogLineKind.Noise;

        // Lines without a level tag that start with these known chatter prefixes are noise.
        if (!line.Contains(" INFO [", StringComparison.Ordinal) && !line.Contains("WARN [", StringComparison.Ordinal) && !line.Contains("ERROR [", StringComparison.Ordinal)) {
            if (line.StartsWith("[LOG_TAG_HAND]", StringComparison.Ordinal) || line.StartsWith("tm", StringComparison.Ordinal) || line.StartsWith(", fx", StringComparison.Ordinal))
                return LogLineKind.Noise;
        }
        // Perf lines are noise even when they carry an ERROR or WARN tag, as this check runs
        // before the level checks.
        if (line.Contains("] DorviviaPerf:", StringComparison.Ordinal))
            return LogLineKind.Noise;
        // Errors are tested before warnings, so a line with both counts as an error.
        if (line.Contains("ERROR [", StringComparison.Ordinal) || line.Contains("💀", StringComparison.Ordinal) || line.Contains("[E][", StringComparison.Ordinal))
            return LogLineKind.Error;
        if (line.Contains("WARN [", StringComparison.Ordinal) || line.Contains("⚠️", StringComparison.Ordinal))
            return LogLineKind.Warn;
        if (SignalRx.IsMatch(line))
            return LogLineKind.Signal;
        return LogLineKind.Normal;
    }

    static readonly System.Text.RegularExpressions.Regex SignalRx = new(
        @"\[STATE_LOG\]|client_connected|client_disconnected|application_name:|wish arbitration|native session|DORVIVIA notice|POSE_HEALTH|first pose|\] attached:|\] detached|device \S+ gone|appeared .* attaching|-service start|Server exiting|shutting down|stop requested",
        System.Text.RegularExpressions.RegexOptions.Compiled);
}
