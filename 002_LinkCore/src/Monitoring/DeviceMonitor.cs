using Link.Core.Checks;
using Link.Core.Glasses;
using Link.Core.Hosts;
using Link.Core.Localization;
using Link.Core.Logs;

namespace Link.Core.Monitoring;

/// <summary>
/// Watches the glasses, their display, the service and the launched app through the host seam. Each <see cref="Poll"/> takes a snapshot
/// and diffs it against the previous one, raising a session event for every change. A display loss while the USB device stays present is
/// held back for a short window: if the display returns in another mode, it is reported as a mode switch instead of a loss.
/// </summary>
public sealed class DeviceMonitor
{
    /// <summary>
    /// The window is inclusive at exactly 10 s in Diff and MergeModeSwitches. Poll flushes a held
    /// loss only once it is strictly older than this.
    /// </summary>
    public const double ModeSwitchWindowSeconds = 10.0;

    private readonly IDeviceHost _host;
    private readonly Func<AppProcess?> _app;
    private readonly Func<DateTime> _clock;
    private MonitorSnapshot? _last;
    /// <summary>
    /// The time of the first poll that found the display gone, with the mode and Hz it had before.
    /// It is null when nothing is held.
    /// </summary>
    private (DateTime Utc, string? Mode, int? Hz)? _pendingLoss;
    private readonly Func<int, ServiceExit?>? _serviceExit;

    public DeviceMonitor(IDeviceHost host, Func<AppProcess?> app, Func<DateTime>? clock = null, Func<int, ServiceExit?>? serviceExit = null)
    {
        _host = host;
        _app = app;
        _clock = clock ?? (() => DateTime.UtcNow);
        _serviceExit = serviceExit;
    }

    public List<SessionEvent> Events { get; } = new();
    public bool HasPendingDisplayLoss => _pendingLoss != null;
    /// <summary>
    /// Raises a held loss now, at its original time, without waiting for the window to close.
    /// </summary>
    public void Flush() => FlushPendingLoss();

    public event Action<SessionEvent>? EventRaised;

    public MonitorSnapshot? Last => _last;
    public AppExitExpectation ExpectAppExit { get; set; }

    private readonly object _usbLock = new();
    private readonly List<UsbChange> _usbChanges = new();

    /// <summary>A USB notification: buffered for <see cref="Poll"/> to merge as blips. Only the DORVIVIA VID with a known glasses PID is kept.</summary>
    public void UsbChanged(UsbChange change)
    {
        if (change.Vid != GlassesCatalog.DorviviaVendorId || !GlassesCatalog.IsKnownGlassesPid(change.Pid)) return;
        // The lock pairs with the swap-and-clear in UsbBlips, so each notification lands in
        // exactly one drain.
        lock (_usbLock) _usbChanges.Add(change);
    }

