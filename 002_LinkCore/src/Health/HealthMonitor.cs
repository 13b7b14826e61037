using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using Link.Core.Checks;
using Link.Core.Glasses;
using Link.Core.Hosts;
using Link.Core.Localization;
using Link.Core.Logs;
using Link.Core.Runtime;

namespace Link.Core.Health;

/// <summary>
/// Keeps the current <see cref="HealthState"/> up to date in the background.
/// The hub asks <see cref="Refresh"/> whenever it needs a fresh reading, to
/// re-read the Runtime's own log; once a second in between is background polling.
/// </summary>
public sealed class HealthMonitor : IDisposable
{
    /// <summary>An app entering XR or leaving it, and why it left.</summary>
    public sealed record XrAppEvent(bool Connected, string AppName, string? EndReason);

    private enum ClientKind
    {
        LinkStandby = 0,
        LinkWebXr = 1,
        Chrome = 2,
        Edge = 3,
        UnityEditor = 4,
        App = 5,
    }

    /// <summary>
    /// These graces are compared against the clock in Evaluate. Lengthening one keeps its
    /// transitional state (attaching, reconnecting, switching, starting) on screen longer before
    /// the matching error appears.
    /// </summary>
    private static readonly TimeSpan AttachGrace = TimeSpan.FromSeconds(15);
    private static readonly TimeSpan ReconnectGrace = TimeSpan.FromSeconds(15);
    private static readonly TimeSpan SwitchGrace = TimeSpan.FromSeconds(10);
    private static readonly TimeSpan RestartGrace = TimeSpan.FromSeconds(10);
    private static readonly TimeSpan To2dGrace = TimeSpan.FromSeconds(15);
    private static readonly TimeSpan DuplicateGrace = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan LossPendingGrace = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan StuckGrace = TimeSpan.FromSeconds(20);

    /// <summary>
    /// A plug that did not take: USB visible without a display, or the HDMI
    /// link up with the adapter gone, for at least this long.
    /// </summary>
    private static readonly TimeSpan HalfConnectedGrace = TimeSpan.FromSeconds(8);

    /// <summary>
    /// After a suspend the outputs come back in stages, so the two cables are
    /// allowed to appear seconds apart without it counting as half a link.
    /// </summary>
    private static readonly TimeSpan WakeGrace = TimeSpan.FromSeconds(15);

    /// <summary>Where a run of the service's log starts (<see cref="RunStartBefore"/>).</summary>
    private static readonly byte[] StartBanner = Encoding.ASCII.GetBytes("-service start");

    /// <summary>What the service writes when it dies the way a second instance does, so such a run is not taken as the current one (<see cref="RunStartBefore"/>).</summary>
    private static readonly string[] DuplicateMarks =
        ["This service instance cannot continue", "ipc_server_mainloop_init failed"];

    /// <summary>
    /// Step drops the oldest entry once the history goes past this count, so History never returns
    /// more than 200 states.
    /// </summary>
    private const int HistoryMax = 200;
    /// <summary>
    /// A pending notice with this number does not make the state notice-pending. Every other
    /// pending notice does.
    /// </summary>
    private const int GlassesInUseNotice = 13;

    private readonly IDeviceHost _host;
    private readonly string _logPath;
    private readonly Func<DateTime> _clock;
    private readonly Action<string, string> _hubLog;
    private readonly RuntimeLogState _log = new();
    private readonly object _gate = new();
    private readonly object _raise = new();
    private ServiceLogTail? _tail;
    private Timer? _timer;
    /// <summary>1 while a tick is reading devices and processes, so an overlapping tick skips the read.</summary>
    private int _reading;
    /// <summary>
    /// Counts ticks so that USB and the monitor are read only on even ticks, unless the read is
    /// forced.
    /// </summary>
    private int _tick;
    private int _serviceCount;
    private bool _servicesRead;
    /// <summary>
    /// True when the service count was taken in the same tick that the log switched to a new run. A
    /// count of zero then may come from before that run, so Evaluate shows starting instead of
    /// stopped or crashed.
    /// </summary>
    private bool _countBeforeRun;
    private UsbDeviceInfo? _glasses;
    private IReadOnlyList<UsbDeviceInfo> _noDriver = [];
    private bool _usbRead;
    private DateTime? _arrivalAt, _serviceSeenAt, _duplicateSince;
    private DateTime? _pluggedAt, _serviceGoneAt;
    /// <summary>When the glasses' display first appeared with no USB device behind it (<c>dp-no-usb</c>).</summary>
    private DateTime? _displayOnlySince;
    /// <summary>When the USB device first appeared without its display behind it.</summary>
    private DateTime? _usbOnlySince;
    private bool _headMounted;
    /// <summary>When the machine last went to sleep and last woke up (<see cref="NotePower"/>).</summary>
    private DateTime? _suspendedAt, _resumedAt;
    private SuspendResume? _power;
    private DateTime? _to2dRequestedAt;
    /// <summary>
    /// -1 means the shell has not been looked up yet. 0 means it was looked up and the parent is
    /// not a browser shell.
    /// </summary>
    private int _shellPid = -1;
    /// <summary>The apps seen in XR at the last tick, by run and client, so the next tick can tell which left and which arrived.</summary>
    private Dictionary<(int, int), string> _xrApps = [];
    /// <summary>What kind of client each client and PID pair is, so each process is looked up once.</summary>
    private readonly Dictionary<(int, int), (ClientKind Kind, string? Exe)> _kinds = [];

