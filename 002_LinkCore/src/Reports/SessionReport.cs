using Link.Core.Benchmark;
using Link.Core.Bundle;
using Link.Core.Logs;
using Link.Core.Monitoring;

namespace Link.Core.Reports;

/// <summary>Read a saved session from disk (a folder, or an extracted bundle) into render-log blocks,
/// timestamped events, and benchmark + device sections — what the Sessions page shows and the PDF is
/// made from.</summary>
public sealed class SessionReport
{
    public required string Directory { get; init; }
    public required string Id { get; init; }
    public string Outcome { get; init; } = "unknown";
    public bool Imported { get; init; }
    public string? ZipPath { get; init; }
    public DateTime? StartedUtc { get; init; }
    public DateTime? EndedUtc { get; init; }
    public string? FailureMessage { get; init; }
    public string? FailedStep { get; init; }

    /// <summary>What was running — a plan kind (standard/extended) or what the user launched.</summary>
    public string PlanKind { get; init; } = "";
    public string PlanName { get; init; } = "";
    public int? PlanMixedLevel { get; init; }
    public int? PlanDurationMinutes { get; init; }
    public string? PlanProgramName { get; init; }
    public string? PlanSwitchMode { get; init; }
    public int? PlanSwitchIntervalSeconds { get; init; }
    public int? PlanSwitches { get; init; }
    public bool PlanRestartApp { get; init; }
    public UserFeedback? Feedback { get; init; }
    public bool PlanRestartRuntime { get; init; }

    /// <summary>Glasses the session ran on, and their runtime (renderer) version.</summary>
    public string? GlassesModel { get; init; }
    public string? GlassesFirmware { get; init; }
    public string? GlassesDisplayMode { get; init; }
    public int? GlassesDisplayHz { get; init; }
    public string? RuntimeVersion { get; init; }

    /// <summary>What kind of machine this is — a desktop, a laptop, or a handheld.</summary>
    public string? DeviceFamily { get; init; }
    public string? Note { get; init; }

    /// <summary>The machine the session ran on, as recorded in device.json (older sessions fall back to
    /// the benchmark samples).</summary>
    public string? DeviceModel { get; init; }
    public string? Os { get; init; }
    public string? Cpu { get; init; }
    public string? Gpu { get; init; }
    public string? LinkVersion { get; init; }
    public SessionKpis? Kpis { get; init; }
    public IReadOnlyList<KeyValuePair<string, string>> DeviceFacts { get; init; } = Array.Empty<KeyValuePair<string, string>>();
    public IReadOnlyList<KeyValuePair<string, string>> RuntimeFacts { get; init; } = Array.Empty<KeyValuePair<string, string>>();
    /// <summary>Setup checks (quick/full diagnostic): each id with its glyph + summary.</summary>
    public IReadOnlyList<KeyValuePair<string, string>> CheckFacts { get; init; } = Array.Empty<KeyValuePair<string, string>>();
    public IReadOnlyList<SessionFile> Files { get; init; } = Array.Empty<SessionFile>();
    public IReadOnlyList<RenderLogBlock> Blocks { get; init; } = Array.Empty<RenderLogBlock>();
    public IReadOnlyList<SessionEvent> Events { get; init; } = Array.Empty<SessionEvent>();
    public IReadOnlyList<BenchmarkReportFile> Benchmarks { get; init; } = Array.Empty<BenchmarkReportFile>();
    /// <summary>Late warp frames read from the render log.</summary>
    public IReadOnlyList<WarpLateFrame> WarpLates { get; init; } = Array.Empty<WarpLateFrame>();
    /// <summary>Points where an app's frames stopped arriving for a stretch — worse than a single miss.</summary>
    public IReadOnlyList<SlamStall> SlamStalls { get; init; } = Array.Empty<SlamStall>();
    /// <summary>Window renders dropped.</summary>
    public IReadOnlyList<WindowDrop> WindowDrops { get; init; } = Array.Empty<WindowDrop>();
    public IReadOnlyList<WarpDropFrame> WarpDrops { get; init; } = Array.Empty<WarpDropFrame>();
    /// <summary>The runtime's session failures — from the recorded events, or else from the runtime
    /// log the session carries.</summary>
    public IReadOnlyList<RuntimeSessionFailure> SessionFailures { get; init; } = Array.Empty<RuntimeSessionFailure>();
    public IReadOnlyList<DisplayFact> Displays { get; init; } = Array.Empty<DisplayFact>();
    public IReadOnlyList<GpuFact> Gpus { get; init; } = Array.Empty<GpuFact>();
    public IReadOnlyList<CheckFact> Checks { get; init; } = Array.Empty<CheckFact>();
    /// <summary>A "X App stopped responding" balloon naming the client, when one appeared; else null.</summary>
    public string? CompositorBanner { get; init; }