    public MonitorSnapshot Poll()
    {
        var nowUtc = _clock();
        UsbDeviceInfo? usb = null;
        // A throwing probe leaves usb null, so this snapshot reports the glasses as absent.
        try { usb = GlassesCatalog.FindGlasses(_host.GetUsbDevices()); } catch { }
        DisplayInfo? displayGeometry = null;
        try
        {
            // The first display matching by name, or by a height of 1200 with a width of 1920 or
            // 3840, is used. A width of 3840 is reported as 3D, otherwise 2D.
            displayGeometry = _host.GetDisplays().FirstOrDefault(d => d.FriendlyName.Contains("DORVIVIA", StringComparison.OrdinalIgnoreCase)
                || (d.Height == 1200 && (d.Width == 1920 || d.Width == 3840)));
        }
        catch { }

        var displayPresent = displayGeometry != null;
        var monitorPresent = false;
        // This is the fallback only when no display matched. It counts only if present and head
        // mounted, and then reports 3D with no Hz or adapter.
        if (displayGeometry == null)
        {
            try
            {
                var monitor = _host.GetGlassesMonitor();
                monitorPresent = monitor is { Present: true, HeadMounted: true };
            }
            catch { }
        }

        int? servicePid = null;
        try { servicePid = ServiceStaleCheck.FindServiceProcesses(_host).FirstOrDefault()?.Pid; } catch { }

        var app = _app();
        int? appPid = null; var appAlive = false; int? exitCode = null;
        if (app != null)
        {
            // HasExited is read before ExitCode because ExitCode throws for a running process. Any
            // failure counts the app as not alive.
            try { appPid = app.Process.Id; appAlive = !app.Process.HasExited; if (!appAlive) exitCode = app.Process.ExitCode; } catch { appAlive = false; }
        }

        var snap = new MonitorSnapshot(nowUtc,
            GlassesUsbPresent: usb != null,
            GlassesModel: usb == null ? null : GlassesCatalog.Lookup(usb.Pid)?.Name ?? usb.Name,
            GlassesDriver: usb?.Driver,
            GlassesDisplayPresent: displayPresent || monitorPresent,
            DisplayMode: displayGeometry == null ? (monitorPresent ? "3D" : null) : displayGeometry.Width == 3840 ? "3D" : "2D",
            DisplayHz: displayGeometry?.RefreshHz,
            DisplayAdapter: displayGeometry?.AdapterName,
            ServicePid: servicePid,
            AppAlive: appAlive, AppPid: appPid, AppName: app?.Name, AppExitCode: exitCode);

        // Diff and UsbBlips both compare against the previous snapshot, so _last is replaced only
        // after both have run.
        Diff(_last, snap, app);
        UsbBlips(_last, snap);
        _last = snap;

        // A mode switch survives until its window corroborates or closes: if the display stayed gone past it, it was a plain loss.
        if (_pendingLoss is var pending && pending.HasValue && (nowUtc - pending.Value.Utc).TotalSeconds > ModeSwitchWindowSeconds)
            FlushPendingLoss();

        return snap;
    }

    // ---------------------------------------------------------------- transitions

    private void Diff(MonitorSnapshot? a, MonitorSnapshot b, AppProcess? app)
    {
        // The first poll only records the starting state. No transitions are raised, and buffered
        // USB changes are dropped.
        if (a == null)
        {
            Raise("monitor", "monitor.started",
                L.F("session.event.monitorStarted", b.GlassesText, b.DisplayText, b.ServiceText),
                isProblem: false,
                Data(("glassesUsb", b.GlassesUsbPresent), ("model", b.GlassesModel), ("mode", b.DisplayMode), ("hz", b.DisplayHz), ("servicePid", b.ServicePid)));
            return;
        }

        if (a.GlassesUsbPresent && !b.GlassesUsbPresent)
        {
            // A held loss is flushed first so it is logged as a loss at its own earlier time. Once
            // the USB is gone, it can no longer turn into a mode switch.
            FlushPendingLoss();
            Raise("glasses.usb", "glasses.usb.unplugged", L.T("session.event.glassesUnplugged"), isProblem: true);
        }

        if (!a.GlassesUsbPresent && b.GlassesUsbPresent)
            Raise("glasses.usb", "glasses.usb.replugged", L.F("session.event.glassesReplugged", b.GlassesModel ?? L.T("session.monitor.glasses")), isProblem: false,
                Data(("model", b.GlassesModel)));

        // The held entry keeps the previous snapshot's mode and Hz, because the current one has
        // none.
        if (a.GlassesDisplayPresent && !b.GlassesDisplayPresent)
        {
            // While the USB still shows the device, this is likely a Game Mode change (2D ↔ 3D), not removal. Hold the verdict until
            // the new profile appears — or the window closes.
            if (b.GlassesUsbPresent)
                _pendingLoss = (b.Utc, a.DisplayMode, a.DisplayHz);
            else
                Raise("glasses.display", "glasses.display.lost", L.T("session.event.displayLost"), isProblem: true,
                    Data(("mode", a.DisplayMode), ("hz", a.DisplayHz)));
        }

        if (!a.GlassesDisplayPresent && b.GlassesDisplayPresent)
        {
            // A held loss becomes a mode switch only when both modes are known, they differ, and
            // the display is back within the window. For example, 2D lost at t=0 and 3D seen at
            // t=6 give one modeChanged event with 6 seconds. A return in the same mode flushes the
            // loss and raises an appearance instead.
            if (_pendingLoss is var pending && pending.HasValue && b.DisplayMode != null && pending.Value.Mode != null && b.DisplayMode != pending.Value.Mode
                && (b.Utc - pending.Value.Utc).TotalSeconds <= ModeSwitchWindowSeconds)
            {
                _pendingLoss = null;
                RaiseModeSwitch(pending.Value.Mode, pending.Value.Hz, b.DisplayMode, b.DisplayHz, (b.Utc - pending.Value.Utc).TotalSeconds, null);
            }
            else
            {
                FlushPendingLoss();
                Raise("glasses.display", "glasses.display.appeared", L.F("session.event.displayAppeared", b.DisplayText), isProblem: false,
                    Data(("mode", b.DisplayMode), ("hz", b.DisplayHz)));
            }
        }

        if (a.GlassesDisplayPresent && b.GlassesDisplayPresent && (a.DisplayMode != b.DisplayMode || a.DisplayHz != b.DisplayHz))
            Raise("glasses.display", "glasses.display.modeChanged", L.F("session.event.displayModeChanged", ModeText(a.DisplayMode, a.DisplayHz), ModeText(b.DisplayMode, b.DisplayHz)), isProblem: false,
                Data(("fromMode", a.DisplayMode), ("fromHz", a.DisplayHz), ("toMode", b.DisplayMode), ("toHz", b.DisplayHz)));

        // A vanished or changed pid goes to ServiceGone. A pid appearing where there was none is a
        // start.
        if (a.ServicePid.HasValue && b.ServicePid != a.ServicePid)
        {
            ServiceGone(a.ServicePid.Value, b.ServicePid);
        }
        else if (a.ServicePid == null && b.ServicePid.HasValue)
            Raise("service", "service.started", L.F("session.event.serviceStarted", b.ServicePid), isProblem: false, Data(("pid", b.ServicePid)));

        // Only the same pid going from alive to dead is an exit. A different pid, or an app
        // appearing, raises nothing.
        if (a.AppPid != null && a.AppPid == b.AppPid && a.AppAlive && !b.AppAlive && app != null)
            RaiseAppExit(app, b);
    }