    public HealthMonitor(IDeviceHost host, string? logPath = null, Func<DateTime>? clock = null, Action<string, string>? hubLog = null)
    {
        _hubLog = hubLog ?? HubLog.Write;
        _host = host;
        _logPath = logPath ?? LinkPaths.ServiceLog;
        _clock = clock ?? (() => DateTime.UtcNow);
    }

    /// <summary>Whether the glasses are lent to the page right now (the runtime connection is paused).</summary>
    public Func<bool> GlassesLent { get; set; } = () => OperatingSystem.IsWindows() && RuntimeConnection.Instance.Paused;
    public string? HagsAdvice
    {
        get
        {
            string? gpu;
            lock (_gate) gpu = HagsOnNvidiaGpu() ?? _log.HagsOnGpu;
            if (gpu is null) return null;
            return HagsSwitchedOff() ? "restart" : "on";
        }
    }
    public Func<string?> HagsOnNvidiaGpu { get; set; } = () => null;
    /// <summary>Whether HAGS has already been switched off, so only a restart is left to apply it.</summary>
    public Func<bool> HagsSwitchedOff { get; set; } = () => false;
    /// <summary>Whether a firmware update is running.</summary>
    public Func<bool> FirmwareUpdating { get; set; } = () => false;
    /// <summary>Whether a firmware check is running.</summary>
    public Func<bool> FirmwareChecking { get; set; } = () => false;
    /// <summary>
    /// Current is replaced only under _gate in Step. Readers outside the lock may see the previous
    /// state for one tick.
    /// </summary>
    public HealthState Current { get; private set; } = new("starting", HealthLevel.Info, HealthRepair.None, DateTime.UtcNow, []);
    private readonly List<HealthState> _history = [];

    /// <summary>
    /// <c>startOffset</c> for a first read: where the current run of the
    /// Runtime's log begins, so a previous run's history is not shown as the
    /// present. 0 when the log cannot be read.
    /// </summary>
    public static long CurrentRunOffset(string logPath)
    {
        try
        {
            using var fs = new FileStream(logPath, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete);
            return CurrentRunStart(fs);
        }
        catch
        {
            // An unreadable or missing log reads from its start, the same as a log with no start
            // banner.
            return 0;
        }
    }

    public event Action<HealthState>? Changed;

    /// <summary>
    /// The runtime has just started. The hub reacts to this rather than to a
    /// poll, so a restart shows as such within a second or two.
    /// </summary>
    public event Action? RuntimeStarted;

    public void Start()
    {
        lock (_gate)
        {
            // The first tick runs at once, then every second. ??= keeps a second Start from
            // creating another timer.
            _timer ??= new Timer(_ => Tick(), null, TimeSpan.Zero, TimeSpan.FromSeconds(1));
            // The suspend and resume hook is created once, and only on Windows. Elsewhere
            // AroundSleep only sees calls made to NotePower from outside.
            if (_power is not null || !OperatingSystem.IsWindows()) return;
            _power = new SuspendResume(NotePower);
        }
    }

    /// <summary>
    /// Starts reading the Runtime's log right away, so the events since the
    /// current run of it began are available immediately, without waiting for
    /// the timer's first tick.
    /// </summary>
    public void StartManual() { lock (_gate) Backfill(); }

    /// <summary>The health states seen so far, the oldest dropped past <see cref="HistoryMax"/>.</summary>
    public IReadOnlyList<HealthState> History()
    { lock (_gate) return [.. _history]; }

    /// <summary>
    /// The clients in the runtime's current run, the foreground one first, or
    /// null while no run is going. With the hub's WebXR page there, its standby
    /// window is left out.
    /// </summary>
    public IReadOnlyList<RuntimeClient>? RuntimeClients()
    {
        // readUsb: false reads only the log and the service processes, so asking for the client
        // list does not cost a USB enumeration.
        Tick(force: true, readUsb: false);
        lock (_gate)
        {
            // Returns null when no run has started, or when the run has exited or quit on idle,
            // rather than an empty list.
            if (!_log.Run || _log.Exited || _log.IdleExit) return null;
            var clients = _log.Clients
                .Select(kv => (Id: kv.Key, Kind: KindOf(kv.Key, kv.Value), Name: kv.Value))
                .ToList();
            // The standby window is dropped only while the hub's WebXR page is a client, so the
            // two do not show as two entries.
            if (clients.Any(c => c.Kind.Kind == ClientKind.LinkWebXr))
                clients.RemoveAll(c => c.Kind.Kind == ClientKind.LinkStandby);
            // The foreground client comes first, then the others by falling client id.
            return clients
                .OrderByDescending(c => c.Id == _log.Foreground)
                .ThenByDescending(c => c.Id)
                .Select(c => new RuntimeClient(DisplayName(c.Kind, c.Name), c.Id == _log.Foreground, IsOurs(c.Kind)))
                .ToList();
        }
    }

    /// <summary>
    /// Re-reads the current run of the Runtime's log and the USB bus right away,
    /// so a 2D→3D switch shows as such without waiting for the next poll.
    /// </summary>
    public HealthState Refresh()
    {
        Tick(force: true);
        return Current;
    }

    public void NotePower(bool suspended)
    {
        lock (_gate)
        {
            if (suspended) _suspendedAt = _clock();
            else _resumedAt = _clock();
        }
    }

    /// <summary>
    /// After the machine comes back, the outputs and the device do not all
    /// reappear together, so a DP link or a USB device that are missing now is
    /// expected and should not be shown as a half-made connection.
    /// </summary>
    private bool AroundSleep(DateTime now)
    {
        // Asleep and not woken since.
        if (_suspendedAt is { } s && (_resumedAt is not { } r || r < s)) return true;
        // Woken less than WakeGrace (15 s) ago. A suspend with no resume recorded after it counts
        // as still asleep.
        return _resumedAt is { } rr && now - rr < WakeGrace;
    }

