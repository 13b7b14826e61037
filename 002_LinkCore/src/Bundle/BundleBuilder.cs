/*
 * Gathers one session's diagnostics into a folder under the sessions directory and then zips that
 * folder next to it. Build is the only public entry point: it creates the folder, writes device
 * and runtime JSON, copies reports and logs, writes the render log, timeline and events, then
 * summary.json, then an analysis read back from the folder, and zips last. The order matters
 * because the analysis loads what was already written and the zip must contain the analysis files.
 * Most text passes through PrivacyScrubber, but renderlog.txt and the reports copied by TryCopy
 * are written unscrubbed.
 */
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using Link.Core.Analysis;
using Link.Core.Benchmark;
using Link.Core.Checks;
using Link.Core.Glasses;
using Link.Core.Hosts;
using Link.Core.Logs;
using Link.Core.Monitoring;
using Link.Core.Reports;
using Link.Core.Runtime;

namespace Link.Core.Bundle;

/// <summary>Collects rendered reports, scrubbed logs, timeline and environment into one output folder, then zips it.</summary>
public sealed class BundleBuilder
{
    private static readonly JsonSerializerOptions s_json = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    // Relaxed escaping, one entry per line (jsonl).
    private static readonly JsonSerializerOptions s_jsonLine = new()
    {
        WriteIndented = false,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    /// <summary>
    /// Supplies device info, displays, USB devices and power info; the settings supply the install
    /// id and consent fields for summary.json.
    /// </summary>
    private readonly IDeviceHost _host;
    private readonly LinkSettings _settings;

    /// <summary>
    /// Both values are stored as given, with no null checks.
    /// </summary>
    public BundleBuilder(IDeviceHost host, LinkSettings settings)
    {
        _host = host;
        _settings = settings;
    }

    /// <summary>
    /// Returns the folder, the zip path, the zip size and an analysis that is null when analysis
    /// failed. A null checks, logTail or feedback drops that part of the output, and a blank
    /// userNote removes any earlier note.txt. Calling it again for the same session reuses the
    /// folder, overwrites files and replaces the zip.
    /// </summary>
    public BundleResult Build(SessionRecord record, RuntimeSnapshot runtimeSnapshot, IReadOnlyDictionary<string, CheckResult>? checks, ServiceLogTail? logTail, string userNote, UserFeedback? feedback = null)
    {
        // The folder is named after the session id; CreateDirectory does nothing when it already
        // exists, so a rebuild writes into the same folder.
        var sessionDir = Path.Combine(LinkPaths.SessionsDir, record.SessionId);
        Directory.CreateDirectory(sessionDir);
        var reportDir = Path.Combine(sessionDir, "report");
        var logsDir = Path.Combine(sessionDir, "logs");
        Directory.CreateDirectory(reportDir);
        Directory.CreateDirectory(logsDir);

        // The displays returned here are reused further down to find the glasses display, so the
        // host is asked for displays only once.
        var displays = WriteDeviceJson(_host, Path.Combine(sessionDir, "device.json"));
        string? spaceWalkerVersion = null;
        // Any failure reading the file version is swallowed; the version then stays null and is
        // left out of runtime.json.
        try { if (File.Exists(LinkPaths.SpaceWalkerExe)) spaceWalkerVersion = System.Diagnostics.FileVersionInfo.GetVersionInfo(LinkPaths.SpaceWalkerExe).FileVersion; } catch { }

        // Records the runtime the session selected next to what the snapshot reports as active and
        // installed, so the two can be compared; null members drop out of the file.
        WriteJson(Path.Combine(sessionDir, "runtime.json"), new
        {
            selected = record.Runtime.ManifestPath,
            selectedVendor = record.Runtime.Manifest?.Name,
            selectedLibrary = record.Runtime.Manifest?.LibraryPath,
            selectedVersion = record.Runtime.Version,
            versionFile = record.Runtime.Manifest is null ? null : RuntimeIdentity.ReadVersionFile(record.Runtime.Manifest),
            active = runtimeSnapshot.Active is null ? null : new
            {
                manifestPath = runtimeSnapshot.Active.ManifestPath,
                vendor = runtimeSnapshot.Active.Vendor.ToString(),
                version = runtimeSnapshot.Active.DisplayName,
            },
            installed = runtimeSnapshot.Runtimes.Select(r => new
            {
                manifestPath = r.ManifestPath,
                vendor = r.Vendor.ToString(),
                version = r.Version,
            }),
            servicePid = record.ServicePid,
            renderLogEnabled = record.RenderLog.RenderLogEnabled,
            spaceWalkerVersion,
        });

        CopyReports(record, reportDir);

        var renderTarget = Path.Combine(sessionDir, "renderlog.txt");
        // When the record says the render log is already on disk, the raw lines are appended to
        // whatever renderlog.txt holds; otherwise the file is replaced. Neither path scrubs the
        // lines.
        if (record.RenderLogOnDisk)
            File.AppendAllLines(renderTarget, record.RenderLog.RawRenderLogLines, new UTF8Encoding(false));
        else
            File.WriteAllLines(renderTarget, record.RenderLog.RawRenderLogLines, new UTF8Encoding(false));

        // Each entry is serialized onto one line with the compact options and scrubbed on its own.
        // The file is replaced on every build.
        File.WriteAllLines(Path.Combine(sessionDir, "timeline.jsonl"),
            record.Timeline.Select(t => PrivacyScrubber.Scrub(JsonSerializer.Serialize(new { epochMs = t.EpochMs, kind = t.Kind, text = t.Text }, s_jsonLine))),
            new UTF8Encoding(false));
        // Events are sorted by time here, so the file is ordered even if events were recorded out
        // of order. Like the timeline, each line is scrubbed.
        File.WriteAllLines(Path.Combine(sessionDir, "events.jsonl"),
            record.Events.OrderBy(e => e.EpochMs).Select(e => PrivacyScrubber.Scrub(JsonSerializer.Serialize(new { t = e.EpochMs, kind = e.Kind, code = e.Code, problem = e.IsProblem, data = e.Data, text = e.Message }, s_jsonLine))),
            new UTF8Encoding(false));

        // Only the part of the service log from the session's start offset is read, then scrubbed
        // before it is written. Without a log tail there is no service log to bundle.
        if (logTail is not null)
        {
            // The copy keeps the service log's own file name inside logs.
            File.WriteAllBytes(Path.Combine(logsDir, Path.GetFileName(logTail.Path)), PrivacyScrubber.ScrubUtf8(LogSlice.Read(logTail.Path, record.LogStartOffset)));
            var stem = Path.GetFileNameWithoutExtension(logTail.Path);
            // The setup log is read from the current log and a sibling named after its stem: for
            // service.log the sibling is service.prev.log and the output is service-setup.log. A
            // null directory falls back to an empty string, so the sibling becomes a relative
            // path.
            var setupLog = RunSetupLog.Read(logTail.Path, Path.Combine(Path.GetDirectoryName(logTail.Path) ?? "", stem + ".prev.log"), record.LogStartOffset);
            if (setupLog.Length > 0)
                File.WriteAllBytes(Path.Combine(logsDir, stem + "-setup.log"), PrivacyScrubber.ScrubUtf8(setupLog));
        }
        CopyPlayerLogs(record, logsDir);
        // Runtime pose-age/timing traces written during the session.
        PoseDumps.CopyWritten(LinkPaths.XrRuntimeDataDir, Path.Combine(logsDir, "posedump"), record.StartedUtc.ToLocalTime(), (record.EndedUtc ?? DateTime.UtcNow).ToLocalTime());
        // Copied through TryCopyText, so a missing link.log is skipped without error and the copy
        // is scrubbed.
        TryCopyText(LinkPaths.LinkLog, Path.Combine(logsDir, "link.log"));

        CrashEvidenceSummary? crashEvidence = null;
        // A failure here leaves crashEvidence null, and summary.json then leaves out the
        // crashEvidence member.
        try { crashEvidence = CrashEvidence.Collect(_host, record, sessionDir); } catch { }

        var notePath = Path.Combine(sessionDir, "note.txt");
        if (!string.IsNullOrWhiteSpace(userNote))
            File.WriteAllText(notePath, userNote, new UTF8Encoding(false));
        else if (File.Exists(notePath))
            File.Delete(notePath);

        // The USB device list is matched against the glasses catalog; when nothing matches, the
        // glasses member is left out of summary.json.
        var glasses = GlassesCatalog.FindGlasses(_host.GetUsbDevices());
        // The glasses display is taken to be the first one 1200 high and 1920 or 3840 wide; for
        // example, 3840x1200 is reported as "3D" and 1920x1200 as "2D". With no match, displayMode
        // and displayHz are null.
        var glassesDisplay = displays.FirstOrDefault(d => d.Height == 1200 && (d.Width == 1920 || d.Width == 3840));
        var blocks = record.RenderLog.Blocks;
        // KPIs are always computed, but they appear in summary.json only as the headline, which is
        // written only when there is at least one render-log block.
        var kpis = SessionReport.ComputeKpis(blocks, record.Events);
        // The plan fields that do not apply are set to null so they drop out, and restart counts
        // appear only when above zero. The per-code event counts are grouped and ordered by
        // ordinal key, so key order is stable between builds. The pid is written as four uppercase
        // hex digits, for example 26 as "001A".
        WriteJson(Path.Combine(sessionDir, "summary.json"), new
        {
            schema = "dorvivia-link-bundle/1",
            sessionId = record.SessionId,
            installId = _settings.InstallId,
            platform = "windows",
            linkVersion = typeof(BundleBuilder).Assembly.GetName().Version?.ToString(),
            startedUtc = record.StartedUtc,
            endedUtc = record.EndedUtc,
            outcome = record.Outcome.ToString().ToLowerInvariant(),
            failedStep = record.FailedStep,
            failureMessage = record.FailureMessage,
            consent = new { version = _settings.ConsentVersion, acceptedUtc = _settings.ConsentAcceptedUtc },
            feedback = feedback is null ? null : new { latency = UserFeedback.Json(feedback.Latency), frameDrops = UserFeedback.Json(feedback.FrameDrops), jitter = UserFeedback.Json(feedback.Jitter) },
            plan = new
            {
                kind = record.Plan.Kind.ToString().ToLowerInvariant(),
                name = record.Plan.Name,
                programId = record.Plan.ProgramId,
                programName = record.Plan.ProgramName,
                durationMinutes = record.Plan.HasDuration ? record.Plan.DurationMinutes : (int?)null,
                mixedLevel = record.Plan.HasMixedLevel ? record.Plan.MixedLevel : (int?)null,
                customCommands = record.Plan.HasCustomCommands ? record.Plan.CustomCommands : null,
                switchMode = record.Plan.HasSwitchMode ? record.Plan.SwitchMode.ToString().ToLowerInvariant() : null,
                switchIntervalSeconds = record.Plan.AutoSwitch ? record.Plan.SwitchIntervalSeconds : (int?)null,
                switchApps = record.Plan.AutoSwitch ? record.Plan.SwitchApps : null,
                switches = record.Plan.AutoSwitch ? record.AppSwitches : (int?)null,
                restartAppOnCrash = record.Plan.CanRestartOnCrash ? record.Plan.RestartAppOnCrash : (bool?)null,
                restartRuntimeOnCrash = record.Plan.CanRestartOnCrash ? record.Plan.RestartRuntimeOnCrash : (bool?)null,
                appRestarts = record.AppRestarts > 0 ? record.AppRestarts : (int?)null,
                runtimeRestarts = record.RuntimeRestarts > 0 ? record.RuntimeRestarts : (int?)null,
            },
            events = new
            {
                count = record.Events.Count,
                problems = record.ProblemCount,
                glassesUnplugged = record.Events.Count(e => e.Code == "glasses.usb.unplugged"),
                displayLost = record.Events.Count(e => e.Code == "glasses.display.lost"),
                serviceExited = record.Events.Count(e => e.Code == "service.exited"),
                serviceRestarted = record.Events.Count(e => e.Code == "service.restarted"),
                other = record.Events.Count(e => e.Kind == "service" && e.IsProblem),
                benchmarkCrashed = record.Events.Any(e => e.Code == "benchmark.crashed"),
                counts = record.Events.GroupBy(e => e.Code, StringComparer.Ordinal).OrderBy(g => g.Key, StringComparer.Ordinal).ToDictionary(g => g.Key, g => g.Count()),
            },
            finalMonitor = record.FinalMonitor is null ? null : new { glassesUsbPresent = record.FinalMonitor.GlassesUsbPresent, glassesDisplayPresent = record.FinalMonitor.GlassesDisplayPresent, displayMode = record.FinalMonitor.DisplayMode, servicePid = record.FinalMonitor.ServicePid },
            checks = checks?.Select(kv => new { id = kv.Key, status = kv.Value.Status.ToString().ToLowerInvariant(), summary = kv.Value.Summary }),
            runtime = new { version = record.Runtime.Version, servicePid = record.ServicePid, active = record.Runtime.IsActive },
            glasses = glasses is null ? null : new
            {
                model = GlassesCatalog.Lookup(glasses.Pid)?.Name,
                pid = glasses.Pid.ToString("X4"),
                firmware = FirmwareOf(glasses.Pid),
                driver = glasses.Driver,
                displayMode = glassesDisplay is null ? null : (glassesDisplay.Width == 3840 ? "3D" : "2D"),
                displayHz = glassesDisplay?.RefreshHz,
            },
            renderlog = new { captured = blocks.Count > 0, blocks = blocks.Count, firstBlockUtc = record.RenderLog.FirstBlockUtc, enabledThisSession = record.RenderLog.RenderLogEnabled },
            headline = blocks.Count == 0 ? null : new
            {
                renderLogSeconds = kpis.RenderLogSeconds,
                appFpsAvg = kpis.AppFpsAvg,
                fpsLow5 = kpis.AppFpsLow5,
                warpInTimePct = kpis.WarpOnTimePct,
                drops = kpis.DropTotal,
                dropsPerMinute = kpis.DropsPerMinute,
                appLate = kpis.AppLateTotal,
                m2pAvgMs = kpis.M2pAvgMs,
                appCostAvgMs = kpis.AppCostAvgMs,
            },
            reports = new { selected = record.ReportPath, paths = record.ReportPaths, status = record.LastStatus?.Raw },
            crashEvidence = crashEvidence is null ? null : new { applicationEvents = crashEvidence.ApplicationEvents, gpuEvents = crashEvidence.GpuEvents, unityCrashes = crashEvidence.UnityCrashes, werReports = crashEvidence.WerReports, dumpFiles = crashEvidence.DumpFiles },
        });

        // Analysis derived from the session folder, written next to it so it lands in the bundle.
        SessionAnalysis? analysis = null;
        // Analysis loads the session folder as it now stands, so it has to run after every file
        // above is written. Its output goes into the same folder before zipping. Any exception
        // leaves analysis null and the bundle is still built.
        try { analysis = SessionAnalyzer.Analyze(SessionReport.Load(sessionDir, imported: false)); analysis.Write(sessionDir); } catch { }

        // The zip lies beside the session folder, not inside it, so it is not included in its own
        // archive.
        var zipPath = Path.Combine(LinkPaths.SessionsDir, $"dorvivia-liquid-{record.SessionId}.zip");
        // An existing zip is deleted first because CreateFromDirectory throws when the destination
        // file exists.
        if (File.Exists(zipPath)) File.Delete(zipPath);
        // With includeBaseDirectory set to true, every entry sits under a top-level folder named
        // after the session id.
        System.IO.Compression.ZipFile.CreateFromDirectory(sessionDir, zipPath, System.IO.Compression.CompressionLevel.Optimal, true);
        return new BundleResult(sessionDir, zipPath, new FileInfo(zipPath).Length, analysis);
    }

    /// <summary>
    /// Builds a case-insensitive set of source files so a path listed twice, or listed in a
    /// different case, is copied only once.
    /// </summary>
    private static void CopyReports(SessionRecord record, string target)
    {
        var sources = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var p in record.ReportPaths.Where(File.Exists))
        {
            sources.Add(p);
            // An HTML report's data lives in its sibling .json/.csv.
            var baseName = Path.Combine(Path.GetDirectoryName(p)!, Path.GetFileNameWithoutExtension(p));
            foreach (var ext in new[] { ".json", ".csv" })
                if (File.Exists(baseName + ext)) sources.Add(baseName + ext);
        }

        // A session that wrote no report of its own still picks up what the runtime produced.
        try
        {
            // Takes files written at or after one minute before the session start; for a start of
            // 10:00:00, files from 09:59:00 on are included. Errors while enumerating are
            // swallowed.
            if (Directory.Exists(LinkPaths.BenchmarkReportsDir))
                foreach (var f in Directory.EnumerateFiles(LinkPaths.BenchmarkReportsDir))
                    if (File.GetLastWriteTimeUtc(f) >= record.StartedUtc.AddMinutes(-1)) sources.Add(f);
        }
        catch { }

        // Only the file name is kept in the target, and the copy is raw, without scrubbing.
        foreach (var source in sources)
            TryCopy(source, Path.Combine(target, Path.GetFileName(source)));
    }