    /// <summary>USB notifications between two polls that both saw the glasses: each departure followed by an arrival is a blip the polls missed.</summary>
    private void UsbBlips(MonitorSnapshot? a, MonitorSnapshot b)
    {
        List<UsbChange> changes;
        lock (_usbLock) { changes = new List<UsbChange>(_usbChanges); _usbChanges.Clear(); }
        // The buffer is drained on every poll, even when its contents are dropped. Blips are only
        // derived when both polls saw the glasses, because otherwise the unplug or replug was
        // already raised from the snapshot diff.
        if (changes.Count == 0 || a is not { GlassesUsbPresent: true } || !b.GlassesUsbPresent) return;
        DateTime? departed = null;
        foreach (var change in changes.OrderBy(c => c.Utc))
        {
            // An arrival with no earlier departure is ignored, and repeated departures keep the
            // first one's time.
            if (!change.Arrived && departed == null) departed = change.Utc;
            else if (change.Arrived && departed != null) { RaiseBlip(departed.Value, change.Utc, b); departed = null; }
        }
        // A departure with no arrival before this poll ends at this poll's time. For example, a
        // departure at t=3.2 s and a poll at t=5.0 s that sees the glasses give a 1.8 s blip.
        if (departed != null) RaiseBlip(departed.Value, b.Utc, b); // the arrival came with the next poll
    }

    private void RaiseBlip(DateTime gone, DateTime back, MonitorSnapshot b)
    {
        // Rounded to a tenth of a second for both the message and the data.
        var seconds = Math.Round((back - gone).TotalSeconds, 1);
        RaiseAt(gone, "glasses.usb", "glasses.usb.unplugged", L.F("session.event.glassesUsbBlip", seconds), isProblem: true,
            Data(("seconds", seconds), ("source", "usbNotification")));
        RaiseAt(back, "glasses.usb", "glasses.usb.replugged", L.F("session.event.glassesReplugged", b.GlassesModel ?? L.T("session.monitor.glasses")), isProblem: false,
            Data(("model", b.GlassesModel), ("source", "usbNotification")));
    }