    public void Dispose()
    {
        _timer?.Dispose();
        _timer = null;
        _power?.Dispose();
        _power = null;
    }

    private void Backfill()
    {
        // A new tail is created on every call, so calling StartManual again restarts reading from
        // the current run.
        _tail = new ServiceLogTail(_logPath);
        try
        {
            if (File.Exists(_logPath))
            {
                var now = _clock();
                using var fs = new FileStream(_logPath, FileMode.Open, FileAccess.Read,
                    FileShare.ReadWrite | FileShare.Delete);
                // Negative when the file has no start banner outside duplicate-instance runs, so
                // the run began in the previous file or the log holds none.
                var offset = RunStartBefore(fs, fs.Length);
                // The current file can begin part-way through a run that started in
                // the previous file, so that one is replayed first.
                var prev = Path.ChangeExtension(_logPath, ".prev.log");
                if (offset < 0 && File.Exists(prev))
                {
                    using var pfs = new FileStream(prev, FileMode.Open, FileAccess.Read,
                        FileShare.ReadWrite | FileShare.Delete);
                    var start = RunStartBefore(pfs, pfs.Length);
                    // The previous file is replayed only from its last run start that did not die
                    // as a duplicate, never from its beginning.
                    if (start >= 0) Replay(pfs, start, now);
                }
                // Math.Max turns -1 into 0, so with no banner found the whole current file is
                // replayed after the previous one.
                Replay(fs, Math.Max(0, offset), now);
            }
        }
        catch
        {
        }
        // This runs even when the replay threw, so the tail is always marked and the next Step
        // does not backfill again.
        _tail.MarkStart();
    }

    private void Replay(FileStream fs, long from, DateTime now)
    {
        fs.Seek(from, SeekOrigin.Begin);
        // leaveOpen leaves the stream to the caller's using. Each line is stepped with the same
        // now, the time of the backfill, not the time it was written.
        using var reader = new StreamReader(fs, Encoding.UTF8, false, 64 * 1024, leaveOpen: true);
        while (reader.ReadLine() is { } line) _log.Step(line, now);
    }

    /// <summary>Where the current run begins, or the file's start when none is found.</summary>
    private static long CurrentRunStart(FileStream fs) => Math.Max(0, RunStartBefore(fs, fs.Length));

    /// <summary>
    /// Where the last run before <paramref name="limit"/> of the Runtime's log
    /// begins: the line holding the start banner, skipping runs that died as a
    /// duplicate instance. -1 when there is none.
    /// </summary>
    internal static long RunStartBefore(FileStream fs, long limit)
    {
        // The buffer holds one MiB plus one banner length. Each chunk overlaps the next one later
        // in the file by the banner's length, so a banner split across a chunk boundary is still
        // found.
        var buf = new byte[1024 * 1024 + StartBanner.Length];
        var end = Math.Min(limit, fs.Length);
        var from = end;
        while (from > 0)
        {
            var start = Math.Max(0, from - 1024 * 1024);
            // Example: with end = 3,000,000, the first chunk starts at 1,951,424 and n =
            // 1,048,576. The next starts at 902,848 and reads up to 1,951,438, so n = 1,048,590,
            // which is the buffer's full size.
            var n = (int)(Math.Min(from + StartBanner.Length, end) - start);
            fs.Seek(start, SeekOrigin.Begin);
            fs.ReadExactly(buf, 0, n);
            // Matches are taken from the last one backwards, so the latest run that did not fail
            // as a duplicate wins.
            var i = buf.AsSpan(0, n).LastIndexOf(StartBanner);
            while (i >= 0)
            {
                // The run starts at the beginning of the banner's line.
                var at = start + i;
                while (at > 0 && ReadByteAt(fs, at - 1) != '\n') at--;
                // at is the start of the banner's line, not the banner itself. Offsets returned
                // are therefore always at a line start and safe to read lines from.
                if (!FailedDuplicate(fs, at)) return at;
                // A run that died as a duplicate is not a run to restore from.
                i = buf.AsSpan(0, i).LastIndexOf(StartBanner);
            }
            // The scan moves toward the file's start one chunk at a time and stops at offset 0. A
            // file with only failed runs costs a full backwards read.
            from = start;
        }
        return -1;
    }

    private static int ReadByteAt(FileStream fs, long at)
    {
        fs.Seek(at, SeekOrigin.Begin);
        return fs.ReadByte();
    }

    /// <summary>
    /// Whether the run starting at <paramref name="bannerAt"/> wrote one of the
    /// marks of a duplicate instance before the next start banner.
    /// </summary>
    private static bool FailedDuplicate(FileStream fs, long bannerAt)
    {
        var buf = new byte[64 * 1024];
        fs.Seek(bannerAt, SeekOrigin.Begin);
        // Only the first 64 KiB after the start are checked. Duplicate marks written later in a
        // long run are not seen.
        var n = fs.ReadAtLeast(buf, buf.Length, false);
        var run = Encoding.UTF8.GetString(buf, 0, n);
        // The run ends at the next start banner, searched for past this run's own.
        var end = run.IndexOf("-service start", run.IndexOf("-service start", StringComparison.Ordinal) + StartBanner.Length, StringComparison.Ordinal);
        if (end >= 0) run = run[..end];
        return DuplicateMarks.Any(m => run.Contains(m, StringComparison.Ordinal));
    }