    /// <summary>
    /// Copies bytes unchanged and swallows any error, so a failed copy leaves no trace in the
    /// bundle beyond a missing or incomplete file.
    /// </summary>
    private static void TryCopy(string source, string target)
    {
        try
        {
            if (!File.Exists(source)) return;
            // The ReadWrite and Delete sharing flags let this read files that another process
            // still has open for writing or deleting.
            using var input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            using var output = new FileStream(target, FileMode.Create, FileAccess.Write);
            input.CopyTo(output);
        }
        catch { }
    }

    /// <summary>
    /// An app is skipped when no log is found, when the log was last written more than five seconds
    /// before the session start, or when its timestamp cannot be read; with a start of 10:00:00, a
    /// log last written at 09:59:54 is skipped.
    /// </summary>
    private static void CopyPlayerLogs(SessionRecord record, string logsDir)
    {
        // Each test app writes its own Player.log in its data folder. One filename per app so running
        // several in a session cannot overwrite another's log in the bundle; the first keeps the familiar name.
        var first = true;
        foreach (var app in record.LaunchedApps)
        {
            var log = UnityPlayerLog.Find(app.ExePath);
            if (log is null) continue;
            try { if (File.GetLastWriteTimeUtc(log) < record.StartedUtc.AddSeconds(-5)) continue; } catch { continue; }

            var invalid = Path.GetInvalidFileNameChars();
            // Characters not allowed in file names become underscores, so an app named A:B gives
            // the file name Player (A_B).log.
            var safe = new string(app.Name.Select(ch => invalid.Contains(ch) ? '_' : ch).ToArray());
            TryCopyText(log, Path.Combine(logsDir, first ? "Player.log" : $"Player ({safe}).log"));
            // The flag is cleared only after a log has been copied, so the first app with a
            // current log gets the plain Player.log name.
            first = false;
        }
    }

