/*
 * Turns the service's log, fed line by line, into client connect and disconnect, session and
 * failure events, and records how each service instance ended. FeedLine is the entry point, and
 * Feed only gives a batch one shared stamp. Each line is tested against the patterns in a fixed
 * order, and most matches return early, so a start banner resets the per-run state before any
 * other test runs. A multi-line describe block is tracked across calls in the _desc* fields. Every
 * event goes through Emit, which appends it to Events and then raises Changed.
 */
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;

namespace Link.Core.Logs;

public sealed class XrClientLog
{
    /// <summary>
    /// Maps a client id to its name and pid, which stay null from the connect line until a describe
    /// block or STATE_LOG line supplies them.
    /// </summary>
    private readonly Dictionary<int, (string? Name, int? Pid)> _clients = new();
    /// <summary>
    /// Recent WARN/ERROR lines and firmware-warning lines, trimmed and clipped. At most 8 are kept,
    /// oldest first.
    /// </summary>
    private readonly List<string> _recentProblems = new();
    public List<XrClientEvent> Events { get; } = new();
    private readonly Dictionary<int, ServiceExit> _exits = new();
    /// <summary>
    /// Grows across runs and is never cleared, so ExitOf can tell that a pid had its own banner
    /// even after later restarts.
    /// </summary>
    private readonly HashSet<int> _startedPids = new();

    /// How the service instance with this pid ended, if the log tells us. Exits logged while no
    /// banner had named a pid are kept under -1 and only handed to a pid that never had a
    /// banner of its own.
    public ServiceExit? ExitOf(int pid) =>
        _exits.TryGetValue(pid, out var exit) ? exit
        : _startedPids.Contains(pid) || !_exits.TryGetValue(-1, out var solo) ? null
        : solo;

    public event Action<XrClientEvent>? Changed;
    /// <summary>
    /// A sorted copy taken when read, so callers can hold it while more lines are fed.
    /// </summary>
    public IReadOnlyList<(int Id, string Name, int? Pid)> Connected =>
        _clients.OrderBy(kv => kv.Key).Select(kv => (kv.Key, kv.Value.Name, kv.Value.Pid)).ToList();

    private static readonly Regex s_connected = new(@"\[client_connected\]\s*Client (\d+) connected", RegexOptions.Compiled);
    private static readonly Regex s_disconnected = new(@"\[client_disconnected\]\s*Client (\d+) disconnected", RegexOptions.Compiled);
    private static readonly Regex s_describe = new(@"\[ipc_handle_instance_describe_client\]\s*Client info:", RegexOptions.Compiled);
    private static readonly Regex s_stateConnected = new(@"\[STATE_LOG\]\s*app connected: '(.*?)' pid (\d+) \(client (\d+)\)", RegexOptions.Compiled);
    private static readonly Regex s_session = new(@"\[update_session_state_locked\]\s*(Started|Stopped) native session, (\d+) active", RegexOptions.Compiled);
    private static readonly Regex s_field = new(@"^\s+(\w+):\s*(.*?)\s*$", RegexOptions.Compiled);
    // Two spellings of the start banner; only some of them carry the instance's pid.
    private static readonly Regex s_serviceStart = new(@"===== (?:dorvivia|monado)-service start(?:.*?\bpid=(\d+))?", RegexOptions.Compiled);
    private static readonly Regex s_idleExit = new(@"\[delayed_exit_thread\]\s*All clients disconnected for (\d+) milliseconds", RegexOptions.Compiled);
    private static readonly Regex s_stopRequested = new(@"\bstop requested\b", RegexOptions.Compiled);
    private static readonly Regex s_serverExiting = new(@"\[ipc_server_main_common\]\s*Server exiting", RegexOptions.Compiled);
    private static readonly Regex s_sessionFailed = new(@"\[update_session_state_locked\]\s*Failed to begin native session(?:\s*\((-?\d+)\))?", RegexOptions.Compiled);
    private static readonly Regex s_problemLine = new(@"^\s*(?:WARN|ERROR)\s+\[", RegexOptions.Compiled);
    // The GPU the service renders on, named on the launch line.
    internal static readonly Regex GpuNameRx = new(@"the glasses are on '([^']+)' -- rendering there", RegexOptions.Compiled);
    // The Vulkan extension that GPU lacks.
    internal static readonly Regex MissingExtensionRx = new(@"does not support required extension (\S+)", RegexOptions.Compiled);
    internal static readonly Regex VulkanDeviceFailedRx = new(@"Failed to create Vulkan device", RegexOptions.Compiled);
    // The glasses SDK did not release the glasses during a detach.
    internal static readonly Regex DetachDeadlineRx = new(@"the glasses SDK has not let go of the glasses \d+ s into the detach", RegexOptions.Compiled);
    private bool _describing;
    private int? _descId;
    private string? _descName;
    private int? _descPid;
    private bool _descEmitted;
    private int? _lastConnectedId;
    private DateTime _descAt;
    private int? _servicePid;
    private (string reason, int? idleSeconds)? _exitReason;
    private string? _gpuName = null;
    private string? _missingExtension = null;

