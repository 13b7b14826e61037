/*
 * Runs one diagnostic session from start to end. It launches a test app with the chosen runtime
 * manifest, drives one of four plan kinds (standard, stability, hotplug and custom), and collects
 * events, logs and render data into a SessionRecord. RunAsync acquires the marker switches,
 * launches through LaunchAsync and WaitReadyAsync, then hands control to a plan runner. Each
 * runner loops on TickAsync, which drains the service log and polls the DeviceMonitor. Monitor
 * events set crash flags that the runners read, and CrashStop and RecoverAsync decide between
 * restarting and failing. Every ending path stores the outcome and final monitor snapshot in the
 * record, and the switches are released last.
 */
using System.Diagnostics;
using System.Text.RegularExpressions;
using Link.Core.Hosts;
using Link.Core.Logs;
using Link.Core.Localization;
using Link.Core.Monitoring;
using Link.Core.Runtime;

namespace Link.Core.Benchmark;

public sealed class DiagnosticSession
{
    /// <summary>
    /// Takes everything after the first "wrote " up to the end of the reply, minus trailing spaces;
    /// for example "OK wrote out/report.json " gives "out/report.json".
    /// </summary>
    private static readonly Regex s_wrote = new(@"wrote (.+?)\s*$", RegexOptions.Compiled);
    /// <summary>
    /// Matches only a whole "wait N" command with a whole number of seconds, in any letter case,
    /// such as "WAIT 30". Forms like "wait 1.5" or "wait -5" do not match, so they are sent to the
    /// benchmark as ordinary commands.
    /// </summary>
    private static readonly Regex s_wait = new(@"^\s*wait\s+(\d+)\s*$", RegexOptions.Compiled | RegexOptions.IgnoreCase);
    /// <summary>
    /// How long CheckFirstFrame waits for a render block with a positive app FPS before it gives up
    /// on the watch.
    /// </summary>
    private static readonly TimeSpan FirstFrameTimeout = TimeSpan.FromSeconds(60);
    /// <summary>
    /// A crash within this span after the last restart counts as a quick crash in CrashStop.
    /// </summary>
    private static readonly TimeSpan QuickCrashWindow = TimeSpan.FromSeconds(20);
    /// <summary>
    /// Passed to LiveAppFps in Report, which bounds how old a render sample may be to count as
    /// live.
    /// </summary>
    private static readonly TimeSpan LiveFpsMaxAge = TimeSpan.FromSeconds(3);

    private readonly IDeviceHost _host;
    private readonly LinkSettings _settings;
    private readonly BenchmarkClient _client;
    private readonly Stopwatch _clock = new();
    private readonly ServiceLogTail _tail;
    private readonly DeviceMonitor _monitor;

    /// <summary>
    /// Filled only for auto-switch plans, starting with the chosen app. It stays empty otherwise,
    /// and RunAutoSwitchAsync indexes into it.
    /// </summary>
    private IReadOnlyList<TestApp> _rotation = [];
    /// <summary>
    /// Counts Beat calls so the monitor is polled on every second beat only.
    /// </summary>
    private int _tick;
    /// <summary>
    /// Set only after AcquireSwitches succeeds, so the release in RunAsync's finally runs at most
    /// once, and only if the switches were taken.
    /// </summary>
    private bool _holdsSwitches;

    /// <summary>
    /// The running app; the monitor reads it through a lambda, so it always sees the latest launch.
    /// </summary>
    private AppProcess? _app;
    private TestApp? _current;
    /// <summary>
    /// The pending first-frame check: when it started, the app name, and whether it began at a
    /// client connect rather than at a launch. It is null when nothing is being watched.
    /// </summary>
    private (DateTime AtUtc, string Name, bool Connect)? _firstFrameWatch;
    /// <summary>
    /// Set by the monitor event handler in the constructor. Crash handling in the runners clears
    /// them, and RecoverAsync clears them again before each relaunch.
    /// </summary>
    private bool _appCrashed, _runtimeCrashed;
    /// <summary>
    /// Clock time of the last successful restart; CrashStop measures quick crashes from it.
    /// </summary>
    private TimeSpan? _lastRestartAt;
    private int _quickCrashes;
    private const int MaxQuickCrashes = 3;
    private const int MaxRestartAttempts = 3;
    /// <summary>
    /// TickAsync waits this many 250 ms steps, about one second in all. The first three steps drain
    /// the log, and the last one is a full Beat.
    /// </summary>
    private const int LogPumpsPerTick = 4;

    public SessionRecord Record { get; }
    public event Action<SessionProgress>? ProgressChanged;

    public ServiceLogTail LogTail => _tail;

    /// <summary>
    /// Wires the shared objects together. The client talks on the configured benchmark port, and
    /// the tail reads the service log.
    /// </summary>
    public DiagnosticSession(IDeviceHost host, LinkSettings settings, RuntimeInfo runtime, TestPlan plan)
    {
        _host = host;
        _settings = settings;
        _client = new BenchmarkClient(settings.BenchmarkPort);
        _tail = new ServiceLogTail(LinkPaths.ServiceLog);

        Record = new SessionRecord
        {
            SessionId = DateTime.Now.ToString("yyyyMMdd-HHmmss"),
            Plan = plan,
            Runtime = runtime,
        };

        // The serviceExit callback drains the log first, so the XR client tracker has the latest
        // lines before it is asked how a service process ended.
        _monitor = new DeviceMonitor(
            host,
            () => _app,
            serviceExit: pid => { PumpLog(); return Record.XrClients.ExitOf(pid); });

        // Every monitor event goes into the record. App or benchmark crashes and service exits or
        // restarts raise the flags that the runner loops check on each tick.
        _monitor.EventRaised += e =>
        {
            Record.Events.Add(e);
            Record.Log("event", e.Message);
            if (e.Code is "app.crashed" or "benchmark.crashed") _appCrashed = true;
            if (e.Code is "service.exited" or "service.restarted") _runtimeCrashed = true;
        };
        Record.XrClients.Changed += OnXrClient;
    }

