/*
 * Runs an open-ended monitoring session over the service log and connected devices. Start creates
 * the session directory with a placeholder summary, marks where the log tail begins and takes the
 * render-log switch. Tick is then called repeatedly: each call pumps new log lines into the record
 * and, on alternate calls, polls devices, while Snapshot copies the current state for display.
 * Every pump stores a time/offset mark, which LogAround uses to map a timestamp back to a byte
 * range of the log. Stop finalizes the record only once, after which Save builds a bundle or
 * Discard deletes the directory.
 */
using System.Text;
using Link.Core.Bundle;
using Link.Core.Hosts;
using Link.Core.Localization;
using Link.Core.Logs;
using Link.Core.Monitoring;
using Link.Core.Reports;
using Link.Core.Runtime;

namespace Link.Core.Benchmark;

public sealed record LiveSnapshot(DateTime StartedUtc, IReadOnlyList<RenderLogBlock> BlocksSoFar, SessionKpis Kpis,
    int Blocks, IReadOnlyList<SessionEvent> Events, IReadOnlyList<string> Apps, MonitorSnapshot Devices,
    bool? RenderLogEnabled);

public sealed class LiveMonitor
{
    public const int RecentSeconds = 150;
    readonly IDeviceHost _host; readonly LinkSettings _settings;
    readonly DeviceMonitor _monitor;
    readonly object _gate = new();
    readonly ServiceLogTail _tail = new(LinkPaths.ServiceLog);
    readonly List<string> _appsSeen = [];
    /// <summary>
    /// Appended in time order by Start and by every pump, so later entries never have earlier times
    /// than earlier ones.
    /// </summary>
    readonly List<(DateTime utc, long offset)> _marks = [];
    bool _holdsSwitch, _stopped;
    int _tick;
    public LiveMonitor(IDeviceHost host, LinkSettings settings, RuntimeInfo runtime)
    {
        _host = host; _settings = settings;
        Record = new SessionRecord { SessionId = DateTime.Now.ToString("yyyyMMdd-HHmmss"), Plan = new TestPlan { Kind = TestPlanKind.Monitor, ProgramId = "", ProgramName = "" }, Runtime = runtime };
        // The exit callback pumps the log first, so the exit info for the pid reflects lines the
        // service has written up to now.
        _monitor = new DeviceMonitor(host, () => null, serviceExit: pid => { Pump(); return Record.XrClients.ExitOf(pid); });
        _monitor.EventRaised += e => { Record.Events.Add(e); Record.Log("event", e.Message); };
        Record.XrClients.Changed += e =>
        {
            XrClientEvents.Raise(_monitor, e);
            // App names are kept in first-connect order without duplicates, and Stop joins them
            // into the record's app name.
            if (e.Change == XrClientChange.Connected && e.AppName is { } a && !_appsSeen.Contains(a)) _appsSeen.Add(a);
        };
    }
    public SessionRecord Record { get; }
    string Dir => Path.Combine(LinkPaths.SessionsDir, Record.SessionId);
    public void Start()
    {
        lock (_gate)
        {
            Directory.CreateDirectory(Dir);
            // Skeleton summary, so recovery finds the session if monitoring dies.
            BundleBuilder.WriteJson(Path.Combine(Dir, "summary.json"), new
            {
                schema = "dorvivia-link-bundle/1", sessionId = Record.SessionId, installId = _settings.InstallId,
                readerOs = "windows", startedUtc = Record.StartedUtc, outcome = "aborted", appName = "monitor",
                reportText = L.T("session.monitor.unsaved"), plan = new { kind = Record.Plan.Kind.ToString().ToLowerInvariant(), name = Record.Plan.Name },
                incident = new { inProgress = true },
            });
            Record.RenderLogOnDisk = true;
            // The offsets recorded here become the first mark, so LogAround has a lower bound from
            // the start of monitoring.
            _tail.MarkStart();
            Record.LogStartOffset = _tail.StartOffset;
            _marks.Add((DateTime.UtcNow, _tail.Offset));
            Record.Log("monitor", "live monitor started");
            Record.Log("renderlog", MarkerSwitch.RenderLog.Acquire());
            // Lets Stop release the switch exactly once, even if Stop is reached again through
            // Save or Discard.
            _holdsSwitch = true;
            _monitor.Poll();
        }
    }
    /// <summary>One turn of the loop: the log is pumped every turn, devices are polled every other turn.</summary>
    public void Tick()
    {
        // The counter starts at 0, so ticks 0, 2, 4 poll devices and every tick pumps the log.
        lock (_gate) { if (_stopped) return; Pump(); if (_tick++ % 2 == 0) _monitor.Poll(); }
    }
    public LiveSnapshot Snapshot()
    {
        lock (_gate)
        {
            var blocks = Record.RenderLog.Blocks;
            // The lists are copied under the lock, so the snapshot does not change when later
            // pumps add blocks or events.
            return new(Record.StartedUtc, blocks.ToList(), SessionReport.ComputeKpis(blocks, Record.Events),
                blocks.Count, Record.Events.ToList(), Record.XrClients.Connected.Select(c => c.Name ?? "?").ToList(), _monitor.Last,
                Record.RenderLog.RenderLogEnabled);
        }
    }
    public void Stop()
    {
        lock (_gate)
        {
            // Makes repeated calls harmless, because Save and Discard both call Stop first.
            if (_stopped) return; _stopped = true;
            Pump();
            Record.FinalMonitor = _monitor.Poll(); _monitor.Flush();
            Record.EndedUtc = DateTime.UtcNow; Record.Outcome = SessionOutcome.Completed;
            Record.AppName = _appsSeen.Count > 0 ? string.Join(", ", _appsSeen) : null;
            Record.Log("monitor", "live monitor stopped");
            if (_holdsSwitch)
            {
                _holdsSwitch = false;
                if (MarkerSwitch.RenderLog.Release() is { } action) Record.Log("renderlog", action);
            }
        }
    }
    /// <summary>Stops and writes the bundle like any session.</summary>
    public BundleResult Save(RuntimeSnapshot runtime)
    {
        Stop();
        lock (_gate) return new BundleBuilder(_host, _settings).Build(Record, runtime, null, _tail, userNote: "");
    }
    public void Discard()
    {
        Stop();
        lock (_gate) { try { if (Directory.Exists(Dir)) Directory.Delete(Dir, true); } catch { } }
    }
    /// <summary>Log lines written from 1.5 s before to 0.5 s after <paramref name="utc"/>, at most 1 MiB.</summary>
    public IReadOnlyList<string> LogAround(DateTime utc)
    {
        lock (_gate)
        {
            if (_marks.Count == 0) return [];
            // Example with marks at 0, 1, 2 and 3 s and utc at 2.6 s: from is the mark at 1 s,
            // because 1 ≤ 1.1. No mark reaches 3.1 s, so to falls back to the last mark at 3 s.
            var from = _marks.LastOrDefault(m => m.utc <= utc.AddSeconds(-1.5), _marks[0]);
            var to = _marks.FirstOrDefault(m => m.utc >= utc.AddSeconds(0.5), _marks[^1]);
            // An empty list means there are no marks yet, and null means the range or the read
            // could not be used.
            if (to.offset < from.offset) return null;
            try
            {
                using var fs = new FileStream(_tail.Path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
                if (to.offset > fs.Length) return null;
                // When the range exceeds 1 MiB, only its last 1 MiB, ending at to.offset, is read,
                // so the first line may be cut.
                var len = Math.Min(to.offset - from.offset, 1L << 20);
                var buf = new byte[len];
                fs.Seek(to.offset - len, SeekOrigin.Begin);
                var n = fs.ReadAtLeast(buf, buf.Length, throwOnEndOfStream: false);
                return Encoding.UTF8.GetString(buf, 0, n).Split('\n').Select(l => l.TrimEnd('\r')).Where(l => l.Length > 0).ToList();
            }
            catch { return null; }
        }
    }
    /// <summary>Adds the performance flags as session events.</summary>
    public void AddFlags(IEnumerable<PerfFlag> flags)
    {
        lock (_gate)
        {
            foreach (var f in flags)
            {
                // StartSeconds counts from the session start and is converted to Unix milliseconds
                // for the event time.
                var atMs = new DateTimeOffset(Record.StartedUtc.AddSeconds(f.StartSeconds)).ToUnixTimeMilliseconds();
                Record.Events.Add(new SessionEvent(atMs, Kind: "flag", Message: f.Text, IsProblem: true, Code: "perf.flag", Data: DeviceMonitor.Data(
                    ("metric", f.Kind.ToString().ToLowerInvariant()), ("worst", Math.Round(f.Worst, 1)), ("threshold", Math.Round(f.Threshold, 1)), ("seconds", Math.Round(f.Seconds)))));
            }
        }
    }
    void Pump()
    {
        var added = _tail.ReadNewLines();
        _marks.Add((DateTime.UtcNow, _tail.Offset));
        // The mark is stored even when nothing was read, so idle periods still map times to
        // offsets.
        if (added.Count == 0) return;
        Record.RenderLog.Feed(added, null);
        Record.XrClients.Feed(added, null);
        var raw = Record.RenderLog.RawRenderLogLines;
        // Clear runs only after a successful append, so lines from a failed write are retried on
        // the next pump.
        if (raw.Count > 0) { try { File.AppendAllLines(Path.Combine(Dir, "renderlog.txt"), raw, new UTF8Encoding(false)); raw.Clear(); } catch { } }
        if (Record.RenderLog.LastServicePid is { } pid && pid != Record.ServicePid)
        {
            Record.ServicePid = pid;
            Record.Log("service", $"runtime service pid={pid} (from log)");
        }
    }
}