    /// <summary>The service pid is gone. If the service's log explains the exit, a stop with its reason is raised (and a start for a new pid);
    /// otherwise a new pid is a restart and no pid an exit, both reported as problems.</summary>
    private void ServiceGone(int pid, int? newPid)
    {
        var exit = _serviceExit?.Invoke(pid);
        if (exit != null)
        {
            var gone = exit.Reason switch
            {
                "idle" => L.F("session.event.serviceStoppedIdle", pid, exit.IdleSeconds ?? 30),
                "stop" => L.F("session.event.serviceStoppedRequested", pid),
                "glassesHung" => L.F("session.event.serviceStoppedGlassesHung", pid),
                _ => L.F("session.event.serviceStopped", pid)
            };
            Raise("service", "service.stopped", gone, isProblem: false, Data(("pid", pid), ("reason", exit.Reason), ("idleSeconds", exit.IdleSeconds)));
            // An explained stop followed by a new pid gives two non-problem events instead of a
            // restart.
            if (newPid is { } restartedAs)
                Raise("service", "service.started", L.F("session.event.serviceStarted", restartedAs), isProblem: false, Data(("pid", restartedAs)));
        }
        else if (newPid is { } replacement)
            Raise("service", "service.restarted", L.F("session.event.serviceRestarted", pid, replacement), isProblem: true, Data(("fromPid", pid), ("toPid", replacement)));
        else
            Raise("service", "service.exited", L.F("session.event.serviceExited", pid), isProblem: true, Data(("pid", pid)));
    }

    /// <summary>The exit of the watched app: an expected exit is worded after the expectation; otherwise the exit code decides between a clean exit and a crash.</summary>
    private void RaiseAppExit(AppProcess app, MonitorSnapshot b)
    {
        var kind = app.IsBenchmark ? "benchmark" : "app";
        var data = Data(("app", app.Name), ("pid", b.AppPid), ("exitCode", b.AppExitCode));
        // This method never resets ExpectAppExit. It stays in force until the caller changes it.
        switch (ExpectAppExit)
        {
            case AppExitExpectation.Final: // the session was ended: "closed", not "exited"
                if (app.IsBenchmark) Raise(kind, "benchmark.quit", L.T("session.event.benchmarkQuit"), isProblem: false, data);
                else Raise(kind, "app.closed", L.F("session.event.appClosed", app.Name), isProblem: false, Data(("app", app.Name), ("pid", b.AppPid), ("final", true)));
                break;
            case AppExitExpectation.Switch: // another app is being launched
                Raise(kind, "app.closed", L.F("session.event.appClosedSwitch", app.Name), isProblem: false, Data(("app", app.Name), ("pid", b.AppPid), ("switch", true)));
                break;
            case AppExitExpectation.Abandon: // the launch failed
                Raise(kind, "app.closed", L.F("session.event.appAbandoned", app.Name), isProblem: false, Data(("app", app.Name), ("pid", b.AppPid), ("failed", true)));
                break;
            case AppExitExpectation.Restart: // the app is expected to be launched again
                Raise(kind, "app.closed", L.F("session.event.appClosedRestart", app.Name), isProblem: false, Data(("app", app.Name), ("pid", b.AppPid), ("restart", true)));
                break;
            default:
                // An unreadable exit code is null, which is not 0, so it is reported as a crash
                // with "?".
                if (b.AppExitCode == 0) Raise(kind, "app.exited", L.F("session.event.appExited", app.Name), isProblem: false, data);
                else if (app.IsBenchmark) Raise(kind, "benchmark.crashed", L.F("session.event.benchmarkCrashedCode", b.AppExitCode?.ToString() ?? "?"), isProblem: true, data);
                else Raise(kind, "app.crashed", L.F("session.event.appCrashed", app.Name, b.AppExitCode?.ToString() ?? "?"), isProblem: true, data);
                break;
        }
    }

    // ---------------------------------------------------------------- raising

    public void Raise(string kind, string code, string message, bool isProblem, IReadOnlyDictionary<string, string>? data = null)
        => RaiseAt(_clock(), kind, code, message, isProblem, data);