    private TestPlan Plan => Record.Plan;

    /// <summary>
    /// Keep-awake and USB watching last for the whole call, because the usings dispose them on
    /// return. The method returns the record in every ending: completed, aborted by cancellation,
    /// or failed.
    /// </summary>
    public async Task<SessionRecord> RunAsync(CancellationToken cancellationToken)
    {
        using var awake = _host.KeepAwake(L.T("session.keepAwake"));
        using var usbWatch = _host.WatchUsb(_monitor.UsbChanged);
        _clock.Start();

        try
        {
            Report(SessionPhase.Launching, L.T("session.progress.launching"), 0);
            // The log start is marked and copied into the record before the marker switches are
            // acquired and before any launch.
            _tail.MarkStart();
            Record.LogStartOffset = _tail.StartOffset;
            AcquireSwitches();

            _monitor.Poll();

            var app = TestApps.Find(_settings, Plan.ProgramId);
            // An unknown program fails at once, with a different message for a missing benchmark
            // than for a missing named app.
            if (app is null)
                return Fail("launch", Plan.ProgramIsBenchmark ? L.T("session.fail.noBenchmark")
                                                               : L.F("session.fail.noApp", Plan.ProgramName));
            if (Plan.RequiresBenchmarkProgram && !app.IsBenchmark)
                return Fail("plan", L.F("session.fail.needsBenchmark", Plan.Name));
            Plan.ProgramName = app.Name;

            // Rotates the available apps so the chosen one comes first. For example, [A,B,C,D]
            // with C chosen gives [C,D,A,B]. If the app is not in the list, FindIndex gives -1,
            // Max turns it into 0, and the original order is kept.
            if (Plan.AutoSwitch)
            {
                var apps = TestApps.Available(_settings).ToList();
                int start = Math.Max(0, apps.FindIndex(a => a.Id == app.Id));
                _rotation = apps.Skip(start).Concat(apps.Take(start)).ToList();
                Plan.SwitchApps = _rotation.Select(a => a.Name).ToList();
            }

            var launchErr = await LaunchAsync(app, false, cancellationToken).ConfigureAwait(false);
            if (launchErr is not null) return Fail("launch", launchErr);

            // Each runner returns null on success and the finished record on failure. Only null
            // goes on to the closing and saving steps below.
            SessionRecord? result = null;
            switch (Plan.Kind)
            {
                case TestPlanKind.Standard:
                    result = await RunStandardAsync(cancellationToken).ConfigureAwait(false); break;
                case TestPlanKind.Stability:
                    result = await RunResidentAsync(false, cancellationToken).ConfigureAwait(false); break;
                case TestPlanKind.Hotplug:
                    result = Plan.AutoSwitch
                        ? await RunAutoSwitchAsync(cancellationToken).ConfigureAwait(false)
                        : await RunResidentAsync(true, cancellationToken).ConfigureAwait(false); break;
                case TestPlanKind.Custom:
                    result = await RunCustomAsync(cancellationToken).ConfigureAwait(false); break;
                default:
                    result = Fail("plan", L.T("session.fail.unknownPlan")); break;
            }
            if (result is not null) return result;

            Report(SessionPhase.Quitting, L.T("session.progress.saving"), 0.97);
            // The app is closed with a Final expectation before the last log drain, so its
            // shutdown lines and exit are booked before the final monitor snapshot.
            await CloseCurrentAsync(AppExitExpectation.Final, cancellationToken).ConfigureAwait(false);
            PumpLog();
            Record.FinalMonitor = await FinishMonitorAsync().ConfigureAwait(false);

            Record.Outcome = SessionOutcome.Completed;
            Record.EndedUtc = DateTime.UtcNow;
            var done = Record.ProblemCount == 0 ? L.T("session.progress.completed")
                                                : L.F("session.progress.completedWithIssues", Record.ProblemCount);
            Report(SessionPhase.Completed, done, 1);
            return Record;
        }
        catch (OperationCanceledException)
        {
            Record.Outcome = SessionOutcome.Aborted;
            Record.FailedStep = "user";
            Record.FailureMessage = L.T("session.fail.userEnded");
            Record.Log("abort", "ended by user");
            await TryCloseAsync().ConfigureAwait(false);
            PumpLog();
            Record.FinalMonitor = await FinishMonitorAsync().ConfigureAwait(false);
            Record.EndedUtc = DateTime.UtcNow;
            Report(SessionPhase.Aborted, L.T("session.progress.aborted"), 0);
            return Record;
        }
        catch (Exception ex)
        {
            await TryCloseAsync().ConfigureAwait(false);
            return Fail("unexpected", ex.Message);
        }
        finally
        {
            // Runs on every path, including failures and cancellation.
            ReleaseSwitches();
        }
    }

