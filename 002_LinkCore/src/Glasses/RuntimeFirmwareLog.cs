using System.IO;
using System.Text.RegularExpressions;
using Link.Core.Logs;

namespace Link.Core.Glasses;

/// <summary>
/// One firmware version the service reported for a pair, and what that pair calls itself.
/// </summary>
/// <param name="Pid">The USB product id both readings are about.</param>
/// <param name="Version">The firmware version, as the device reported it to the SDK.</param>
/// <param name="ProductId">The id the device is sold under, from the product note beside the reading.</param>
/// <param name="ProductCode">The code the device is sold under.</param>
/// <param name="ReadAt">When the reading was taken (local time).</param>
public sealed record FirmwareReading(int Pid, string Version, int? ProductId, string? ProductCode, DateTime? ReadAt);

/// <summary>
/// What the service reported firmware is, per attached pair, from the most recent reading of the pair.
///
/// The service reads every attached pair's firmware when it starts and logs it. That line is the
/// best information on the machine about what a pair is running: it is the device's word, and it
/// needs no tool and no cable of its own to take.
///
/// What this deliberately does NOT do is connect to a pair. The firmware update in the SDK writes a
/// new image to the device and restarts it; knowing what a pair runs must never be that.
/// </summary>
public sealed class RuntimeFirmwareLog
{
    // ---- patterns --------------------------------------------------------------------------
    //
    // These read the device SDK's own log lines, so they are written to that log's wording.

    private static readonly Regex s_firmware = new(
        @"\[glasses_sdk\] pid=0x(?<pid>[0-9A-Fa-f]{1,4}) firmware ""(?<ver>[^""]*)"" \(rc=(?<rc>-?\d+)\)",
        RegexOptions.Compiled);

    /// <summary>
    /// A product note only matches when a double quote follows the code, and the code runs up to
    /// the first whitespace.
    /// </summary>
    private static readonly Regex s_product = new(
        @"glasses: pid=0x(?<pid>[0-9A-Fa-f]{1,4}) id=(?<id>\d+) (?<code>\S+) """,
        RegexOptions.Compiled);

    /// <summary>
    /// Anchored at the line start; the time has no zone and is read as local time by the caller.
    /// </summary>
    private static readonly Regex s_start = new(
        @"^===== \S+-service start (?<t>\d{4}-\d{2}-\d{2} \d{2}:\d{2}:\d{2})",
        RegexOptions.Compiled);

    // ---- state -----------------------------------------------------------------------------

    private readonly string _currentPath;
    private readonly string _previousPath;
    private readonly object _gate = new();
    /// <summary>
    /// Noted is the log's reading at the time Note was called (null if there was none), and Acted
    /// is what to report instead. The entry holds only while the log still shows that same reading.
    /// </summary>
    private readonly Dictionary<int, (FirmwareReading? Noted, FirmwareReading Acted)> _noted = new();
    private FileState _current;
    private FileState _previous;
    /// <summary>
    /// Starts at (0, default), which equals the stamp of a missing file. A previous log that is
    /// absent at the first poll therefore causes no rebuild.
    /// </summary>
    private (long Size, DateTime Modified) _previousStamp;

    public RuntimeFirmwareLog(string currentPath, string previousPath)
    {
        _currentPath = currentPath;
        _previousPath = previousPath;
        _current = new FileState(currentPath);
        _previous = new FileState(previousPath);
    }

    /// <summary>The newest firmware reading for <paramref name="pid"/>, or null when there is none.</summary>
    public FirmwareReading? Latest(int pid)
    {
        lock (_gate)
        {
            try
            {
                // Rotation moves the file this instance was reading under us; detect that by size
                // and last-write instead of reopening on every poll.
                var previousStamp = File.Exists(_previousPath)
                    ? (new FileInfo(_previousPath).Length, File.GetLastWriteTimeUtc(_previousPath))
                    : (0L, DateTime.MinValue);
                // Any change in size or last-write time discards the previous file's state and
                // rereads that file from its start.
                if (previousStamp != _previousStamp)
                {
                    _previous = new FileState(_previousPath);
                    _previousStamp = previousStamp;
                }
                _previous.ReadNew();

                // A shrunk live file means a new run replaced it. Its old readings are dropped and
                // the new file is read from offset zero.
                if (_current.ReadNew())
                {
                    // A restart between polls: start the new file again.
                    _current = new FileState(_currentPath);
                    _current.ReadNew();
                }
            }
            catch
            {
                // A bad polling pass leaves the last state standing.
            }

            // The live file wins over the previous one for the same pair.
            var reading = _current.Get(pid) ?? _previous.Get(pid);
            if (_noted.TryGetValue(pid, out var noted))
            {
                // Record equality is by value, so the noted version is reported until the log
                // shows any different reading for the pair.
                if (Equals(reading, noted.Noted))
                    return noted.Acted;
                _noted.Remove(pid);
            }
            return reading;
        }
    }