    private void Tick(bool force = false, bool readUsb = true)
    {
        IReadOnlyList<UsbDeviceInfo>? usb = null;
        GlassesMonitorInfo? monitor = null;
        IReadOnlyList<ProcessInfo>? services = null;
        // Only one tick at a time reads devices and processes. A tick that overlaps another still
        // steps the log, but with null readings, which Step treats as "unchanged".
        if (Interlocked.Exchange(ref _reading, 1) == 0)
        {
            try
            {
                // The USB tree and the monitor's state are read every other second
                // unless forced.
                if (readUsb && (force || _tick++ % 2 == 0 || !_usbRead))
                {
                    usb = _host.GetUsbDevices();
                    monitor = _host.GetGlassesMonitor();
                }
                services = ServiceStaleCheck.FindServiceProcesses(_host);
            }
            catch
            {
                // A failed read leaves the previous USB and service state in place, rather than
                // counting the devices or services as gone.
                usb = null; services = null;
            }
            finally
            {
                Volatile.Write(ref _reading, 0);
            }
        }

        HealthState? changed = null;
        List<XrAppEvent>? xrEvents = null;
        List<RuntimeLogEvents.Event>? runtimeEvents = null;
        lock (_gate)
        {
            // Step and TrackXrApps are guarded separately, so a fault in one still lets the other
            // run and the pending events still get collected.
            try { changed = Step(usb, monitor, services); }
            catch { }
            try { xrEvents = TrackXrApps(); }
            catch { }
            // The pending events are taken and cleared under the lock, so each log event is handed
            // to RuntimeEvent once.
            runtimeEvents = _runtimePending;
            _runtimePending = null;
        }

        // After the state lock, like everything else the hub reacts to, because the
        // WER read touches the system's records.
        var re = RuntimeEvent;
        if (re is not null)
        {
            var batch = new List<RuntimeLogEvents.Event>();
            try
            {
                if (runtimeEvents is not null)
                    foreach (var e in runtimeEvents) batch.AddRange(_wer.Process(e));
                batch.AddRange(_wer.Tick());
            }
            catch
            {
                // A fault in the part that reads the system's records keeps the log's own events.
                if (runtimeEvents is not null && batch.Count == 0) batch.AddRange(runtimeEvents);
            }
            // Handlers run outside _gate, one by one. A throwing handler does not stop the others
            // or the tick.
            foreach (var e in batch) try { re(e); } catch { }
        }

        var xa = XrApp;
        if (xrEvents is not null && xa is not null)
            foreach (var e in xrEvents) try { xa(e); } catch { }

        // Changed is raised only for a state that is still Current when the lock is taken. A
        // slower tick that was overtaken by a newer one does not raise its outdated state.
        if (changed is null) return;
        lock (_raise)
            if (ReferenceEquals(changed, Current)) Changed?.Invoke(changed);
    }

    private HealthState? Step(
        IReadOnlyList<UsbDeviceInfo>? usb, GlassesMonitorInfo? monitor, IReadOnlyList<ProcessInfo>? services)
    {
        // The backfill also happens lazily here when no StartManual was done, so the first tick
        // starts from the current run.
        if (_tail is null) Backfill();
        var now = _clock();

        // The run count before and after the new lines shows whether this tick crossed into a new
        // runtime run.
        var runBefore = _log.Runs;
        foreach (var line in _tail!.ReadNewLines())
        {
            _log.Step(line, now);
            // Log lines go to the event parser only while someone is listening, so no events pile
            // up without a subscriber.
            if (RuntimeEvent is not null)
                if (_runtimeEvents.Step(line) is { } extra)
                    (_runtimePending ??= []).AddRange(extra);
            // The Runtime asked a browser's XR process to leave.
            var leave = RuntimeLogState.AskedToLeaveRx.Match(line);
            if (leave.Success)
                EndBrowserXrProcess(int.Parse(leave.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture),
                    "glasses gone", "the runtime asked it to leave", "the runtime refuses the browser's XR until it exits");
            // The GPU went away: every process that drew on it goes.
            if (RuntimeLogState.GpuGoneRx.IsMatch(line))
            {
                // ToList copies the pids first, because EndBrowserXrProcess may be reached while
                // the log state is being walked.
                foreach (var p in _log.ClientPids.Values.ToList())
                    EndBrowserXrProcess(p, "GPU device gone", "the runtime restarts", "pages cannot enter XR until it exits");
            }
            // The process still holding XR is the one from before this runtime, which
            // connected once and will not reconnect: ending it is what makes a
            // page connect to the new runtime.
            if (RuntimeLogState.RuntimeUpRx.IsMatch(line))
            {
                EndBrowserXrForNewRuntime("runtime started");
                var up = RuntimeStarted;
                // The handler runs on the thread pool, so it does not run under _gate.
                if (up is not null) _ = Task.Run(up);
            }
        }

        if (usb is not null)
        {
            var found = GlassesCatalog.FindGlasses(usb);
            // When the glasses arrived, and, after the first USB read, when they were plugged in.
            if (found is not null && _glasses is null)
            {
                _arrivalAt = now;
                // A device already there at the first USB read only counts as arrived. A later
                // appearance also sets _pluggedAt for the attach grace in Evaluate.
                if (_usbRead) _pluggedAt = now;
            }
            _glasses = found;
            _noDriver = GlassesCatalog.FindWithoutDriver(usb);
            _usbRead = true;
            _headMounted = monitor?.HeadMounted ?? false;
            // Half a connection: the display without the USB device, or the USB
            // device without the display.
            if (monitor?.Present == true && found is null)
                _displayOnlySince ??= now;
            else _displayOnlySince = null;
            if (monitor?.Present == false && found is not null)
                _usbOnlySince ??= now;
            else _usbOnlySince = null;
        }

        var changedRun = _log.Runs != runBefore;

        if (services is not null)
        {
            _servicesRead = true;
            // The service going from running to none is when it stopped.
            if (services.Count == 0 && _serviceCount > 0) _serviceGoneAt = now;
            _serviceCount = services.Count;
            _countBeforeRun = changedRun;
            // The first tick with one or more services is kept as the start time, and it is
            // cleared when none are running.
            _serviceSeenAt = services.Count > 0 ? (_serviceSeenAt ?? now) : null;
            // Two instances of the service both hold the device and keep restarting
            // each other.
            _duplicateSince = services.Count > 1 ? (_duplicateSince ?? now) : null;
        }
        else if (changedRun)
        {
            _countBeforeRun = true;
        }

        // No state is worked out until the service processes have been read at least once, so
        // Current stays at its starting value until then.
        if (!_servicesRead) return null;

        var h = Evaluate(now, _serviceCount);
        // An equal state is neither stored nor raised, so the history holds only changes.
        if (h.SameAs(Current)) return null;
        Current = h;
        _history.Add(h);
        if (_history.Count > HistoryMax) _history.RemoveAt(0);
        return h;
    }