    /// <summary>
    /// Starts one app and waits until it is usable. It returns null on success or a localized error
    /// text. RunAsync, RunAutoSwitchAsync and RecoverAsync all launch through this method.
    /// </summary>
    private async Task<string?> LaunchAsync(TestApp app, bool isSwitch, CancellationToken ct)
    {
        Report(SessionPhase.Launching, isSwitch ? L.F("session.progress.switchingTo", app.Name)
            : app.IsBenchmark ? L.T("session.progress.launching") : L.F("session.progress.launchingApp", app.Name),
            Progress());

        // A benchmark needs its port free. If another process already listens there, the launch is
        // refused and that process's name and id are given in the message.
        if (app.IsBenchmark && _host.IsTcpPortListening(_settings.BenchmarkPort, out var pid))
            return L.F("session.fail.portBusy", _settings.BenchmarkPort, ProcessName(pid), pid);

        var manifest = Record.Runtime.ManifestPath;
        // The child process gets the runtime manifest path and the render-log flag through its
        // environment.
        var env = new Dictionary<string, string>
        {
            ["XR_RUNTIME_JSON"] = manifest,
            ["DORVIVIA_RENDERLOG"] = "1",
        };
        Record.Log("launch", $"{app.ExePath} ({app.Id}) XR_RUNTIME_JSON={manifest} DORVIVIA_RENDERLOG=1 plan={Plan.Kind} switch={isSwitch}");

        Process process;
        try { process = _host.StartProcess(app.ExePath, env, null); }
        catch (Exception ex) { return L.F("session.fail.startProcess", app.Name, ex.Message); }

        // Resets the exit expectation before the new process exists. The handle of the previous
        // process is disposed before _app is replaced.
        _monitor.ExpectAppExit = AppExitExpectation.None;
        _app?.Process.Dispose();
        _app = new AppProcess(process, app.Name, app.IsBenchmark);
        _current = app;
        Record.AppPid = process.Id;
        Record.AppName = app.Name;
        // Each executable is listed once, compared by path without regard to letter case.
        if (!Record.LaunchedApps.Any(a => string.Equals(a.ExePath, app.ExePath, StringComparison.OrdinalIgnoreCase)))
            Record.LaunchedApps.Add(app);

        _monitor.Raise(app.IsBenchmark ? "benchmark" : "app", "app.launched",
            L.F("session.event.appLaunched", app.Name, process.Id),
            isProblem: false, data: DeviceMonitor.Data(("app", app.Name), ("pid", process.Id), ("switch", isSwitch)));
        // Starts a first-frame watch timed from this launch; PumpLog checks it as render blocks
        // arrive.
        _firstFrameWatch = (DateTime.UtcNow, app.Name, false);

        var ready = await WaitReadyAsync(app, process, ct).ConfigureAwait(false);
        // If the app never became ready but is still running, it is killed under an Abandon
        // expectation, and the monitor is polled before and after the kill. If the app had already
        // exited, there is nothing to kill, and only the error is returned.
        if (ready is not null && !process.HasExited)
        {
            _monitor.Poll();
            _monitor.ExpectAppExit = AppExitExpectation.Abandon;
            _host.KillProcess(process.Id);
            _monitor.Poll();
            _firstFrameWatch = null;
        }
        return ready;
    }

    private static string ProcessName(int pid)
    {
        // Returns "?" when the process is gone or cannot be read.
        try { using var p = Process.GetProcessById(pid); return p.ProcessName; }
        catch { return "?"; }
    }

    private async Task<string?> WaitReadyAsync(TestApp app, Process process, CancellationToken ct)
    {
        // A non-benchmark app has no readiness protocol. It only has to survive five ticks, about
        // five seconds.
        if (!app.IsBenchmark)
        {
            for (int i = 0; i < 5; i++)
            {
                await TickAsync(ct).ConfigureAwait(false);
                if (process.HasExited) return L.F("session.fail.appExitedDuringLaunch", app.Name);
            }
            return null;
        }

        Report(SessionPhase.WaitingForBenchmark, L.T("session.progress.connecting"), Progress());
        // A benchmark gets 90 seconds to open its port. The wait ends early if the process exits
        // or the monitor has already reported an unsupported GPU.
        var deadline = DateTime.UtcNow.AddSeconds(90);
        while (!await _client.IsListeningAsync(ct).ConfigureAwait(false))
        {
            if (process.HasExited) return L.T("session.fail.exitedDuringLaunch");
            if (GpuUnsupported() is { } reason) return reason;
            if (DateTime.UtcNow > deadline) return L.T("session.fail.notReady");
            await TickAsync(ct).ConfigureAwait(false);
        }
        // The first status reply must start with "OK"; a missing or other reply counts as no
        // response.
        var status = await SendAsync("status", BenchmarkClient.ShortReplyTimeout, ct, quiet: false).ConfigureAwait(false);
        if (status is null || !status.StartsWith("OK")) return L.T("session.fail.noResponse");

        // A mixed-level plan loads its level now with the long timeout. The launch fails if the
        // load is refused or gets no reply.
        if (Plan.HasMixedLevel)
        {
            Report(SessionPhase.Running, L.F("session.progress.loadingMixed", Plan.MixedLevel), Progress());
            var reply = await SendAsync($"mixed {Plan.MixedLevel}", BenchmarkClient.LongReplyTimeout, ct).ConfigureAwait(false);
            if (reply is null || !reply.StartsWith("OK"))
                return L.F("session.fail.loadFailed", reply ?? L.T("session.fail.noReply"));
        }
        return null;
    }

    /// <summary>
    /// Closes the current app and records how its exit was expected, so the monitor can tell the
    /// exit apart from a crash. It does nothing when no app was launched.
    /// </summary>
    private async Task CloseCurrentAsync(AppExitExpectation why, CancellationToken ct)
    {
        var app = _app;
        if (app is null) return;
        var process = app.Process;

        // An app that already exited only needs a poll to book its exit and the watch cleared.
        if (process.HasExited) { _monitor.Poll(); _firstFrameWatch = null; return; }
        _monitor.ExpectAppExit = why;

        if (app.IsBenchmark)
        {
            // The benchmark's "quit" reply may name a written report, and that path is kept in the
            // record. If the benchmark is still running after 15 seconds, it is killed.
            var reply = await SendAsync("quit", TimeSpan.FromSeconds(30), ct).ConfigureAwait(false);
            var path = ExtractReportPath(reply);
            if (path is not null) Record.ReportPaths.Add(path);
            if (!await WaitForExitAsync(process, TimeSpan.FromSeconds(15)).ConfigureAwait(false))
            {
                Record.Log("note", "benchmark did not exit within 15 s, killed");
                _host.KillProcess(process.Id);
            }
        }
        else
        {
            // Other apps are asked to close their main window, with any failure ignored, and are
            // killed after 10 seconds.
            try { process.CloseMainWindow(); } catch { }
            if (!await WaitForExitAsync(process, TimeSpan.FromSeconds(10)).ConfigureAwait(false))
            {
                Record.Log("note", $"{app.Name} did not close within 10 s, killed");
                _host.KillProcess(process.Id);
            }
        }
        // Polls once more so the exit is booked, then drops any first-frame watch for this app.
        _monitor.Poll();
        _firstFrameWatch = null;
    }