    /// <summary>
    /// The whole file is read into memory first because the scrubber works on the complete byte
    /// array; errors are swallowed, as in TryCopy.
    /// </summary>
    private static void TryCopyText(string source, string target)
    {
        try
        {
            if (!File.Exists(source)) return;
            using var input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            using var memory = new MemoryStream();
            input.CopyTo(memory);
            File.WriteAllBytes(target, PrivacyScrubber.ScrubUtf8(memory.ToArray()));
        }
        catch { }
    }

    /// <summary>
    /// Serializes with the indented options, scrubs the whole text, and writes UTF-8 without a byte
    /// order mark. It is internal so other classes in the assembly can write JSON the same way.
    /// </summary>
    internal static void WriteJson(string path, object value) => File.WriteAllText(path, PrivacyScrubber.Scrub(JsonSerializer.Serialize(value, s_json)), new UTF8Encoding(false));

    /// <summary>
    /// The display entries keep the capitalized keys Width, Height and IsPrimary, because no naming
    /// policy is set and anonymous member names are written as they are spelled. The displays are
    /// returned so Build can reuse them.
    /// </summary>
    internal static IReadOnlyList<DisplayInfo> WriteDeviceJson(IDeviceHost host, string path)
    {
        var info = host.GetDeviceInfo();
        var displays = host.GetDisplays();
        WriteJson(path, new
        {
            model = info.ComputerModel,
            family = info.ComputerFamily,
            os = info.OsVersion,
            osBuild = info.OsBuild,
            machineArchitecture = info.MachineArchitecture,
            cpu = info.Cpu,
            logicalCores = info.LogicalCores,
            totalMemoryBytes = info.TotalMemoryBytes,
            gpus = info.Gpus.Select(g => new { name = g.Name, driver = g.DriverVersion, driverDate = g.DriverDate, vramBytes = g.DedicatedMemoryBytes }),
            displays = displays.Select(d => new { deviceName = d.DeviceName, name = d.FriendlyName, Width = d.Width, Height = d.Height, hz = d.RefreshHz, IsPrimary = d.IsPrimary, adapter = d.AdapterName }),
            usbControllers = info.UsbControllers,
            power = host.GetPowerInfo(),
        });
        return displays;
    }

    internal static string? FirmwareOf(int pid)
    {
        // Looks up the latest firmware entry recorded for this pid; a missing entry or any
        // exception gives null, which leaves firmware out of summary.json.
        try { return RuntimeFirmwareLog.Shared.Latest(pid)?.Version; }
        catch { return null; }
    }
}