    /// <summary>Works out the health state from what has been read so far.</summary>
    private HealthState Evaluate(DateTime now, int serviceCount)
    {
        HealthState M(string code, HealthLevel level, HealthRepair repair = HealthRepair.None, params string[] args)
            => new(code, level, repair, now, args);
        // The checks run in priority order: the first match wins. Moving one up hides every state
        // below it.
        if (FirmwareChecking()) return M("firmware-checking", HealthLevel.Info);
        if (FirmwareUpdating()) return M("firmware-updating", HealthLevel.Info);
        if (_noDriver.Count > 0)
            return M("driver-missing", HealthLevel.Error, HealthRepair.User, [string.Join(", ", _noDriver.Select(d => d.Name))]);
        // With the glasses missing around a suspend or wake, this reads as reconnecting instead of
        // dp-no-usb or no-glasses.
        if (_glasses is null && AroundSleep(now)) return M("reconnecting", HealthLevel.Info);
        if (_displayOnlySince is { } d && now - d >= HalfConnectedGrace)
            return M("dp-no-usb", HealthLevel.Error, HealthRepair.User);
        if (_glasses is null) return M("no-glasses", HealthLevel.Error, HealthRepair.User);
        // The device must also have been present for the grace. Otherwise a fresh plug whose
        // display is just slow to come up would already count as half a link.
        if (_usbOnlySince is { } u && now - u >= HalfConnectedGrace && now - (_arrivalAt ?? now) >= HalfConnectedGrace)
            return M("usb-no-dp", HealthLevel.Error, HealthRepair.User);

        if (_log.Run && _log.GpuUnsupported is { } gpuName)
            return M("gpu-unsupported", HealthLevel.Error, HealthRepair.None, [_log.GpuName ?? "?", gpuName.Length > 0 ? gpuName : "?"]);

        if (GlassesLent()) return M("page-glasses", HealthLevel.Ok);
        if (serviceCount == 0)
        {
            // A zero count taken in the same tick as a new run is not trusted as a crash or a
            // stop.
            if (_countBeforeRun) return M("starting", HealthLevel.Info);
            // A run that neither exited nor was stopped, and is gone.
            if (_log.Run && !_log.Exited && !_log.IdleExit && !_log.StopRequested && !_log.DisplayGone)
                return M("service-crashed", HealthLevel.Error, HealthRepair.RestartRuntime);
            // Within RestartGrace (10 s) of the service vanishing, this shows as starting, for a
            // restart in progress.
            if (_serviceGoneAt is { } gone && (now - gone) < RestartGrace) return M("starting", HealthLevel.Info);
            // One that is only just gone after an attach, too: the first check runs
            // right away, before the service's own log has seen where the stop came
            // from.
            if (_pluggedAt is { } pluggedAt && (now - pluggedAt) < AttachGrace) return M("starting", HealthLevel.Info);
            return M("service-stopped", HealthLevel.Ok);
        }
        if (_duplicateSince is { } duplicatedAt && now - duplicatedAt >= DuplicateGrace)
            return M("service-duplicate", HealthLevel.Error, HealthRepair.RestartRuntime, [serviceCount.ToString(System.Globalization.CultureInfo.InvariantCulture)]);

        // One service process, but its current run of the driver log has not
        // begun: the duplicate-instance loop puts several runs in one file, so
        // the last start line matters, not the first.
        if (!_log.Run || _log.Exited || _log.IdleExit) return M("starting", HealthLevel.Info);
        // The driver's own report that the display is gone.
        if (_log.DisplayGone) return M("reconnecting", HealthLevel.Info);

        if (!_log.Attached)
        {
            if (_log.ReconnectingSince is { } s && (now - s) < ReconnectGrace) return M("reconnecting", HealthLevel.Info);
            // The attach grace counts from the latest of arrival, service first seen and run
            // start. With none of these known, it counts from now and so reads as attaching.
            var since = Max(Max(_arrivalAt, _serviceSeenAt), _log.RunStartedAt) ?? now;
            if ((now - since) < AttachGrace) return M("attaching", HealthLevel.Info);
            return M("not-attached", HealthLevel.Error, HealthRepair.RestartRuntime);
        }
        // Switching lasts until a mode-OK line later than the request, or until To2dGrace (15 s)
        // passes.
        if (_to2dRequestedAt is { } req && (_log.LastModeOkAt is not { } ok || ok <= req) && (now - req) < To2dGrace)
            return M("switching", HealthLevel.Info);
        // The request is cleared once it is confirmed or has timed out, so a later mode change
        // cannot be taken for it.
        _to2dRequestedAt = null;
        // A notice the runtime has put up, other than the glasses being in use (#13).
        if (_log.PendingNotices.Any(n => n != GlassesInUseNotice)) return M("notice-pending", HealthLevel.Error, HealthRepair.User);
        if (_log.PoseDead) return M("tracking-dead", HealthLevel.Error, HealthRepair.User);
        // The panel is held, or its loss has been pending for a while.
        if (_log.PanelHeld || _log.LossPendingSince is { } lp && now - lp >= LossPendingGrace)
            if (!_log.Ok) return M("browser-holds", HealthLevel.Error, HealthRepair.RestartRuntime);
        // A refusal, or two or more USB failures, count only while the log is not Ok. Within
        // SwitchGrace of mode trouble they show as switching.
        if (_log.Refused || _log.UsbFails >= 2)
        {
            if (!_log.Ok)
            {
                if (_log.ModeTroubleSince is { } s && (now - s) < SwitchGrace) return M("switching", HealthLevel.Info);
                return M("usb-unstable", HealthLevel.Error, HealthRepair.User);
            }
        }
        if (_log.SessionFailures > 0)
            return M("session-failed", HealthLevel.Error, HealthRepair.RestartRuntime, [_log.LastSessionError ?? ""]);
        if (_log.SwitchPendingSince is { } sw && now - sw >= StuckGrace)
            return M("runtime-stuck", HealthLevel.Error, HealthRepair.RestartRuntime);
        if (_log.IntegratedPort is { } integrated)
            return M("integrated-port", HealthLevel.Warn, HealthRepair.User, [integrated.Gpu, integrated.DisplayGpu]);
        if (_log.NoDiscretePort is { } noDiscrete)
            return M("no-discrete-port", HealthLevel.Warn, HealthRepair.None, [noDiscrete.Gpu, noDiscrete.DisplayGpu]);
        // Every app currently in session, not just the first one the page names.
        var apps = _log.Clients.Select(kv => new { Id = kv.Key, Name = kv.Value, Kind = KindOf(kv.Key, kv.Value) })
            .Where(c => !IsOurs(c.Kind))
            .Select(c => DisplayName(c.Kind, c.Name))
            .Distinct()
            .ToList();
        if (apps.Count > 0 && _log.Session)
            return M("app-in-xr", HealthLevel.Ok, HealthRepair.None, [string.Join(", ", apps)]);
        if (_log.Session) return M("in-xr", HealthLevel.Ok);

        if ((HagsOnNvidiaGpu() ?? _log.HagsOnGpu) is { } gpu)
            return M("hags-on", HealthLevel.Warn, HealthRepair.TurnOffHags, [gpu]);

        if (_log.Windows10) return M("windows-10", HealthLevel.Warn);
        if (_log.FirmwareOld) return M("firmware-old", HealthLevel.Info);
        return M("ready", HealthLevel.Ok);
    }