    private void RaiseAt(DateTime utc, string kind, string code, string message, bool isProblem, IReadOnlyDictionary<string, string>? data)
    {
        // SpecifyKind labels the clock value as UTC whatever its Kind, so an injected clock must
        // return UTC time or events will be misplaced.
        var ev = new SessionEvent(new DateTimeOffset(DateTime.SpecifyKind(utc, DateTimeKind.Utc)).ToUnixTimeMilliseconds(),
            kind, message, isProblem, code, data);
        // Backdated events (flushed losses, USB blips) are inserted so the list stays chronological
        var at = Events.Count;
        while (at > 0 && Events[at - 1].EpochMs > ev.EpochMs) at--;
        Events.Insert(at, ev);
        // Subscribers are notified in raising order, not list order, so a backdated event arrives
        // after later events that were already announced.
        EventRaised?.Invoke(ev);
    }

    /// <summary>A held display loss that did not turn into a mode switch: raised as a loss at the time it was observed.</summary>
    private void FlushPendingLoss()
    {
        if (_pendingLoss is not { } p) return;
        _pendingLoss = null;
        RaiseAt(p.Utc, "glasses.display", "glasses.display.lost", L.T("session.event.displayLost"), isProblem: true, Data(("mode", p.Mode), ("hz", p.Hz)));
    }

    private void RaiseModeSwitch(string? fromMode, int? fromHz, string? toMode, int? toHz, double seconds, DateTime? at)
        => RaiseAt(at ?? _clock(), "glasses.display", "glasses.display.modeChanged", ModeSwitchText(fromMode, fromHz, toMode, toHz, seconds), isProblem: false,
            ModeSwitchData(fromMode, fromHz, toMode, toHz, seconds));

    private static string ModeSwitchText(string? fromMode, int? fromHz, string? toMode, int? toHz, double seconds)
        => L.F("session.event.displayModeSwitched", ModeText(fromMode, fromHz), ModeText(toMode, toHz), seconds.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture));

    /// <summary>
    /// With no Hz only the mode is shown, and with neither, an empty string.
    /// </summary>
    private static string ModeText(string? mode, int? hz) => hz == null ? mode ?? "" : L.F("session.monitor.modeHz", mode, hz);

    private static IReadOnlyDictionary<string, string> ModeSwitchData(string? fromMode, int? fromHz, string? toMode, int? toHz, double seconds)
        => Data(("fromMode", fromMode), ("fromHz", fromHz), ("toMode", toMode), ("toHz", toHz), ("reconnect", true), ("seconds", Math.Round(seconds, 1)));

    /// <summary>For sessions already recorded: a display loss followed by an appearance in another mode within the mode-switch window,
    /// with no USB unplug or replug from three seconds before the loss up to the appearance, is merged into one mode-switch event.</summary>
    public static List<SessionEvent> MergeModeSwitches(IReadOnlyList<SessionEvent> events)
    {
        // Sorts into a new list, so the caller's list is left unchanged.
        var sorted = events.OrderBy(e => e.EpochMs).ToList();
        for (var i = 0; i < sorted.Count; i++)
        {
            var lost = sorted[i];
            if (lost.Code != "glasses.display.lost" || !TryMode(lost, "mode", out var fromMode)) continue;
            // Only the next display or unplug event is considered. Another loss or an unplug
            // coming first stops this loss from merging.
            var ai = sorted.FindIndex(i + 1, e => e.Code is "glasses.display.appeared" or "glasses.display.lost" or "glasses.usb.unplugged");
            if (ai < 0 || sorted[ai].Code != "glasses.display.appeared") continue;
            var back = sorted[ai];
            // Whole milliseconds to seconds. For example, a loss at 1000 and an appearance at 7500
            // give 6.5 seconds.
            var seconds = (back.EpochMs - lost.EpochMs) / 1000.0;
            if (seconds > ModeSwitchWindowSeconds) continue;
            if (!TryMode(back, "mode", out var toMode) || toMode == fromMode) continue;
            // Any USB unplug or replug from 3 seconds before the loss up to the appearance vetoes
            // the merge, since the display change may then be a real disconnect.
            if (sorted.Any(e => e.Code is "glasses.usb.unplugged" or "glasses.usb.replugged" && e.EpochMs >= lost.EpochMs - 3000 && e.EpochMs <= back.EpochMs)) continue;
            // The merged event takes the appearance's time. Removing the loss and stepping i back
            // revisits the element that shifted into its slot.
            sorted[ai] = new SessionEvent(back.EpochMs, "glasses.display", ModeSwitchText(fromMode, Hz(lost), toMode, Hz(back), seconds),
                IsProblem: false, "glasses.display.modeChanged", ModeSwitchData(fromMode, Hz(lost), toMode, Hz(back), seconds));
            sorted.RemoveAt(i);
            i--;
        }
        return sorted;

        // A missing or non-integer hz gives null, and the mode text then shows the mode alone.
        static int? Hz(SessionEvent e) => e.Data != null && e.Data.TryGetValue("hz", out var hz) && int.TryParse(hz, out var n) ? n : null;
    }

    private static bool TryMode(SessionEvent e, string key, out string mode)
    {
        mode = "";
        if (e.Data == null || !e.Data.TryGetValue(key, out var value) || string.IsNullOrEmpty(value)) return false;
        mode = value;
        return true;
    }

    /// <summary>Event data as strings: null values are skipped, booleans are "true"/"false", the rest is formatted invariantly; null when nothing is left.</summary>
    public static IReadOnlyDictionary<string, string>? Data(params (string Key, object? Value)[] items)
    {
        var dict = new Dictionary<string, string>();
        foreach (var (k, v) in items)
            if (v != null) dict[k] = v is bool b ? (b ? "true" : "false") : Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture) ?? "";
        // Returns null rather than an empty dictionary, so events with no data carry none.
        return dict.Count == 0 ? null : dict;
    }
}

