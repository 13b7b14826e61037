/*
 * Holds the mutable state of one benchmark session: the fixed plan, runtime info and start time,
 * plus outcome, process ids, restart and switch counters, parsed logs, a timeline and events that
 * are updated as the run proceeds. Only the init properties are fixed after creation.
 */
using Link.Core.Logs;
using Link.Core.Monitoring;
using Link.Core.Runtime;

namespace Link.Core.Benchmark;

public sealed record TimelineEntry(long EpochMs, string Kind, string Text);

public sealed class SessionRecord
{
    public required string SessionId { get; init; }
    public required TestPlan Plan { get; init; }
    public required RuntimeInfo Runtime { get; init; }
    public DateTime StartedUtc { get; init; } = DateTime.UtcNow;
    public DateTime? EndedUtc { get; set; }
    /// <summary>
    /// Outcome starts as Failed, so a session that ends before anything sets it reads as failed.
    /// </summary>
    public SessionOutcome Outcome { get; set; } = SessionOutcome.Failed;
    public string? FailedStep { get; set; }
    public string? FailureMessage { get; set; }
    public List<string> ReportPaths { get; } = new();
    /// <summary>
    /// First report added, or null while ReportPaths is empty.
    /// </summary>
    public string? ReportPath => ReportPaths.FirstOrDefault();

    // The app currently under test; reassigned when switching to the other
    // installed version.
    public int? AppPid { get; set; }
    public string? AppName { get; set; }
    public int? ServicePid { get; set; }

    public List<TestApp> LaunchedApps { get; } = new();

    public int AppSwitches { get; set; }
    public int AppRestarts { get; set; }
    public int RuntimeRestarts { get; set; }
    public bool RenderLogOnDisk { get; set; }
    public long LogStartOffset { get; set; }

    public BenchmarkStatus? LastStatus { get; set; }
    public MonitorSnapshot? FinalMonitor { get; set; }
    public RenderLogParser RenderLog { get; } = new();
    public XrClientLog XrClients { get; } = new();
    public List<TimelineEntry> Timeline { get; } = new();
    public List<SessionEvent> Events { get; } = new();
    /// <summary>
    /// Recounted on every read by scanning Events for IsProblem; nothing is cached.
    /// </summary>
    public int ProblemCount => Events.Count(e => e.IsProblem);

    public void Log(string kind, string text)
    {
        // The Unix-millisecond UTC timestamp is taken at call time, so entries are appended in
        // call order.
        Timeline.Add(new TimelineEntry(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), kind, text));
    }
}