    /// Feeds log lines (in file order) with the first-ARRIVAL time the source stamped on them,
    /// so connect times are honest even though a cold log is read as a batch. Null stamp = live
    /// line = now.
    public void Feed(IEnumerable<string> lines, DateTime? arrivedUtc = null)
    {
        // A whole batch shares one stamp. Without one, every line gets the same current time.
        var stamp = arrivedUtc ?? DateTime.UtcNow;
        foreach (var line in lines) FeedLine(line, stamp);
    }

    public void FeedLine(string line, DateTime arrivedUtc)
    {
        if (_describing)
        {
            // Render lines can fall between the describe fields; they are skipped without ending
            // the block.
            if (line.Contains("[RENDER_LOG]", StringComparison.Ordinal)) return;
            var m = s_field.Match(line);
            // An indented key: value line that contains no '[' counts as a field, so a bracketed
            // log line ends the block.
            if (m.Success && !line.Contains('['))
            {
                ReadField(m.Groups[1].Value, m.Groups[2].Value);
                // Emits as soon as both name and pid are known. Later fields in the same block are
                // still read, but _descEmitted stops a second event.
                if (_descName != null && _descPid != null) EmitDescribed();
                return;
            }
            // Any other line closes the block and emits whatever was gathered, even if it is all
            // null. The same line then goes through the normal tests below.
            EmitDescribed();
            _describing = false;
        }

        var start = s_serviceStart.Match(line);
        if (start.Success)
        {
            // A fresh run: forget the previous instance's clients, complaints and GPU findings.
            _servicePid = start.Groups[1].Success && int.TryParse(start.Groups[1].Value, out var pid) ? pid : null;
            if (_servicePid is { } knownPid) _startedPids.Add(knownPid);
            _exitReason = null;
            _clients.Clear();
            _lastConnectedId = null;
            _recentProblems.Clear();
            _gpuName = _missingExtension = null;
            return;
        }

        var gpu = GpuNameRx.Match(line);
        if (gpu.Success) { _gpuName = gpu.Groups[1].Value; return; }
        var missing = MissingExtensionRx.Match(line);
        if (missing.Success) { _missingExtension = missing.Groups[1].Value; return; }
        // Uses the GPU name and extension seen since the last banner. Either can be null if its
        // line never appeared.
        if (VulkanDeviceFailedRx.IsMatch(line)) { Emit(new XrClientEvent(XrClientChange.GpuUnsupported, null, null, null, null, arrivedUtc, null, new XrGpuUnsupported(_gpuName, _missingExtension))); return; }

        var idle = s_idleExit.Match(line);
        if (idle.Success)
        {
            // For example, 5000 ms gives an idle time of 5 seconds. A number too large for int
            // gives null.
            _exitReason = ("idle", int.TryParse(idle.Groups[1].Value, out var ms) ? ms / 1000 : null);
            return;
        }
        // Both the phrase "stop requested" and the word "exiting" must be on the line.
        if (s_stopRequested.IsMatch(line) && line.Contains("exiting", StringComparison.OrdinalIgnoreCase))
        { _exitReason = ("stop", null); return; }
        if (s_serverExiting.IsMatch(line))
        {
            // With no idle or stop line before it, the reason is "exit". The reason is cleared so
            // it cannot carry over to a later exit.
            var (reason, idleSeconds) = _exitReason ?? ("exit", null);
            _exits[_servicePid ?? -1] = new(reason, idleSeconds);
            _exitReason = null;
            return;
        }
        if (DetachDeadlineRx.IsMatch(line))
        { _exits[_servicePid ?? -1] = new("glassesHung", null); _exitReason = null; return; }

        var failed = s_sessionFailed.Match(line);
        if (failed.Success)
        {
            // Keep a small window of the service's complaints: a bad setup gets told about
            // several lines before the XR call actually fails.
            var evidence = _recentProblems.TakeLast(EvidenceLines).Append(Clip(line)).ToList();
            int? code = failed.Groups[1].Success && int.TryParse(failed.Groups[1].Value, out var c) ? c : null;
            var failure = new XrSessionFailure(code,
                _recentProblems.Any(l => l.Contains(FirmwareWarningText, StringComparison.Ordinal)),
                _recentProblems.Any(l => l.Contains(WindowPathText, StringComparison.Ordinal)),
                _recentProblems.Any(l => l.Contains(CompositorInitText, StringComparison.Ordinal)),
                evidence);
            // Cleared so that the same complaints are not given again to a later failure.
            _recentProblems.Clear();
            Emit(new XrClientEvent(XrClientChange.SessionFailed, null, null, null, null, arrivedUtc, failure));
            return;
        }
        // The firmware warning is kept even without a WARN/ERROR prefix. There is no return here,
        // so the line still goes on to the connection tests.
        if (s_problemLine.IsMatch(line) || line.Contains(FirmwareWarningText, StringComparison.Ordinal))
        {
            if (!line.Contains("[RENDER_LOG]", StringComparison.Ordinal))
            {
                _recentProblems.Add(Clip(line));
                // Keeps a window of 8 by dropping the oldest line.
                if (_recentProblems.Count > 8) _recentProblems.RemoveAt(0);
            }
        }

        var connected = s_connected.Match(line);
        if (connected.Success)
        {
            int id = int.Parse(connected.Groups[1].Value);
            _clients[id] = (null, null);
            _lastConnectedId = id;
            return;
        }
        // Starts a describe block and records this header line's time, which becomes the event's
        // time whenever the block is emitted.
        if (s_describe.IsMatch(line)) { _describing = true; _descId = null; _descName = null; _descPid = null; _descEmitted = false; _descAt = arrivedUtc; return; }

        // Older servers don't print the describe block; STATE_LOG does (no mid-block hazard).
        var stateConnected = s_stateConnected.Match(line);
        if (stateConnected.Success)
        {
            int id = int.Parse(stateConnected.Groups[3].Value);
            // If a describe block already named this client, STATE_LOG would only repeat the
            // Connected event.
            if (_clients.TryGetValue(id, out var known) && known.Name != null) return; // describe arrived first
            var name = stateConnected.Groups[1].Value;
            var pid = int.Parse(stateConnected.Groups[2].Value);
            _clients[id] = (name, pid);
            Emit(new XrClientEvent(XrClientChange.Connected, id, name, pid, null, arrivedUtc));
            return;
        }
        var disconnected = s_disconnected.Match(line);
        if (disconnected.Success)
        {
            int id = int.Parse(disconnected.Groups[1].Value);
            // For an unknown id, known stays (null, null). A Disconnected event is still emitted,
            // with no name or pid.
            _clients.TryGetValue(id, out var known);
            _clients.Remove(id);
            Emit(new XrClientEvent(XrClientChange.Disconnected, id, known.Name, known.Pid, null, arrivedUtc));
            return;
        }
        var session = s_session.Match(line);
        if (session.Success)
        {
            var change = session.Groups[1].Value == "Started" ? XrClientChange.SessionStarted : XrClientChange.SessionStopped;
            // A session that starts or stops clears the complaints, so earlier warnings are not
            // charged to a later failure.
            _recentProblems.Clear();
            Emit(new XrClientEvent(change, null, null, null, int.Parse(session.Groups[2].Value), arrivedUtc));
        }
    }