    /// <summary>
    /// One distinct app entering XR or leaving it, so the hub can say so in the
    /// diagnostic log: a lingering page was otherwise only visible through
    /// counting clients and runtime starts by hand.
    /// </summary>
    public event Action<XrAppEvent>? XrApp;

    /// <summary>The runtime run the log is at now.</summary>
    public int RuntimeRun { get { lock (_gate) return _log.Runs; } }

    public string? XrEndCause(int run) { lock (_gate) return ExternalXrEndCause(run); }
    /// <summary>Why an app that was in XR during <paramref name="run"/> is no longer there, as far as the log tells; null when it left on its own.</summary>
    private string? ExternalXrEndCause(int run)
    {
        // Any later run, or an exited one, means the runtime ended the app, whatever the other
        // flags say.
        if (run != _log.Runs || _log.Exited) return "runtime_quit";
        if (!_log.Attached) return "glasses_unplugged";
        return _log.DisplayGone ? "gpu_reset" : null;
    }

    /// <summary>The apps that entered or left XR since the last tick; null when there are none.</summary>
    private List<XrAppEvent>? TrackXrApps()
    {
        if (XrApp is null) return null;
        var current = new Dictionary<(int, int), string>();
        foreach (var (id, name) in _log.Clients)
        {
            // Clients without a process id are left out. They come back as arrivals once the log
            // ties them to one.
            if (!_log.ClientPids.ContainsKey(id)) continue; // only clients the log tied to a process
            var kind = KindOf(id, name).Kind;
            if (kind is ClientKind.LinkStandby or ClientKind.LinkWebXr) continue; // the hub's own sessions
            // The key includes the run, so the same client id in a new run counts as a new app:
            // the old one leaves and the new one arrives.
            current[(_log.Runs, id)] = kind switch
            {
                ClientKind.Chrome => "chrome",
                ClientKind.Edge => "edge",
                ClientKind.UnityEditor => "unity_editor",
                _ => NormalizeAppName(name),
            };
        }
        List<XrAppEvent>? events = null;
        foreach (var (key, app) in _xrApps)
            if (!current.ContainsKey(key)) (events ??= []).Add(new XrAppEvent(false, app, ExternalXrEndCause(key.Item1) ?? "app"));
        foreach (var (key, app) in current)
            if (!_xrApps.ContainsKey(key)) (events ??= []).Add(new XrAppEvent(true, app, null));
        _xrApps = current;
        return events;
    }