/// <summary>Turns XR client changes read from the service's log into session events: client connects and disconnects, session starts,
/// stops and failures (worded by firmware warning or window path), and an unsupported GPU.</summary>
public static class XrClientEvents
{
    public static string GpuUnsupportedText(XrGpuUnsupported g) => L.F("session.event.gpuUnsupported", g.Adapter ?? "?", g.MissingExtension ?? "?");

    public static void Raise(DeviceMonitor monitor, XrClientEvent e)
    {
        var name = e.AppName ?? L.T("session.monitor.unknownApp");
        switch (e.Change)
        {
            case XrClientChange.Connected:
                monitor.Raise("xr", "xr.client.connected", L.F("session.event.xrConnected", name, e.Pid?.ToString() ?? "?"), isProblem: false,
                    DeviceMonitor.Data(("app", e.AppName), ("pid", e.Pid), ("client", e.ClientId)));
                break;
            case XrClientChange.Disconnected:
                monitor.Raise("xr", "xr.client.disconnected", L.F("session.event.xrDisconnected", name), isProblem: false,
                    DeviceMonitor.Data(("app", e.AppName), ("pid", e.Pid), ("client", e.ClientId)));
                break;
            case XrClientChange.SessionStarted:
                monitor.Raise("xr", "xr.session.started", L.T("session.event.xrSessionStarted"), isProblem: false,
                    DeviceMonitor.Data(("active", e.ActiveSessions)));
                break;
            case XrClientChange.SessionStopped:
                monitor.Raise("xr", "xr.session.stopped", L.T("session.event.xrSessionStopped"), isProblem: false,
                    DeviceMonitor.Data(("active", e.ActiveSessions)));
                break;
            // A failure or GPU change without its details raises nothing, since no case matches.
            case XrClientChange.SessionFailed when e.Failure is { } f:
                // A firmware warning takes precedence over a window path when both are set.
                var key = f.FirmwareWarning ? "session.event.xrSessionFailedFirmware"
                    : f.WindowPath ? "session.event.xrSessionFailedWindowPath" : "session.event.xrSessionFailed";
                monitor.Raise("xr", "xr.session.failed", L.F(key, f.Code?.ToString() ?? "?"), isProblem: true,
                    DeviceMonitor.Data(("code", f.Code), ("firmwareWarning", f.FirmwareWarning), ("windowPath", f.WindowPath),
                        ("compositorInit", f.CompositorInit), ("evidence", string.Join('\n', f.Evidence))));
                break;
            case XrClientChange.GpuUnsupported when e.Gpu is { } g:
                monitor.Raise("runtime", "runtime.gpuUnsupported", GpuUnsupportedText(g), isProblem: true,
                    DeviceMonitor.Data(("adapter", g.Adapter), ("extension", g.MissingExtension)));
                break;
        }
    }
}