    private static async Task<bool> WaitForExitAsync(Process process, TimeSpan timeout)
    {
        using var cts = new CancellationTokenSource(timeout);
        try
        {
            await process.WaitForExitAsync(cts.Token).ConfigureAwait(false);
            return true;
        }
        catch (OperationCanceledException) { return process.HasExited; }
    }

    /// <summary>
    /// False both when no app was launched and when it has exited.
    /// </summary>
    private bool AppAlive => _app is { } a && !a.Process.HasExited;

    /// <summary>
    /// Starts the benchmark's "auto" run and follows it by status polls until it finishes. It
    /// returns null on success or the failed record.
    /// </summary>
    private async Task<SessionRecord?> RunStandardAsync(CancellationToken ct)
    {
        var reply = await SendAsync("auto", BenchmarkClient.ShortReplyTimeout, ct).ConfigureAwait(false);
        if (reply is null || !reply.StartsWith("OK"))
            return Fail("start", L.F("session.fail.startRefused", reply ?? L.T("session.fail.noReply")));

        Report(SessionPhase.Running, L.F("session.progress.standardRunning", _current?.Name), 0.05);

        bool sawAuto = false;
        int silent = 0;
        while (true)
        {
            await TickAsync(ct).ConfigureAwait(false);
            if (_runtimeCrashed) return Fail("runtime", L.T("session.fail.runtimeCrashed"));
            if (!AppAlive) return Fail("run", L.T("session.fail.exitedUnexpectedly"));

            var status = await PollStatusAsync(ct).ConfigureAwait(false);
            if (status is null)
            {
                // Twelve missing or unparsable status replies in a row end the run. Any good reply
                // resets the count.
                if (++silent >= 12) return Fail("run", L.T("session.fail.stoppedResponding"));
                continue;
            }
            silent = 0;
            // The run is only over once an auto stage has been seen and the stage then goes back
            // to "idle". This keeps an idle reply from before the run starts from ending it early.
            if (status.IsAuto) sawAuto = true;
            else if (sawAuto && status.Stage.Equals("idle", StringComparison.OrdinalIgnoreCase))
                return null;

            // Maps benchmark progress into the 5–95 % band; for example, 0.5 gives 0.05 + 0.45 =
            // 0.5.
            Report(SessionPhase.Running, L.F("session.progress.standardRunning", _current?.Name),
                0.05 + 0.90 * status.Progress, status);
        }
    }

    /// <summary>
    /// Keeps one app running for the plan's duration, restarting it after crashes where the plan
    /// allows. With no duration, it runs until cancelled or failed. With manualSwitch set, the user
    /// moves the device between apps, so a missing app alone is not treated as a crash.
    /// </summary>
    private async Task<SessionRecord?> RunResidentAsync(bool manualSwitch, CancellationToken ct)
    {
        var started = _clock.Elapsed;
        var duration = Plan.Duration;
        int silent = 0;
        int tolerance = manualSwitch ? 45 : 12; // manual switching: look the other way while switching

        while (true)
        {
            await TickAsync(ct).ConfigureAwait(false);
            var ran = _clock.Elapsed - started;
            if (duration is { } d && ran >= d) break;

            // Recovery starts on a runtime crash, on an app that is gone in a stability run, or on
            // an app that is gone after a reported crash in manual hotplug mode.
            if (_runtimeCrashed || (!AppAlive && (!manualSwitch || _appCrashed)))
            {
                var stop = await RecoverAsync(ct).ConfigureAwait(false);
                if (stop is not null) return stop;
                continue;
            }
            BenchmarkStatus? status = null;
            // Status is polled only while a benchmark is alive. A non-benchmark app has nothing to
            // answer.
            if (AppAlive && _current?.IsBenchmark == true)
            {
                status = await PollStatusAsync(ct).ConfigureAwait(false);
                if (status is null)
                {
                    if (++silent >= tolerance)
                    {
                        // Without manual switching, silence fails the run. With it, the silence is
                        // logged and the count starts over.
                        if (!manualSwitch) return Fail("run", L.T("session.fail.stoppedResponding"));
                        Record.Log("note", "benchmark not answering status (manual switch, carrying on)");
                        silent = 0;
                    }
                }
                else silent = 0;
            }

            // The hint text depends on the mode, and the restart count is appended when there is
            // one.
            var message = (manualSwitch ? L.T("session.progress.hotplugHint")
                : _current?.IsBenchmark == true ? L.F("session.progress.mixedRunning", Plan.MixedLevel)
                : L.F("session.progress.appRunning", _current?.Name)) + RestartsText();
            Report(SessionPhase.Running, message, Progress(ran, duration), status,
                duration is { } x ? x - ran : null);
        }

        // When time is up, a live benchmark is told to stop its workload before the session closes
        // it.
        if (AppAlive && _current?.IsBenchmark == true)
            await SendAsync("stop", TimeSpan.FromSeconds(30), ct).ConfigureAwait(false);
        return null;
    }