    /// <summary>
    /// An application's name as a short key: lower case, without a trailing
    /// version, letters and digits joined by underscores, at most 40 characters.
    /// </summary>
    public static string NormalizeAppName(string name)
    {
        // Drop a trailing version.
        var n = Regex.Replace(name.Trim(), @"[\s_-]*v?\d[\d.]*$", "", RegexOptions.IgnoreCase);
        // Anything else than letters and digits becomes one underscore.
        n = Regex.Replace(n.ToLowerInvariant(), @"[^a-z0-9]+", "_").Trim('_');
        // Example: "My Game" becomes "my_game". Names longer than 40 characters are cut, and an
        // empty result becomes "unknown".
        return n.Length == 0 ? "unknown" : n[..Math.Min(n.Length, 40)];
    }

    /// <summary>Events read from the runtime's log since the last tick.</summary>
    private List<RuntimeLogEvents.Event>? _runtimePending;
    public event Action<RuntimeLogEvents.Event>? RuntimeEvent;

    private RuntimeLogEvents _runtimeEvents
    {
        get
        {
            // Created on first use, with _clock. The delegates read _log when they are called, so
            // they must be called under _gate.
            return _runtimeEventsField
                ??= new(_clock)
                {
                    InXr = () => _log.Session,
                    FrontApp = FrontApp,
                };
        }
    }
    private RuntimeLogEvents? _runtimeEventsField;
    private RuntimeWerWatcher _wer => _werField ??= new(_host, _clock);
    private RuntimeWerWatcher? _werField;

    /// <summary>What has the glasses in front right now: the hub's own page, or a third-party app by name. Absent when no app is there.</summary>
    private (string kind, string? app)? FrontApp()
    {
        bool IsApp(int cid) => _log.Clients.TryGetValue(cid, out var n) && KindOf(cid, n).Kind != ClientKind.LinkStandby;
        // The foreground client is used when it is an app. Otherwise the highest client id that is
        // not the standby window is used.
        var owner = _log.Foreground is { } f && IsApp(f)
            ? (int?)f : _log.Clients.Keys.Where(IsApp).Select(k => (int?)k).Max();
        if (owner is not { } id) return null;
        var name = _log.Clients[id];
        return KindOf(id, name).Kind switch
        {
            ClientKind.LinkWebXr => ("liquid_webxr", null),
            ClientKind.Chrome => ("third_party", "chrome"),
            ClientKind.Edge => ("third_party", "edge"),
            ClientKind.UnityEditor => ("third_party", "unity_editor"),
            _ => ("third_party", NormalizeAppName(name)),
        };
    }

    private const string XrServiceSwitch = "--utility-sub-type=device.mojom.XRDeviceService";

    public int NoticesRaised() { Tick(force: true, readUsb: false); lock (_gate) return _log.NoticesRaised; }
    public UsbDeviceInfo? Glasses { get { lock (_gate) return _glasses; } }
    public bool FirmwareOld { get { lock (_gate) return _log.FirmwareOld; } }
    public string? ActiveApplicationName
    {
        get
        {
            lock (_gate)
            {
                if (!_log.Session) return null;
                var apps = _log.Clients
                    .Select(kv => new { Id = kv.Key, Name = kv.Value, Kind = KindOf(kv.Key, kv.Value) })
                    .Where(c => !IsOurs(c.Kind))
                    .Select(c => DisplayName(c.Kind, c.Name))
                    .Distinct()
                    .ToArray();
                return apps.Length == 0 ? null : string.Join(", ", apps);
            }
        }
    }
    public bool NoDirectMode { get { lock (_gate) return _log.NoDirectMode; } }
    public (string IntegratedAdapter, string Port)? IntegratedPort { get { lock (_gate) return _log.IntegratedPort; } }
    public (string IntegratedAdapter, string Port)? NoDiscretePort { get { lock (_gate) return _log.NoDiscretePort; } }
    public bool GpuNoDirectMode { get { lock (_gate) return _log.GpuNoDirectMode; } }
    public bool? CrossGpu { get { lock (_gate) return _log.CrossGpu; } }
    public bool HeadMounted { get { lock (_gate) return _headMounted; } }
    public DateTime? FallbackTo2dAt { get { lock (_gate) return _log.FallbackTo2dAt; } }
    public bool SessionActive { get { lock (_gate) return _log.Session; } }

    /// <summary>
    /// Asks the runtime to drop back to 2D through its named event; until it
    /// confirms or the grace passes, the state reads as switching. Returns true
    /// when the event could be set.
    /// </summary>
    public bool RequestTo2d()
    {
        lock (_gate) _to2dRequestedAt = _clock();
        // The request time is set before the event, so a failed SetNamedEvent still shows
        // switching until To2dGrace passes.
        return _host.SetNamedEvent(@"Local\dorvivia-to-2d");
    }

    public (int, int, int)? PanelMode { get { lock (_gate) return _log.PanelMode; } }
    public bool DirectMode { get { lock (_gate) return _log.DirectMode; } }
    public string? DirectModeProbe { get { lock (_gate) return _log.DirectModeProbe; } }

    /// <summary>
    /// What a client is called, as the user is meant to read it.
    /// </summary>
    private static string DisplayName((ClientKind Kind, string? Exe) c, string appName) =>
        c.Kind switch
        {
            // The executable, not the window title: a document's name is not the application's.
            ClientKind.App when c.Exe is { } exe
                && !string.Equals(appName.Replace(" ", ""), Path.GetFileNameWithoutExtension(exe).Replace(" ", ""), StringComparison.OrdinalIgnoreCase)
                => L.F("health.client.withExe", appName, exe),
            _ => KindName(c.Kind, appName),
        };