    /// <summary>How many times the runtime session started during the workload.</summary>
    public int SessionStarts { get; init; }
    public bool? HasBattery { get; init; }
    public bool? OnAcPower { get; init; }
    public string? PowerPlan { get; init; }

    /// <summary>Times in these reports are recorded as UTC; disk ids are local names (for people reading
    /// the file list). One helper that knows which is which, so nothing hand-labels it [UTC] or parses
    /// the local string back as UTC.</summary>
    public DateTime? StartedLocal => StartedUtc?.ToLocalTime();
    public TimeSpan? Duration => StartedUtc is not null && EndedUtc is not null ? EndedUtc.Value - StartedUtc.Value : null;
    /// <summary>True when a real render log came off the disk.</summary>
    public bool HasRenderLog => Blocks.Count > 0;

    /// <summary>Session time zero — the start of the recorded workload. Event timestamps are plotted as
    /// seconds since this, so every chart across <em>every</em> session shares one origin (not each file's
    /// first timestamp).</summary>
    public DateTime Origin => StartedUtc ?? Blocks.FirstOrDefault()?.ArrivedUtc
        ?? (Events.Count > 0 ? DateTimeOffset.FromUnixTimeMilliseconds(Events[0].EpochMs).UtcDateTime : DateTime.UtcNow);

    /// <summary>Seconds since <see cref="Origin"/> for a timestamp (UTC).</summary>
    public double SecondsOf(DateTime utc) => (utc - Origin).TotalSeconds;
    /// <summary>Seconds since <see cref="Origin"/> for an event's epoch-ms stamp.</summary>
    public double SecondsOf(long epochMs) => SecondsOf(DateTimeOffset.FromUnixTimeMilliseconds(epochMs).UtcDateTime);
    /// <summary>How long the session ran, in seconds since <see cref="Origin"/>.</summary>
    public double EndSeconds
    {
        get
        {
            double v = 0;
            // Starts at 0, so the result is never negative and is 0 when there is nothing to
            // measure.
            if (EndedUtc is { } e) v = Math.Max(v, SecondsOf(e));
            if (Blocks.Count > 0) v = Math.Max(v, SecondsOf(Blocks[^1].ArrivedUtc));
            if (Events.Count > 0) v = Math.Max(v, SecondsOf(Events[^1].EpochMs));
            return v;
        }
    }

    /// <summary>One session folder, read just enough for the Sessions list.</summary>
    public static SessionListEntry? TryReadEntry(string dir, bool imported)
    {
        using var doc = JsonRead.TryParseFile(Path.Combine(dir, "summary.json"));
        if (doc is null) return null;
        var s = doc.RootElement;
        // The folder name stands in as the id when the summary has none, and FindZip uses that
        // same id.
        var id = JsonRead.Str(s, "sessionId") ?? Path.GetFileName(dir);
        return new SessionListEntry(dir, id,
            JsonRead.Date(s, "startedUtc") ?? ParseIdAsLocal(id),
            PlanDisplayName(JsonRead.Str(s, "plan", "kind"), JsonRead.Str(s, "plan", "name")),
            JsonRead.Str(s, "outcome") ?? "unknown",
            JsonRead.Str(s, "glasses", "model") ?? JsonRead.Str(s, "deviceModel"),
            JsonRead.Num(s, "headline", "appFpsAvg"),
            (int)(JsonRead.Num(s, "events", "problems") ?? 0),
            (int)(JsonRead.Num(s, "renderlog", "blocks") ?? 0),
            imported,
            FindZip(dir, id));
    }