    /// <summary>
    /// Cycles through _rotation, giving each app a fixed interval. It counts restarts for crashes
    /// and counts every switch. It stops when the duration ends or after three launches in a row
    /// fail.
    /// </summary>
    private async Task<SessionRecord?> RunAutoSwitchAsync(CancellationToken ct)
    {
        var started = _clock.Elapsed;
        var duration = Plan.Duration;
        // The interval is clamped to the plan's allowed bounds before use.
        var interval = TimeSpan.FromSeconds(Math.Clamp(Plan.SwitchIntervalSeconds, TestPlan.MinSwitchIntervalSeconds, TestPlan.MaxSwitchIntervalSeconds));
        int index = 0, failures = 0;

        while (true)
        {
            var appStarted = _clock.Elapsed;
            bool timeUp = false;
            // The inner loop ends when time is up, when the current app dies or the runtime
            // crashes, or when the app has had its interval.
            while (true)
            {
                await TickAsync(ct).ConfigureAwait(false);
                var ran = _clock.Elapsed - started;
                if (duration is { } limit && ran >= limit) { timeUp = true; break; }
                if (!AppAlive || _runtimeCrashed) break;

                var onApp = _clock.Elapsed - appStarted;
                if (onApp >= interval) break;

                var status = _current?.IsBenchmark == true ? await PollStatusAsync(ct).ConfigureAwait(false) : null;
                // The next app wraps around the rotation, for example index 2 of 3 gives index 0.
                var next = _rotation[(index + 1) % _rotation.Count];
                Report(SessionPhase.Running,
                    L.F("session.progress.autoSwitchRunning", _current?.Name,
                        (int)Math.Ceiling((interval - onApp).TotalSeconds), next.Name, Record.AppSwitches)
                    + RestartsText(),
                    Progress(ran, duration), status, duration is { } x ? x - ran : null);
            }
            // When time is up, the loop stops without switching, so the current app is left for
            // RunAsync to close.
            if (timeUp) break;

            // Crashed or quit on its own: record the restart and move on to the next app.
            if (!AppAlive) _monitor.Poll();
            if (_appCrashed || _runtimeCrashed)
            {
                // Let the log arrive first — the clients book the crash just after the window goes.
                await TickAsync(ct).ConfigureAwait(false);
                _monitor.Poll();
                bool runtime = _runtimeCrashed;
                // CrashStop fails the session if restarts are not allowed or the app is
                // crash-looping.
                if (CrashStop(runtime) is { } stopped) return stopped;
                // The restart is attributed to the app that crashed, which is still the current one;
                // the switch below then launches the next.
                var crashed = _current!;
                int count = runtime ? ++Record.RuntimeRestarts : ++Record.AppRestarts;
                _monitor.Raise(crashed.IsBenchmark ? "benchmark" : "app", "app.restarted",
                    L.F(runtime ? "session.event.appRestartedRuntime" : "session.event.appRestarted", crashed.Name, count),
                    isProblem: false, data: DeviceMonitor.Data(("app", crashed.Name), ("reason", runtime ? "runtime" : "app"), ("count", count)));
                // Clears the flags before the next launch, so this crash is not counted again.
                _appCrashed = _runtimeCrashed = false;
                _lastRestartAt = _clock.Elapsed;
            }
            // Closing under a Switch expectation marks this as an intended exit.
            await CloseCurrentAsync(AppExitExpectation.Switch, ct).ConfigureAwait(false);

            // Launch the next app in the rotation. If it fails to come up, try the one
            // after; after a few failures in a row, stop rather than spin.
            index = (index + 1) % _rotation.Count;
            Record.AppSwitches++;
            var next2 = _rotation[index];
            var error = await LaunchAsync(next2, true, ct).ConfigureAwait(false);
            if (error is null) { failures = 0; continue; }

            _monitor.Raise(next2.IsBenchmark ? "benchmark" : "app", "app.launchFailed",
                L.F("session.event.appLaunchFailed", next2.Name, error), isProblem: true,
                data: DeviceMonitor.Data(("app", next2.Name)));
            // Only three failures in a row stop the rotation, because a successful launch resets
            // the count.
            if (++failures >= 3) break;
        }

        if (failures >= 3) return Fail("switch", L.F("session.fail.switchFailed", failures));

        if (AppAlive && _current?.IsBenchmark == true)
            await SendAsync("stop", TimeSpan.FromSeconds(30), ct).ConfigureAwait(false);
        return null;
    }

    private async Task<SessionRecord?> RunCustomAsync(CancellationToken ct)
    {
        // Blank commands are dropped and the rest are trimmed. A plan with no commands left fails
        // at once.
        var commands = Plan.CustomCommands.Where(c => !string.IsNullOrWhiteSpace(c)).Select(c => c.Trim()).ToList();
        if (commands.Count == 0) return Fail("plan", L.T("session.fail.noCommands"));

        for (int i = 0; i < commands.Count; i++)
        {
            var cmd = commands[i];
            // Progress goes up by equal steps per command; for 4 commands, step i=2 starts at 0.05
            // + 0.90 × 2/4 = 0.5.
            var baseProgress = 0.05 + 0.90 * i / commands.Count;

            var wait = s_wait.Match(cmd);
            if (wait.Success)
            {
                // A wait is handled here and never sent. The app must stay alive and the runtime
                // must not crash for the whole wait, and status is polled each tick.
                int seconds = int.Parse(wait.Groups[1].Value);
                var until = _clock.Elapsed + TimeSpan.FromSeconds(seconds);
                while (_clock.Elapsed < until)
                {
                    await TickAsync(ct).ConfigureAwait(false);
                    if (_runtimeCrashed) return Fail("runtime", L.T("session.fail.runtimeCrashed"));
                    if (!AppAlive) return Fail("run", L.T("session.fail.exitedUnexpectedly"));
                    var status = await PollStatusAsync(ct).ConfigureAwait(false);
                    var remaining = until - _clock.Elapsed;
                    Report(SessionPhase.Running, L.F("session.progress.stepWait", i + 1, commands.Count, seconds),
                        baseProgress, status, remaining);
                }
                continue;
            }

            Report(SessionPhase.Running, L.F("session.progress.step", i + 1, commands.Count, cmd), baseProgress);
            // "quit" closes the app as the final exit and skips the remaining commands.
            if (cmd.Equals("quit", StringComparison.OrdinalIgnoreCase))
            {
                await CloseCurrentAsync(AppExitExpectation.Final, ct).ConfigureAwait(false);
                return null;
            }
            // Other commands go to the benchmark with the long timeout. No reply fails the run,
            // while an "ERR" reply is only logged.
            var reply = await SendAsync(cmd, BenchmarkClient.LongReplyTimeout, ct).ConfigureAwait(false);
            if (reply is null) return Fail("run", L.F("session.fail.commandNoReply", cmd));
            if (reply.StartsWith("ERR")) Record.Log("note", $"command \"{cmd}\" rejected: {reply}");
        }
        return null;
    }