    private static string KindName(ClientKind kind, string appName) =>
        kind switch
        {
            ClientKind.LinkStandby => L.T("health.client.linkStandby"),
            ClientKind.LinkWebXr => L.T("health.client.linkWebXr"),
            ClientKind.Chrome => L.T("health.client.chrome"),
            ClientKind.Edge => L.T("health.client.edge"),
            ClientKind.UnityEditor => L.T("health.client.unityEditor"),
            _ => appName,
        };

    /// <summary>Whether the client is one of the hub's own.</summary>
    private static bool IsOurs((ClientKind Kind, string? Exe) c) =>
        c.Kind is ClientKind.LinkStandby or ClientKind.LinkWebXr;

    /// <summary>The later of two times, either of which may be missing.</summary>
    private static DateTime? Max(DateTime? a, DateTime? b) => a is null ? b : (b is null || a > b ? a : b);

    /// <summary>
    /// Once per runtime run, ends the hub's own browser XR processes, so they
    /// connect to the new runtime.
    /// </summary>
    public void EndBrowserXrForNewRuntime(string what)
    {
        // The newest service process stands for the current run.
        var fresh = ServiceStaleCheck.FindServiceProcesses(_host)
            .OrderBy(s => s.StartTime ?? DateTime.MinValue).LastOrDefault();
        if (fresh is null) return;
        lock (_xrEndedGate)
        {
            // One sweep per newest service pid. _xrEndedForRuntime starts at 0, so the first
            // service found always triggers a sweep.
            if (fresh.Pid == _xrEndedForRuntime) return;
            _xrEndedForRuntime = fresh.Pid;
        }
        foreach (var exe in BrowserExeNames)
            foreach (var pid in _host.FindProcessesByCommandLine(exe, XrServiceSwitch))
                EndBrowserXrProcess(pid, what, "so it connects to the new runtime", "pages cannot enter XR until it exits");
    }

    private readonly object _xrEndedGate = new();
    private int _xrEndedForRuntime;
    /// <summary>
    /// Ends a browser's XR process, but only one that descends from the hub
    /// itself; a browser the user opened is left alone.
    /// </summary>
    private void EndBrowserXrProcess(int pid, string what, string why, string ifStuck)
    {
        // A process that cannot be found gives null, which is not a descendant, so nothing is
        // killed and nothing is logged.
        if (!IsHubDescendant(_host.GetProcess(pid))) return;
        _hubLog("webxr", _host.KillProcess(pid)
            ? $"{what}: ended the browser's XR process {pid}, {why}"
            : $"{what}: could not end the browser's XR process {pid}; {ifStuck}");
    }

    private (ClientKind Kind, string? Exe) KindOf(int id, string appName)
    {
        // The hub's own standby window, by its title.
        if (appName.Contains("DORVIVIA Liquid", StringComparison.OrdinalIgnoreCase)
            || appName.Contains("Glasses Link", StringComparison.OrdinalIgnoreCase))
            return (ClientKind.LinkStandby, null);
        // The standby check by title comes before the pid lookup, so it applies even to clients
        // with no known process.
        if (!_log.ClientPids.TryGetValue(id, out var pid)) return (ClientKind.App, null);
        // Cached by client id and pid, so a reused pid under another client id is looked up again.
        // A missing process is not cached.
        if (_kinds.TryGetValue((id, pid), out var cached)) return cached;

        var p = _host.GetProcess(pid);
        if (p is null) return (ClientKind.App, null);
        var name = Path.GetFileName(p.Name);
        var kind = name.ToLowerInvariant() switch
        {
            "chrome.exe" => ClientKind.Chrome,
            "msedge.exe" => ClientKind.Edge,
            "unity.exe" => ClientKind.UnityEditor,
            _ => ClientKind.App,
        };
        // A process under the hub is the hub's own WebXR page, whatever its executable.
        if (IsHubDescendant(p)) kind = ClientKind.LinkWebXr;
        return _kinds[(id, pid)] = (kind, name);
    }

    /// <summary>
    /// The browsers the hub's own pages may be drawing XR on: the shell that
    /// opens the page and the one it enters its XR session under, which are two
    /// different executable names.
    /// </summary>
    private static readonly string[] BrowserExeNames = ["electron.exe", "DorviviaLiquidHub.exe"];

    /// <summary>The hub's parent process when it is one of the browser shells, else 0; looked up once.</summary>
    private int ShellPid()
    {
        if (_shellPid >= 0) return _shellPid;
        // The parent's name is compared both with and without the extension, since either form may
        // be reported.
        var parent = _host.GetProcess(Environment.ProcessId)?.ParentPid is int pp and > 0
            ? _host.GetProcess(pp) : null;
        return _shellPid = parent is not null
            && BrowserExeNames.Any(n => string.Equals(Path.GetFileNameWithoutExtension(n), parent.Name, StringComparison.OrdinalIgnoreCase)
                || string.Equals(n, parent.Name, StringComparison.OrdinalIgnoreCase))
            ? parent.Pid : 0;
    }

    /// <summary>Whether the process descends from the hub or its shell, walking at most six parents up.</summary>
    private bool IsHubDescendant(ProcessInfo? p)
    {
        var shell = ShellPid();
        for (var d = 0; d < 6; d++)
        {
            // The walk stops at a missing process or a pid of 0 or below. A chain deeper than six
            // parents counts as not the hub's.
            if (p?.ParentPid is not { } pp || pp <= 0) break;
            if (pp == Environment.ProcessId || pp == shell) return true;
            p = _host.GetProcess(pp);
        }
        return false;
    }
}