    private const string WindowPathText = "does not declare a head-mounted display";
    private const string FirmwareWarningText = "waiting for the user to accept the old-firmware warning";
    private const string CompositorInitText = "Failed to init compositor";
    private const int EvidenceLines = 3;

    private const int EvidenceChars = 240;

    /// <summary>
    /// Trims the line. If it is still longer than 240 characters, it is cut to 240 and "…" is
    /// added.
    /// </summary>
    private static string Clip(string line) => line.Trim() is { Length: > EvidenceChars } t ? t[..EvidenceChars] + "…" : line.Trim();

    private void ReadField(string key, string value)
    {
        // Unknown keys are ignored, and ids or pids that don't parse leave the earlier value in
        // place.
        switch (key)
        {
            case "id":
                if (int.TryParse(value, out int id)) _descId = id;
                break;
            case "application_name":
                // Removes single or double quotes from both ends of the name.
                _descName = value.Trim('\'', '"');
                break;
            case "pid":
                if (int.TryParse(value, out int pid)) _descPid = pid;
                break;
        }
    }

    private void EmitDescribed()
    {
        if (_descEmitted) return;
        _descEmitted = true;
        // A block with no id field is taken to belong to the client in the most recent
        // client_connected line.
        var id = _descId ?? _lastConnectedId;
        if (id is { } known) _clients[known] = (_descName, _descPid);
        Emit(new XrClientEvent(XrClientChange.Connected, id, _descName, _descPid, null, _descAt));
    }

    private void Emit(XrClientEvent e)
    {
        // Events keeps every event in order. Changed is raised after the event is stored, so a
        // handler sees it in Events.
        Events.Add(e);
        Changed?.Invoke(e);
    }
}