    private async Task<SessionRecord?> RecoverAsync(CancellationToken ct)
    {
        // Let the log arrive first — the clients book the crash just after the window goes.
        await TickAsync(ct).ConfigureAwait(false);
        // Polls after the tick so crash events from the fresh log lines are in before the runtime
        // flag is read.
        _monitor.Poll();
        bool runtime = _runtimeCrashed;

        if (CrashStop(runtime) is { } stopped) return stopped;

        var app = _current!;
        // The restart is counted before relaunching, under runtime or app depending on the cause.
        int count = runtime ? ++Record.RuntimeRestarts : ++Record.AppRestarts;
        // After a runtime crash the app may still be alive, so it is closed first under a Restart
        // expectation.
        if (AppAlive)
            await CloseCurrentAsync(AppExitExpectation.Restart, ct).ConfigureAwait(false);
        _monitor.Raise(app.IsBenchmark ? "benchmark" : "app", "app.restarted",
            L.F(runtime ? "session.event.appRestartedRuntime" : "session.event.appRestarted", app.Name, count),
            isProblem: false, data: DeviceMonitor.Data(("app", app.Name), ("reason", runtime ? "runtime" : "app"), ("count", count)));

        // Relaunches the same app up to MaxRestartAttempts times, waiting 3 seconds between tries.
        // The flags are cleared before each try, so a crash during that launch can be seen again.
        for (int attempt = 1; ; attempt++)
        {
            _appCrashed = _runtimeCrashed = false;
            var error = await LaunchAsync(app, false, ct).ConfigureAwait(false);
            if (error is null) break;

            _monitor.Raise(app.IsBenchmark ? "benchmark" : "app", "app.launchFailed",
                L.F("session.event.appLaunchFailed", app.Name, error), isProblem: true,
                data: DeviceMonitor.Data(("app", app.Name)));
            if (attempt >= MaxRestartAttempts) return Fail("restart", L.F("session.fail.restartFailed", app.Name, attempt));

            await Task.Delay(3000, ct).ConfigureAwait(false);
        }

        // Marks the restart time only after a relaunch succeeds; CrashStop uses it to detect quick
        // crashes.
        _lastRestartAt = _clock.Elapsed;
        return null;
    }

    // A crash gets the app back only if the user asked for restarts and the app is not
    // crashing on every launch; otherwise a broken app would be relaunched forever.
    private SessionRecord? CrashStop(bool runtime)
    {
        // When restarts are allowed, a crash within QuickCrashWindow of the last restart adds one
        // quick crash, and the third in a row fails the session. For example, with crashes 10 s, 8
        // s and 15 s after successive restarts, the third one stops. A crash 20 s or more after
        // the last restart resets the count, and null means restart.
        if (Plan.CanRestartOnCrash && (runtime ? Plan.RestartRuntimeOnCrash : Plan.RestartAppOnCrash))
        {
            if (_lastRestartAt is { } at && _clock.Elapsed - at < QuickCrashWindow)
            {
                if (++_quickCrashes >= MaxQuickCrashes)
                    return Fail("restart", L.F("session.fail.crashLoop", _quickCrashes, (int)QuickCrashWindow.TotalSeconds));
            }
            else _quickCrashes = 0;
            return null;
        }

        return runtime ? Fail("runtime", L.T("session.fail.runtimeCrashed"))
                       : Fail("run", _current?.IsBenchmark == true
                           ? L.T("session.fail.exitedUnexpectedly")
                           : L.F("session.fail.appExitedUnexpectedly", _current?.Name));
    }

    private string RestartsText()
    {
        // Adds app and runtime restarts together. It returns an empty string when there were none,
        // so the progress text is left unchanged.
        int n = Record.AppRestarts + Record.RuntimeRestarts;
        return n > 0 ? L.F("session.progress.restarts", n) : "";
    }

    /// <summary>
    /// Time-based progress in the 5–95 % band; for example, 30 of 60 minutes gives 0.05 + 0.45 =
    /// 0.5. With no duration it stays at 0.05.
    /// </summary>
    private static double Progress(TimeSpan ran, TimeSpan? duration)
        => 0.05 + 0.90 * (duration is { } d ? Math.Clamp(ran / d, 0, 1) : 0);

    /// <summary>
    /// Reuses the last reported progress, or 0.02 before any report.
    /// </summary>
    private double Progress() => _last?.Progress ?? 0.02;

    private async Task TickAsync(CancellationToken ct)
    {
        for (int i = 0; i < LogPumpsPerTick; i++)
        {
            // A cancelled token makes the delay throw, which is how every runner loop ends on
            // cancellation.
            await Task.Delay(250, ct).ConfigureAwait(false);
            if (i < LogPumpsPerTick - 1) { if (PumpLog()) ReportLive(); }
            else Beat();
        }
    }