    public static SessionReport Load(string dir, bool imported)
    {
        using var doc    = JsonRead.TryParseFile(Path.Combine(dir, "summary.json"));
        // When summary.json is missing, s is a default JsonElement, so every read of it below is
        // guarded by sessionKnown rather than relying on what the reader does with an undefined
        // element.
        var s            = doc?.RootElement ?? default;
        // Genuine absence tests the document, not a `default` element.
        var sessionKnown = doc is not null;
        var id           = sessionKnown ? JsonRead.Str(s, "sessionId") ?? Path.GetFileName(dir) : Path.GetFileName(dir);

        var renderLog    = ReadRenderLogData(Path.Combine(dir, "renderlog.txt"));

        var allEvents    = ReadEvents(Path.Combine(dir, "events.jsonl"));
        // Mode switches are merged before the runtime sessions are counted, so the failure and
        // start counts and the stored Events all see the same merged list.
        var events       = DeviceMonitor.MergeModeSwitches(allEvents);

        // The host's runtime sessions, from the recorded events or else the runtime log.
        var (sessionFailures, sessionStarts) = ReadRuntimeSessions(events, Path.Combine(dir, "logs"));
        var benchmarks   = new List<BenchmarkReportFile>();
        var reportDir    = Path.Combine(dir, "report");
        if (System.IO.Directory.Exists(reportDir))
            foreach (var f in System.IO.Directory.EnumerateFiles(reportDir, "*.json").OrderBy(f => f))
            {
                var b = BenchmarkReportFile.TryLoad(f);
                // Reports with no workloads are left out.
                if (b is { Workloads.Count: > 0 })
                    benchmarks.Add(b);
            }

        using var device  = JsonRead.TryParseFile(Path.Combine(dir, "device.json"));
        using var runtime = JsonRead.TryParseFile(Path.Combine(dir, "runtime.json"));
        var d  = device?.RootElement;
        var rt = runtime?.RootElement;

        // The GPU the benchmark self-reports wins; else device.json.
        var gpu = benchmarks.Select(b => b.Gpu).LastOrDefault(n => !string.IsNullOrWhiteSpace(n));
        if (gpu is null && d is not null)
        {
            // The glasses' own adapter wins over the machine's GPU list.
            var pick = JsonRead.Arr(d.Value, "displays").FirstOrDefault(dp =>
                (JsonRead.Str(dp, "name") ?? "").Contains("DORVIVIA", StringComparison.OrdinalIgnoreCase)
                || (JsonRead.Num(dp, "Height") == 1200 && (JsonRead.Num(dp, "Width") == 1920 || JsonRead.Num(dp, "Width") == 3840)));
            // When no display matches, FirstOrDefault returns a default element whose kind is not
            // Object, and this check turns that into null.
            gpu = pick.ValueKind == System.Text.Json.JsonValueKind.Object ? JsonRead.Str(pick, "adapter") : null;

            // Else the last GPU that reports VRAM, then the first named one.
            var gpuItems  = JsonRead.Arr(d.Value, "gpus").ToList();
            // Both "Name" and "name" are accepted, because either casing may appear in
            // device.json.
            if (gpu is null) gpu = gpuItems.Where(g => (JsonRead.Num(g, "vramBytes") ?? 0) > 0)
                .Select(g => JsonRead.Str(g, "Name") ?? JsonRead.Str(g, "name")).LastOrDefault(n => !string.IsNullOrEmpty(n));
            if (gpu is null) gpu = gpuItems.Select(g => JsonRead.Str(g, "Name") ?? JsonRead.Str(g, "name")).FirstOrDefault(n => !string.IsNullOrEmpty(n));
        }

        var checks = new List<KeyValuePair<string, string>>();
        var checkFacts = new List<CheckFact>();
        if (sessionKnown)
            foreach (var cr in JsonRead.Arr(s, "checks"))
            {
                checks.Add(new KeyValuePair<string, string>(
                    JsonRead.Str(cr, "id") ?? "?",
                    $"{StatusText(JsonRead.Str(cr, "status"))}  {JsonRead.Str(cr, "summary") ?? JsonRead.Str(cr, "Summary") ?? ""}".Trim()));
                checkFacts.Add(new CheckFact(
                    JsonRead.Str(cr, "id") ?? "?",
                    JsonRead.Str(cr, "status") ?? "",
                    JsonRead.Str(cr, "summary") ?? JsonRead.Str(cr, "Summary") ?? ""));
            }

        var displays = new List<DisplayFact>();
        var gpus     = new List<GpuFact>();
        if (d is not null)
        {
            foreach (var dp in JsonRead.Arr(d.Value, "displays"))
                displays.Add(new DisplayFact(
                    JsonRead.Str(dp, "name") ?? "",
                    (int)(JsonRead.Num(dp, "Width") ?? 0),
                    (int)(JsonRead.Num(dp, "Height") ?? 0),
                    (int?)JsonRead.Num(dp, "hz"),
                    JsonRead.Bool(dp, "IsPrimary") ?? false,
                    JsonRead.Str(dp, "adapter")));
            foreach (var g in JsonRead.Arr(d.Value, "gpus"))
                gpus.Add(new GpuFact(
                    JsonRead.Str(g, "Name") ?? JsonRead.Str(g, "name") ?? "",
                    JsonRead.Str(g, "driver"),
                    (long?)JsonRead.Num(g, "vramBytes")));
        }

        var files = new List<SessionFile>();
        try
        {
            // Paths use forward slashes whatever the platform. If enumeration fails partway, the
            // files listed so far are kept.
            foreach (var f in System.IO.Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories).OrderBy(f => f))
                files.Add(new SessionFile(Path.GetRelativePath(dir, f).Replace('\\', '/'), f, new FileInfo(f).Length));
        }
        catch { }