    /// <summary>
    /// Note that a pair was put on <paramref name="version"/> by something that knows it happened:
    /// the version the device itself reports next cannot tell, because it has not re-announced by
    /// then.
    /// </summary>
    public void Note(int pid, string version)
    {
        // Taken before the lock. This call may itself drop a stale note.
        var latest = Latest(pid);
        lock (_gate)
        {
            // A second Note before the pair re-announces must keep the original baseline.
            // Otherwise the log's unchanged reading would no longer match and the note would
            // vanish.
            if (_noted.TryGetValue(pid, out var noted) && Equals(latest, noted.Acted))
                latest = noted.Noted;
            // With no reading yet, a bare one is made: no product, no time.
            _noted[pid] = (latest, (latest ?? new FirmwareReading(pid, version, null, null, null)) with { Version = version });
        }
    }

    /// <summary>
    /// The version a pair reports once it restarts after an update that did not take. Null when the
    /// pair did not restart at all: it is still running what it was, which is not a revert.
    /// </summary>
    public static string? RevertedTo(FirmwareReading? read, string target, DateTime doneUtc)
    {
        // A reading without a service start time never counts as a restart. The two-second
        // allowance lets a restart logged just before doneUtc still count as after it.
        if (read?.ReadAt is not { } ts || ts.ToUniversalTime() < doneUtc.AddSeconds(-2))
            return null;
        return read.Version == target ? null : read.Version;
    }

    /// <summary>
    /// Parse already-read log lines: the newest firmware reading per pair, nothing remembered.
    /// This is the patterns' own contract, kept apart from polling and from the cache: a caller
    /// with lines of its own in hand (a test, a log attached to a support bundle) applies exactly
    /// what the live reader applies.
    /// </summary>
    public static IReadOnlyDictionary<int, FirmwareReading> Parse(IEnumerable<string> lines)
    {
        // An empty path creates no tail, so nothing here touches the disk.
        var state = new FileState("");
        foreach (var line in lines)
            state.Feed(line);
        return state.All();
    }

    /// <summary>The read a poll after applying an update falls back on.</summary>
    public static RuntimeFirmwareLog Shared { get; } =
        new(LinkPaths.ServiceLog, LinkPaths.ServiceLogPrevious);

    /// <summary>
    /// What the reader holds for one file: the service's past since it started that file, every
    /// firmware reading and every product note in it, remembered per pair. Production keeps one
    /// of these for the live log and, when rotation moved it on, one for the previous.
    /// </summary>
    private sealed class FileState
    {
        private readonly string _path;
        private readonly ServiceLogTail? _tail;
        private readonly Dictionary<int, (string Version, DateTime? ReadAt)> _firmware = new();
        private readonly Dictionary<int, (int Id, string Code)> _product = new();
        private DateTime? _lastStart;

        public FileState(string path)
        {
            _path = path;
            if (path.Length > 0) _tail = new ServiceLogTail(path);
        }

        /// <summary>Read what the file gained since the last pass; true when it shrank instead.</summary>
        public bool ReadNew()
        {
            if (_tail is null) return false;
            var size = File.Exists(_path) ? new FileInfo(_path).Length : 0L;
            // Size below the read offset means the file was truncated or replaced. The caller
            // decides what to do about it.
            if (size < _tail.Offset) return true;
            foreach (var line in _tail.ReadNewLines()) Feed(line);
            return false;
        }

        public void Feed(string line)
        {
            // `start` banners carry when the last run of the service began, local time.
            if (line.StartsWith("=====", StringComparison.Ordinal))
            {
                var m = s_start.Match(line);
                if (m.Success && DateTime.TryParseExact(m.Groups["t"].Value, "yyyy-MM-dd HH:mm:ss",
                        System.Globalization.CultureInfo.InvariantCulture,
                        System.Globalization.DateTimeStyles.AssumeLocal, out var started))
                    _lastStart = started;
                // Banner lines are never also scanned as readings.
                return;
            }
            if (line.Contains("firmware \"", StringComparison.Ordinal))
            {
                var m = s_firmware.Match(line);
                var ver = m.Groups["ver"].Value.Trim();
                // Only successful reads (rc 0) with a non-empty version count. A later line
                // overwrites an earlier one for the same pair. The time is the last start banner
                // seen, or null if none preceded the line.
                if (m.Success && m.Groups["rc"].Value == "0" && ver.Length > 0)
                    _firmware[Convert.ToInt32(m.Groups["pid"].Value, 16)] = (ver, _lastStart);
            }
            else if (line.Contains("glasses: pid=", StringComparison.Ordinal))
            {
                var m = s_product.Match(line);
                // Product notes are kept apart from firmware and attached only in Get, so their
                // order in the file does not matter.
                if (m.Success)
                    _product[Convert.ToInt32(m.Groups["pid"].Value, 16)] =
                        (int.Parse(m.Groups["id"].Value, System.Globalization.CultureInfo.InvariantCulture), m.Groups["code"].Value);
            }
        }

        /// <summary>This file's firmware reading for a pair, the product note and its time attached.</summary>
        public FirmwareReading? Get(int pid) =>
            _firmware.TryGetValue(pid, out var fw)
                ? _product.TryGetValue(pid, out var pr)
                    ? new FirmwareReading(pid, fw.Version, pr.Id, pr.Code, fw.ReadAt)
                    : new FirmwareReading(pid, fw.Version, null, null, fw.ReadAt)
                : null;

        /// <summary>
        /// Only pairs with a firmware reading appear, so Get never returns null here.
        /// </summary>
        public IReadOnlyDictionary<int, FirmwareReading> All() =>
            _firmware.Keys.ToDictionary(pid => pid, pid => Get(pid)!);
    }
}