    // Drain the render log; re-read device state on every other beat.
    private void Beat()
    {
        // Also called from SendAsync about once per second while a reply is pending, so the log
        // and monitor keep moving during long commands.
        PumpLog();
        if (++_tick % 2 == 0) _monitor.Poll();
    }

    // Push a fresh progress report when new render log blocks show up between status polls,
    // so the status page moves before the next status round-trip completes.
    private void ReportLive()
    {
        // Works only during a running phase. It repeats the last report and counts the remaining
        // time down by the time since then, never below zero. For example, 10 s left at 100 s
        // gives 7.5 s at 102.5 s.
        if (_last is not { Phase: SessionPhase.Running } last) return;
        var remaining = last.Remaining is { } r ? r - (_clock.Elapsed - last.Elapsed) : (TimeSpan?)null;
        if (remaining is { } left && left < TimeSpan.Zero) remaining = TimeSpan.Zero;
        Report(last.Phase, last.Message, last.Progress, last.Status, remaining);
    }

    private async Task<BenchmarkStatus?> PollStatusAsync(CancellationToken ct)
    {
        // Quiet, so routine polls do not fill the log. LastStatus changes only when a reply
        // parses.
        var reply = await SendAsync("status", BenchmarkClient.ShortReplyTimeout, ct, quiet: true).ConfigureAwait(false);
        var status = reply is null ? null : BenchmarkStatus.TryParse(reply);
        if (status is not null) Record.LastStatus = status;
        return status;
    }

    private bool PumpLog()
    {
        // Returns true only when new render blocks arrived. The first-frame check runs even with
        // no new lines, so its timeout still fires.
        var lines = _tail.ReadNewLines();
        if (lines.Count == 0)
        {
            CheckFirstFrame(Record.RenderLog.Blocks.Count);
            return false;
        }
        int before = Record.RenderLog.Blocks.Count;
        Record.RenderLog.Feed(lines);
        Record.XrClients.Feed(lines);
        // The service process id is taken from the render log whenever it changes, and each change
        // is logged.
        if (Record.RenderLog.LastServicePid is { } pid && Record.ServicePid != pid)
        {
            Record.ServicePid = pid;
            Record.Log("service", $"runtime service pid={pid} (from log)");
        }
        // Starts scanning at the old block count, so only blocks that just arrived are examined.
        CheckFirstFrame(before);
        return Record.RenderLog.Blocks.Count > before;
    }