        return new SessionReport
        {
            Directory = dir,
            Id        = id,
            Imported  = imported,
            ZipPath   = FindZip(dir, id),
            StartedUtc = (sessionKnown ? JsonRead.Date(s, "startedUtc") : null) ?? ParseIdAsLocal(id),
            EndedUtc   = sessionKnown ? JsonRead.Date(s, "endedUtc") : null,
            Outcome    = sessionKnown ? JsonRead.Str(s, "outcome") ?? "unknown" : "unknown",
            FailureMessage = sessionKnown ? JsonRead.Str(s, "failureMessage") : null,
            PlanKind   = sessionKnown ? JsonRead.Str(s, "plan", "kind") ?? "standard" : "standard",
            PlanName   = sessionKnown ? PlanDisplayName(JsonRead.Str(s, "plan", "kind"), JsonRead.Str(s, "plan", "name")) : TestPlan.NameOf(TestPlanKind.Standard),
            PlanMixedLevel = sessionKnown ? (int?)JsonRead.Num(s, "plan", "mixedLevel") : null,
            PlanDurationMinutes = sessionKnown ? (int?)JsonRead.Num(s, "plan", "durationMinutes") : null,
            PlanProgramName = sessionKnown ? JsonRead.Str(s, "plan", "programName") : null,
            PlanSwitchMode = sessionKnown ? JsonRead.Str(s, "plan", "switchMode") : null,
            PlanSwitchIntervalSeconds = sessionKnown ? (int?)JsonRead.Num(s, "plan", "switchIntervalSeconds") : null,
            PlanSwitches = sessionKnown ? (int?)JsonRead.Num(s, "plan", "switches") : null,
            PlanRestartApp = sessionKnown && JsonRead.Bool(s, "plan", "restartAppOnCrash") == true,
            Feedback         = sessionKnown ? ReadFeedback(s) : null,
            PlanRestartRuntime = sessionKnown && JsonRead.Bool(s, "plan", "restartRuntimeOnCrash") == true,
            GlassesModel    = sessionKnown ? JsonRead.Str(s, "glasses", "model") : null,
            GlassesFirmware = (sessionKnown ? JsonRead.Str(s, "glasses", "firmware") : null)
                ?? FirmwareFromLog(Path.Combine(dir, "logs"), sessionKnown ? JsonRead.Str(s, "glasses", "pid") : null),
            GlassesDisplayMode = sessionKnown ? JsonRead.Str(s, "glasses", "displayMode") : null,
            GlassesDisplayHz   = sessionKnown ? (int?)JsonRead.Num(s, "glasses", "displayHz") : null,
            RuntimeVersion = (sessionKnown ? JsonRead.Str(s, "runtime", "version") : null)
                ?? (rt is { } r ? JsonRead.Str(r, "used", "version") : null),
            LinkVersion = sessionKnown ? JsonRead.Str(s, "linkVersion") : null,
            DeviceModel = (d is { } dd ? JsonRead.Str(dd, "model") : null) ?? benchmarks.LastOrDefault()?.DeviceModel,
            DeviceFamily = d is { } dx ? JsonRead.Str(dx, "family") : null,
            Note = ReadNote(Path.Combine(dir, "note.txt")),
            Os           = d is { } d2 ? JsonRead.Str(d2, "os") : null,
            Cpu          = d is { } d3 ? JsonRead.Str(d3, "cpu") : null,
            Gpu          = gpu,
            Blocks       = renderLog.Blocks,
            Events       = events,
            Benchmarks   = benchmarks,
            DeviceFacts  = d is { } d4 ? JsonRead.Flatten(d4, "", 400) : Array.Empty<KeyValuePair<string, string>>(),
            RuntimeFacts = rt is { } r4 ? JsonRead.Flatten(r4, "", 400) : Array.Empty<KeyValuePair<string, string>>(),
            CheckFacts   = checks,
            Files        = files,
            Kpis         = ComputeKpis(renderLog.Blocks, events),
            FailedStep   = sessionKnown ? JsonRead.Str(s, "failedStep") : null,
            WarpLates    = renderLog.WarpLates,
            SlamStalls   = renderLog.SlamStalls,
            WindowDrops  = renderLog.WindowDrops,
            WarpDrops    = renderLog.WarpDrops,
            CompositorBanner = renderLog.CompositorBanner,
            SessionFailures  = sessionFailures,
            SessionStarts    = sessionStarts,
            Displays     = displays,
            Gpus         = gpus,
            Checks       = checkFacts,
            HasBattery   = d is { } d5 ? JsonRead.Bool(d5, "power", "HasBattery") : null,
            OnAcPower    = d is { } d6 ? JsonRead.Bool(d6, "power", "OnAcPower") : null,
            PowerPlan    = d is { } d7 ? JsonRead.Str(d7, "power", "PowerPlan") : null,
        };
    }

    /// <summary>Firmware the glasses' MCU reported this session — which, unlike the device manager, comes
    /// down this very cable. Reads the runtime's log, keyed by the session's own glasses PID when known.</summary>
    private static string? FirmwareFromLog(string logsDir, string? pidHex)
    {
        try
        {
            // The first of the two log names that exists is used, and the other is not read.
            var log = new[] { "dorvivia.log", "monado.log" }.Select(n => Path.Combine(logsDir, n)).FirstOrDefault(File.Exists);
            if (log is null) return null;
            var fw = Glasses.RuntimeFirmwareLog.Parse(File.ReadLines(log));
            // The PID is read as bare hex. With no usable PID, a single firmware entry is taken as
            // the answer. Several entries with no match give null rather than a guess.
            return pidHex is not null && int.TryParse(pidHex, System.Globalization.NumberStyles.HexNumber,
                       System.Globalization.CultureInfo.InvariantCulture, out int pid) && fw.TryGetValue(pid, out var r) ? r.Version
                 : fw.Count == 1 ? fw.Values.First().Version
                 : null;
        }
        catch { return null; }
    }

    /// <summary>One place for the host's runtime sessions. The structured events are the ledger —
    /// recorded by whichever step ran (quick/full diagnostic, doctor), which survives the log rotation
    /// the runtime does every time it starts and rotates away its own record. The logs remain the
    /// fallback for sessions that predate the events.</summary>
    private static (IReadOnlyList<RuntimeSessionFailure> Failures, int Starts) ReadRuntimeSessions(
        IReadOnlyList<SessionEvent> events, string logsDir)
    {
        int starts = events.Count(e => e.Code == "xr.session.started");
        var failures = events.Where(e => e.Code == "xr.session.failed").Select(e =>
        {
            string? V(string key) => e.Data is not null && e.Data.TryGetValue(key, out var val) ? val : null;
            return new RuntimeSessionFailure(e.EpochMs, int.TryParse(V("code"), out var c) ? c : null,
                V("firmwareWarning") == "true", V("windowPath") == "true", V("compositorInit") == "true",
                (V("evidence") ?? "").Split('\n', StringSplitOptions.RemoveEmptyEntries));
        }).ToList();
        // Failures recorded as events win outright. The runtime log is read only when there are
        // none, because the runtime rotates it on each start.
        if (failures.Count > 0) return (failures, starts);

        try
        {
            var log = new[] { "dorvivia.log", "monado.log" }.Select(n => Path.Combine(logsDir, n)).FirstOrDefault(File.Exists);
            if (log is null) return (failures, starts);
            var parsed = new XrClientLog();
            parsed.Feed(File.ReadLines(log), null);
            // Failures taken from the log have no timestamp, so their epoch is null.
            failures = parsed.Events.Where(e => e.Change == XrClientChange.SessionFailed && e.Failure is not null)
                .Select(e => new RuntimeSessionFailure(null, e.Failure!.Code, e.Failure.FirmwareWarning,
                    e.Failure.WindowPath, e.Failure.CompositorInit, e.Failure.Evidence)).ToList();
            // Starts keep the larger of the two counts, since the events and the log can each miss
            // starts the other saw.
            starts = Math.Max(starts, parsed.Events.Count(e => e.Change == XrClientChange.SessionStarted));
        }
        catch { /* keep what the events said */ }
        return (failures, starts);
    }

    private static string? ReadNote(string path)
    {
        try
        {
            if (!File.Exists(path)) return null;
            var text = File.ReadAllText(path).Trim();
            // Whitespace-only notes count as absent. Longer notes are cut to 2000 characters and
            // marked with an ellipsis.
            return text.Length == 0 ? null : text.Length > 2000 ? text[..2000] + "…" : text;
        }
        catch { return null; }
    }

    // ---------- parsing ----------

    /// <summary>Real renderer lines (folding the XR-state continuations) as timestamped blocks.</summary>
    public static List<RenderLogBlock> ReadRenderLog(string path) => ReadRenderLogData(path).Blocks;

    public static RenderLogParser ReadRenderLogData(string path)
    {
        var parser = new RenderLogParser();
        try
        {
            if (!File.Exists(path)) return parser;
            foreach (var raw in File.ReadLines(path))
            {
                // Each line is "<epoch-ms> <message>"; the parser expects the [RENDER_LOG] tag, placed
                // after a leading warning sign when there is one.
                int sp = raw.IndexOf(' ');
                // Lines without a numeric epoch before the first space are skipped, and so is a
                // line that starts with a space.
                if (sp > 0 && long.TryParse(raw.AsSpan(0, sp), out long tMs))
                {
                    string rest = raw[(sp + 1)..];
                    const string Legacy = "[RENDER_LOG] ";
                    // The tag goes after the warning sign, not before it, so the parser still sees
                    // the warning sign first.
                    string message = rest.StartsWith(RenderLogParser.WarnMark, StringComparison.Ordinal)
                        ? RenderLogParser.WarnMark + Legacy + rest[RenderLogParser.WarnMark.Length..]
                        : Legacy + rest;
                    parser.FeedLine(message, DateTimeOffset.FromUnixTimeMilliseconds(tMs).UtcDateTime);
                }
            }
        }
        catch { }
        return parser;
    }

    /// <summary>Structured events from the bundle (one JSON per line), oldest first.</summary>
    public static List<SessionEvent> ReadEvents(string path)
    {
        var list = new List<SessionEvent>();
        foreach (var o in JsonRead.ReadValueStream(path))
        {
            // Events with no numeric "t" are dropped, because every chart positions them by that
            // time.
            if (JsonRead.Num(o, "t") is not { } t) continue;
            var kind    = JsonRead.Str(o, "kind") ?? "";
            var problem = JsonRead.Bool(o, "problem") ?? false;
            Dictionary<string, string>? data = null;
            if (o.TryGetProperty("data", out var dE) && dE.ValueKind == System.Text.Json.JsonValueKind.Object)
            {
                data = new Dictionary<string, string>();
                foreach (var p in dE.EnumerateObject())
                    data[p.Name] = p.Value.ValueKind == System.Text.Json.JsonValueKind.String
                        ? p.Value.GetString() ?? "" : p.Value.GetRawText();
            }
            var storedCode = JsonRead.Str(o, "code");
            // Older lines without a stored code get one inferred from their kind and problem flag.
            var code = !string.IsNullOrEmpty(storedCode) ? storedCode : EventCodes.Infer(kind, problem);
            list.Add(new SessionEvent((long)t, kind, JsonRead.Str(o, "text") ?? "", problem, code, data));
        }
        // OrderBy is stable, so events with the same timestamp keep their file order.
        return list.OrderBy(e => e.EpochMs).ToList();
    }

    // ---------- the benchmark block grid ----------

    public static SessionKpis? ComputeKpis(IReadOnlyList<RenderLogBlock> blocks, IReadOnlyList<SessionEvent> events)
    {
        int problems = events.Count(e => e.IsProblem);
        // Without a render log every rate is null, but the problem count from the events is still
        // reported.
        if (blocks.Count == 0) return new SessionKpis(0, null, null, null, null, null, null, null, null, null, problems);
        var fps   = blocks.Where(b => b.AppFps is > 0).Select(b => (double)b.AppFps!.Value).OrderBy(v => v).ToList();
        double? fpsAvg = fps.Count > 0 ? fps.Average() : null;
        // fps is sorted ascending, so this takes the value at index floor((n-1)*0.05), a low-end
        // sample rather than the minimum. With 101 samples that is index 5; with a single sample
        // it is index 0, the only value.
        double? fpsLow5 = fps.Count > 0 ? fps[(int)Math.Floor((fps.Count - 1) * 0.05)] : null;

        var att = blocks.Where(b => b.OnTime is not null && b.DrawTop is > 0).ToList();
        // This is a percentage of summed counts, not an average of per-block ratios, so busy
        // blocks weigh more. For example, 90 on time out of 100 drawn gives 90. Only blocks with a
        // positive DrawTop count, which keeps the divisor above zero.
        double? pass = att.Count > 0 ? 100.0 * att.Sum(b => b.OnTime!.Value) / att.Sum(b => b.DrawTop!.Value) : null;
        // Each block counts as one sixtieth of a minute, so the per-minute rates come from the
        // block count, not from wall-clock time. For example, 120 blocks give 2 minutes, and 30
        // drops give 15 per minute.
        double minutes = blocks.Count / 60.0;
        int drops = blocks.Sum(b => b.DropTotal), late = blocks.Sum(b => b.AppLate ?? 0);
        var m2p  = blocks.Where(b => b.M2pAvg is not null).Select(b => b.M2pAvg!.Value).ToList();
        // Cost is averaged only over blocks where the app was actually producing frames, so idle
        // blocks don't pull the mean down.
        var cost = blocks.Where(b => b.AppCostAvg is not null && b.AppFps is > 0).Select(b => b.AppCostAvg!.Value).ToList();
        return new SessionKpis(blocks.Count, fpsAvg, fpsLow5, pass, drops, minutes > 0 ? drops / minutes : null,
            late, minutes > 0 ? late / minutes : null, m2p.Count > 0 ? m2p.Average() : null,
            cost.Count > 0 ? cost.Average() : null, problems);
    }

    // ---------- helpers ----------

    /// <summary>The user's own click on the survey — null when unanswered (presets have no "notWorn").</summary>
    private static UserFeedback? ReadFeedback(System.Text.Json.JsonElement s)
    {
        bool answered = false;
        bool? Read(string key)
        {
            // Any boolean answer, or an explicit "notWorn", marks the survey as answered. A survey
            // with all three keys absent yields null, not a feedback made of nulls.
            if (JsonRead.Bool(s, "feedback", key) is { } b) { answered = true; return b; }
            if (JsonRead.Str(s, "feedback", key) == "notWorn") answered = true;
            return null;
        }
        var result = new UserFeedback(Read("latency"), Read("frameDrops"), Read("jitter"));
        return answered ? result : null;
    }

    internal static string PlanDisplayName(string? kind, string? storedName)
    {
        if (string.Equals(kind, "benchmark-only", StringComparison.OrdinalIgnoreCase))
            return Localization.L.T("core.import.benchmarkOnlyPlan");
        // Older summaries saved the numeric enum; current ones save the kind text. Numeric kinds fall
        // back to the stored name, then Standard.
        if (!string.IsNullOrEmpty(kind) && !char.IsDigit(kind[0])
            && Enum.TryParse<TestPlanKind>(kind, true, out var parsed) && Enum.IsDefined(parsed))
            return TestPlan.NameOf(parsed);
        return storedName ?? TestPlan.NameOf(TestPlanKind.Standard);
    }

    private static string StatusText(string? status) => status switch
    {
        "pass" => "✓", "warn" => "!",
        "fail" => "✕", "info" => "i",
        _ => "·"
    };

    private static string? FindZip(string dir, string id)
    {
        // Zips are flat in the parent and may carry the old prefix.
        var parent = Path.GetDirectoryName(dir); if (parent is null) return null;
        // Both file-name prefixes are tried, in this order, and the first zip that exists is
        // returned.
        foreach (var name in new[] { "dorvivia-liquid-" + id + ".zip", "dorvivia-link-" + id + ".zip" })
        {
            var z = Path.Combine(parent, name);
            if (File.Exists(z)) return z;
        }
        return null;
    }

    private static DateTime? ParseIdAsLocal(string id)
        => DateTime.TryParseExact(id, "yyyyMMdd-HHmmss", System.Globalization.CultureInfo.InvariantCulture,
                                  System.Globalization.DateTimeStyles.AssumeLocal, out var dt) ? dt.ToUniversalTime() : null;
}