    private void CheckFirstFrame(int fromBlock)
    {
        // Looks for the first render block with a positive app FPS after the watch started, then
        // raises one first-frame or no-frame event and ends the watch.
        if (_firstFrameWatch is not { } watch) return;
        var (launchAt, name, connect) = watch;

        var blocks = Record.RenderLog.Blocks;
        for (int i = fromBlock; i < blocks.Count; i++)
        {
            var block = blocks[i];
            // Blocks from the first 1.5 seconds after the watch started are skipped.
            if (block.ArrivedUtc < launchAt.AddSeconds(1.5)) continue;
            if (block.AppFps is > 0)
            {
                // The delay is rounded to a tenth of a second and formatted with the invariant
                // culture, so 4.26 s shows as "4.3".
                var elapsed = Math.Round((block.ArrivedUtc - launchAt).TotalSeconds, 1);
                var seconds = elapsed.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture);
                _monitor.Raise("app", "app.firstFrame",
                    L.F(connect ? "session.event.appFirstFrameConnected" : "session.event.appFirstFrame", name, seconds),
                    isProblem: false, data: DeviceMonitor.Data(("app", name), ("seconds", elapsed), ("from", connect ? "connect" : "launch")));
                _firstFrameWatch = null;
                return;
            }
        }
        if (DateTime.UtcNow - launchAt > FirstFrameTimeout)
        {
            int seconds = (int)FirstFrameTimeout.TotalSeconds;
            // After the timeout, the no-frame problem is raised only if the render log has
            // produced any blocks at all. The watch is dropped either way.
            if (blocks.Count > 0)
                _monitor.Raise("app", "app.noFrame",
                    L.F(connect ? "session.event.appNoFrameConnected" : "session.event.appNoFrame", name, seconds),
                    isProblem: true,
                    data: DeviceMonitor.Data(("app", name), ("seconds", seconds), ("from", connect ? "connect" : "launch")));
            _firstFrameWatch = null;
        }
    }

    private void OnXrClient(XrClientEvent e)
    {
        // Every client change is forwarded to the monitor before the watch is updated.
        XrClientEvents.Raise(_monitor, e);

        var name = e.AppName ?? L.T("session.monitor.unknownApp");
        switch (e.Change)
        {
            case XrClientChange.Connected:
                // A connect starts a watch only when none is running. A launch-based watch is
                // kept, and a connect-based one takes the newest client's name.
                if (_firstFrameWatch is null) _firstFrameWatch = (e.ArrivedUtc, name, true);
                else if (_firstFrameWatch.Value.Connect) _firstFrameWatch = _firstFrameWatch.Value with { Name = name };
                break;
            case XrClientChange.Disconnected:
                // A connect-based watch is dropped only when no clients remain connected.
                if (_firstFrameWatch is { Connect: true } && Record.XrClients.Connected.Count == 0)
                    _firstFrameWatch = null;
                break;
        }
    }

    private async Task<MonitorSnapshot?> FinishMonitorAsync()
    {
        // Polls until no display loss is pending, checking once per second for up to 10 seconds,
        // then flushes the monitor. It takes no token, so it also finishes after a cancellation.
        var snapshot = _monitor.Poll();
        var deadline = DateTime.UtcNow.AddSeconds(10);
        while (_monitor.HasPendingDisplayLoss && DateTime.UtcNow < deadline)
        {
            await Task.Delay(1000).ConfigureAwait(false);
            snapshot = _monitor.Poll();
        }
        _monitor.Flush();
        return snapshot;
    }

    private string? GpuUnsupported()
        => Record.Events.FirstOrDefault(e => e.Code == "runtime.gpuUnsupported")?.Message;

    /// <summary>
    /// Ends the session as failed and returns the record for the runner to pass back. An
    /// unsupported-GPU event replaces the given message, since it explains the failure better.
    /// </summary>
    private SessionRecord Fail(string step, string message)
    {
        PumpLog();
        if (GpuUnsupported() is { } reason) message = reason;
        Record.Outcome = SessionOutcome.Failed;
        Record.FailedStep = step;
        Record.FailureMessage = message;
        Record.Log("fail", $"{step}: {message}");
        _monitor.Raise("session", "session.failed", message, isProblem: true, data: DeviceMonitor.Data(("step", step)));
        _monitor.Poll();
        // The exit expectation is set to Final before the kill, as CloseCurrentAsync does before
        // its closes. Errors while killing are ignored.
        _monitor.ExpectAppExit = AppExitExpectation.Final;
        if (_app is { } app)
        {
            try { if (!app.Process.HasExited) _host.KillProcess(app.Process.Id); }
            catch { }
        }
        // Drains and polls once more, so the kill and its log lines are in the final snapshot.
        PumpLog();
        Record.FinalMonitor = _monitor.Poll();
        _monitor.Flush();
        Record.EndedUtc = DateTime.UtcNow;
        Report(SessionPhase.Failed, L.T("session.progress.failed"), 0);
        return Record;
    }

    private async Task TryCloseAsync()
    {
        // If closing throws, it falls back to a plain kill. Every error is swallowed, because it
        // runs on ending paths.
        try { await CloseCurrentAsync(AppExitExpectation.Final, CancellationToken.None).ConfigureAwait(false); }
        catch { try { if (_app is { } app && !app.Process.HasExited) _host.KillProcess(app.Process.Id); } catch { } }
    }

    /// <summary>
    /// Sends one command and returns the reply, or null on any failure other than cancellation of
    /// ct. While waiting, it runs a Beat each second.
    /// </summary>
    private async Task<string?> SendAsync(string command, TimeSpan timeout, CancellationToken ct, bool quiet = false)
    {
        try
        {
            if (!quiet) Record.Log("send", command);
            var sending = _client.SendAsync(command, timeout, ct);
            while (!sending.IsCompleted)
            {
                await Task.WhenAny(sending, Task.Delay(1000, ct)).ConfigureAwait(false);
                // Delay cancellation does not throw from WhenAny, so this line turns a cancelled
                // token into an exception.
                ct.ThrowIfCancellationRequested();
                if (!sending.IsCompleted) Beat();
            }
            var reply = await sending.ConfigureAwait(false);
            // In quiet mode, replies starting with "OK mode=" are not logged, but any other reply
            // still is.
            if (!quiet || !reply.StartsWith("OK mode=")) Record.Log("recv", reply);
            return reply;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception ex)
        {
            Record.Log("error", $"{command}: {ex.Message}");
            return null;
        }
    }

    private void AcquireSwitches()
    {
        // Logs the text each Acquire call returns.
        Record.Log("renderlog", MarkerSwitch.RenderLog.Acquire());
        Record.Log("posedump", MarkerSwitch.PoseDump.Acquire());
        _holdsSwitches = true;
    }

    private void ReleaseSwitches()
    {
        if (!_holdsSwitches) return;
        _holdsSwitches = false;
        // Logs each Release result only when there is one.
        if (MarkerSwitch.RenderLog.Release() is { } a) Record.Log("renderlog", a);
        if (MarkerSwitch.PoseDump.Release() is { } b) Record.Log("posedump", b);
    }

    private static string? ExtractReportPath(string? reply)
        => reply is null ? null : s_wrote.Match(reply) is { Success: true } m ? m.Groups[1].Value.Trim() : null;

    /// <summary>
    /// Maps a benchmark stage to display text. Workload numbers are raised to at least 1, so index
    /// 0 of 0 reads as 1 of 1, and unknown stages get the generic running text.
    /// </summary>
    public static string DescribeStatus(BenchmarkStatus s) => s.Stage switch
    {
        "baseline" => L.T("session.status.baseline"),
        "settle" => L.T("session.status.settle"),
        "sweep" or "measure" => L.F("session.status.sweep", Math.Max(1, s.WorkloadIndex), Math.Max(1, s.WorkloadCount)),
        "refresh" => L.T("session.status.refresh"),
        _ => L.T("session.status.running"),
    };

    private void Report(SessionPhase phase, string message, double progress,
        BenchmarkStatus? status = null, TimeSpan? remaining = null)
    {
        // Builds a snapshot: progress clamped to 0–1, status falling back to the last status only
        // for a benchmark, and copied lists of events and connected clients.
        var report = new SessionProgress(
            phase,
            message,
            Math.Clamp(progress, 0, 1),
            _clock.Elapsed,
            remaining,
            status ?? (_current?.IsBenchmark == true ? Record.LastStatus : null),
            Record.RenderLog.Blocks.Count,
            _monitor.Last,
            Record.Events.ToList(),
            Record.XrClients.Connected.Select(c => c.Name ?? L.T("session.monitor.unknownApp")).ToList(),
            Record.RenderLog.LiveAppFps(DateTime.UtcNow, LiveFpsMaxAge));
        // Stored before listeners run, so ReportLive and Progress() can build on it.
        _last = report;
        ProgressChanged?.Invoke(report);
    }

    /// <summary>
    /// The most recent report; null until the first Report call.
    /// </summary>
    private SessionProgress? _last;
}
