using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Link.Core.Health;

/// <summary>
/// Telemetry out of the display runtime's log. Lines are fed one at a time and turned into
/// events: service start, crash and quit; GPU device, render and session failures; session
/// hangs; display mode switches; glasses device and tracking failures; hand tracking failures.
/// Most of them are latched once per service run.
/// </summary>
public sealed class RuntimeLogEvents
{
    // ---- state -----------------------------------------------------------------------------

    readonly Func<DateTime> _clock;
    DateTime? _runStart;
    string? _version;
    bool _serverExited;
    bool _ended;
    bool _handsOff;
    bool _openFailSent;
    (DateTime At, JsonObject Props)? _openFailPending;
    string? _quitReason;
    CrashSegment? _crash;
    string? _cycleTrigger;
    (DateTime At, string Requested, string? To)? _switch;
    (DateTime At, JsonObject Props)? _settled;
    readonly List<(DateTime At, JsonObject Props)> _trackingPending = [];
    DateTime _switchQuietUntil = DateTime.MinValue;
    readonly HashSet<string> _sentThisRun = new(StringComparer.Ordinal);

    public RuntimeLogEvents(Func<DateTime>? clock = null)
    {
        _clock = clock ?? (() => DateTime.UtcNow);
    }

    // ---- feeding ---------------------------------------------------------------------------

    /// <summary>
    /// Feeds one log line. Returns the events extracted from it, or null when there are none.
    /// Multi-line context (the crash segment) is delivered here a line at a time, so the
    /// returned events usually lag the line that opened them.
    /// </summary>
    public IReadOnlyList<Event>? Step(string line)
    {
        var now = _clock();
        var events = default(List<Event>);

        // Counts down when an entry is removed, so the entry shifted into slot i is still checked.
        // Entries older than TrackingGrace are filed on the first line fed after the grace runs
        // out, not at the moment it ends.
        for (var i = 0; i < _trackingPending.Count; i++)
        {
            if (now - _trackingPending[i].At >= TrackingGrace)
            {
                Emit("glasses:tracking_fail", _trackingPending[i].Props, ref events);
                _trackingPending.RemoveAt(i--);
            }
        }
        // A pending device failure is filed only after OpenFailGrace, for example a failure seen
        // at 10:00:00 is filed by the first line at or after 10:00:15. An attach or detach line
        // before then drops it.
        if (_openFailPending is var (at, pendingProps) && now - at >= OpenFailGrace)
        {
            _openFailPending = null;
            _openFailSent = true;
            Emit("glasses:device_fail", pendingProps, ref events);
        }
        // A settled switch with no geometry line in GeometryWait is filed as "settled". A switch
        // that never settles is filed as "timeout" after SwitchTimeout.
        if (_settled is var (settledAt, settledProps) && now - settledAt >= GeometryWait)
            ModeChanged(ref events, result: "settled");
        if (_switch is var (switchAt, switchRequested, _) && now - switchAt >= SwitchTimeout)
            SwitchEnded(ref events, result: "timeout", now);

        // ---- a crash, and the trace that names it ------------------------------------------
        if (_crash is not null)
        {
            // The end line closes the segment and is not fed to any other pattern. A line that is
            // neither an "ERROR [" line nor the end line closes it too, and then goes on to the
            // matching below.
            var end = CrashEndRx.IsMatch(line);
            // The trace is capped at 120 lines. The line after the cap ends the segment as if the
            // trace had closed.
            if (!end && line.StartsWith("ERROR [", StringComparison.Ordinal) && _crash.Lines < 120)
            {
                _crash.Lines++;
                var m = FrameRx.Match(line);
                if (m.Success) _crash.AddFrame(m);
                return events;
            }
            // Crash events are filed only when the segment closes, so a log that stops in the
            // middle of a trace never files one.
            Emit("runtime:service_crash", CrashProps(_crash), ref events);
            _crash = null;
            // _ended keeps the next start line from filing an extra "unclean" quit for the run
            // that crashed.
            _ended = true;
            if (end) return events;
        }

        var crash = CrashRx.Match(line);
        // The abort pattern is tried only when the crash pattern fails, so a header is read as
        // exactly one kind.
        var abort = crash.Success ? Match.Empty : AbortRx.Match(line);
        if (crash.Success || abort.Success)
        {
            // One process has exactly one entry. If it is already down, a second trace
            // header in the same log can only be the crash handler being entered more than
            // once — filing it separately would count one service exit twice over.
            if (_serverExited) return events;
            _crash = new CrashSegment
            {
                Kind = crash.Success ? "crash" : "abort",
                Code = crash.Success ? crash.Groups["code"].Value.ToLowerInvariant() : "abort",
                Thread = (crash.Success ? crash.Groups["thread"] : abort.Groups["thread"]).Value,
                WasInXr = InXr(),
                At = now,
            };
            return events;
        }

        var start = StartRx.Match(line);
        if (start is { Success: true })
        {
            // Pending switch results belong to the run that is ending, so they are flushed before
            // the state is reset.
            if (_settled is not null) ModeChanged(ref events, result: "settled");
            if (_switch is var (_, abandonedReq, _)) SwitchEnded(ref events, result: "abandoned", now);
            // A still-open run that never logged an exit is reported at the next start.
            if (_runStart is not null && !_ended && !_serverExited)
                Emit("runtime:service_quit", QuitProps("unclean", now), ref events);

            // The start line's timestamp is read as local time and converted to UTC to match the
            // default clock. A start line with no readable timestamp uses the feed time instead.
            _runStart = DateTime.TryParseExact(start.Groups["ts"].Value, "yyyy-MM-dd HH:mm:ss.fff",
                System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeLocal, out var ts)
                ? ts.ToUniversalTime() : now;
            _version = null;
            _serverExited = _ended = _handsOff = _openFailSent = false;
            _openFailPending = null;
            _trackingPending.Clear();
            _quitReason = null;
            _cycleTrigger = null;
            // Clearing this re-arms every once-per-run latch: GPU device, session hang, session
            // and tracking failures, and hand tracking.
            _sentThisRun.Clear();
            return events;
        }

        var ver = VersionRx.Match(line);
        if (ver is { Success: true })
        {
            _version = ver.Groups["ver"].Value;
            return events;
        }

        // ---- panel mode switches -----------------------------------------------------------
        var sw = SwitchIssueRx.Match(line);
        if (sw is { Success: true })
        {
            if (_settled is not null) ModeChanged(ref events, result: "settled");
            var want = sw.Groups["mode"].Value.ToLowerInvariant();
            // The third element is the mode inferred from the width before the switch. A switch
            // away from a wide panel is expected to end in "regular", and one away from a narrow
            // panel in "xr".
            if (_switch is var (_, inFlight, _))
            {
                // Re-issuing the request we are already waiting on is the runtime
                // re-asking, not a new switch; a different mode supersedes it.
                if (inFlight == want) return events;
                SwitchEnded(ref events, result: "abandoned", now);
            }
            // The pattern admits only digits, so this parse throws only when the digits overflow
            // an int.
            var width = int.Parse(sw.Groups["w"].Value, System.Globalization.CultureInfo.InvariantCulture);
            // A width of 0 leaves the target unknown. SwitchEnded then files nothing for this
            // switch.
            _switch = (now, want, width >= WideFrom ? "regular" : width > 0 ? "xr" : null);
            // A switch drops the panel for a second with poses still flowing; clear the
            // tracking grace buffer so the drop cannot be filed as a tracking failure.
            _trackingPending.Clear();
            return events;
        }

        var settled = SwitchSettledRx.Match(line);
        if (settled is { Success: true })
        {
            // The mode the switch was expected to reach, or else the one the settled width shows.
            if (_switch is var (switchedAt, _, expected))
            {
                _switch = null;
                // Tracking drops during TrackingGrace after the switch settles are still treated
                // as the switch.
                _switchQuietUntil = now + TrackingGrace;
                var width = int.Parse(settled.Groups["w"].Value, System.Globalization.CultureInfo.InvariantCulture);
                // Used only when the issued width did not settle the target. Here a wide settled
                // width means "xr", the opposite of the mapping used when the switch was issued.
                var to = expected ?? (width >= WideFrom ? "xr" : width > 0 ? "regular" : null);
                if (to is not null)
                    _settled = (now, new JsonObject { ["to"] = to, ["switch_ms"] = (int)Math.Max(0, (now - switchedAt).TotalMilliseconds) });
                return events;
            }
        }
        // Only a switch that has settled and is still waiting for its geometry verdict takes these
        // lines. Otherwise the lines fall through to the patterns below.
        if (_settled is not null && GeometryMismatchRx.IsMatch(line))
        {
            ModeChanged(ref events, result: "geometry_mismatch");
            return events;
        }
        if (_settled is not null && GeometryOkRx.IsMatch(line))
        {
            ModeChanged(ref events, result: "settled");
            return events;
        }

        // ---- a notice the runtime showed ---------------------------------------------------
        var notice = NoticeShownRx.Match(line);
        if (notice is { Success: true })
        {
            (events ??= []).Add(new Event(
                "app:error_message_show",
                new JsonObject
                {
                    ["area"] = "runtime_notice",
                    ["message_id"] = "runtime_notice_" + notice.Groups["n"].Value,
                }));
            return events;
        }

        // ---- GPU reset and display loss ahead of an exit -----------------------------------
        var reset = GpuResetExitRx.Match(line);
        if (reset is { Success: true })
        {
            // The GPU reset is filed at once as a device failure. The exit that follows is then
            // filed under "gpu_reset".
            Device("reset", hr: reset.Groups["hr"].Value, removedReason: null, ref events);
            _quitReason = "gpu_reset";
            return events;
        }
        if (DisplayGoneExitRx.IsMatch(line))
        {
            // ??= keeps a GPU reset named earlier in the same run ahead of a display loss.
            _quitReason ??= "display_device_lost";
            return events;
        }

        var hung = DetachHangRx.Match(line);
        if (hung is { Success: true })
        {
            // Filed at once, and _ended keeps the later exit line and the next start from filing a
            // second quit.
            Emit("runtime:service_quit", QuitProps("sdk_detach_hang", now, when: hung.Groups["when"].Value), ref events);
            _ended = true;
            return events;
        }
        // Clean exits are checked before the exit line, so a line naming a clean exit never sets
        // _serverExited here.
        if (NormalExitRx.IsMatch(line)) return events; // not a fault

        if (ExitRx.IsMatch(line))
        {
            // An abandoned teardown names its own reason on the exit line.
            if (AbandonedRx.IsMatch(line)) _quitReason = "teardown_abandoned";

            // A quit that heard a named reason is filed under that reason.
            if (_quitReason is not null && !_ended)
                Emit("runtime:service_quit", QuitProps(_quitReason, now), ref events);
            // Once set, later crash headers in this run are ignored until the next start line.
            _serverExited = true;
            return events;
        }

        // ---- the fault behind a failing render ---------------------------------------------
        // A removed display and a failed frame both carry the device's removal reason; a
        // render failure is reported only when it is not an unplug.
        var removed = DisplayRemovedRx.Match(line);
        if (removed is { Success: true })
        {
            // Both this and the frame failure go through Device, so only the first of them in a
            // run is filed.
            Device(ReasonOf(removed.Groups["hr"].Value), removed.Groups["hr"].Value, removed.Groups["reason"].Value, ref events);
            return events;
        }
        var frame = FrameFailRx.Match(line);
        if (frame is { Success: true })
        {
            Device(ReasonOf(frame.Groups["reason"].Value), frame.Groups["hr"].Value, frame.Groups["reason"].Value, ref events);
            return events;
        }

        var render = RenderFailRx.Match(line);
        if (render is { Success: true })
        {
            // A count of 0, an unplug, or a count too large for an int files nothing.
            if (render.Groups["unplug"].Value == "0" && int.TryParse(render.Groups["n"].Value, out var n) && n > 0)
                Emit("runtime:render_fail", new JsonObject { ["error_code"] = render.Groups["code"].Value, ["count"] = n }, ref events);
            return events;
        }

        // ---- session cycles and the hang that may follow ----------------------------------
        var cycleWidth = CycleWidthRx.Match(line);
        if (cycleWidth is { Success: true })
        {
            // A width going to 0 is the glasses being unplugged. Any other width is a panel
            // change.
            _cycleTrigger = cycleWidth.Groups["to"].Value == "0" ? "unplug" : "panel_change";
            return events;
        }
        if (CyclePolicyRx.IsMatch(line)) { _cycleTrigger = "panel_change";   return events; }
        if (CycleWakeRx.IsMatch(line))   { _cycleTrigger = "wake";           return events; }

        if (SessionHangRx.IsMatch(line))
        {
            if (Once("session_hang"))
            {
                // The trigger is the last cycle line seen since the previous hang. It is cleared
                // afterwards even when the latch stops the hang from being filed again.
                var sh = new JsonObject { ["trigger"] = _cycleTrigger ?? "other" };
                AppFrontProps(sh, ref events);
                Emit("runtime:session_hang", sh, ref events);
            }
            _cycleTrigger = null;
            return events;
        }

        // Stages are tried in array order and the first match wins. A line is filed under one
        // stage at most.
        foreach (var (stage, rx) in SessionFails)
            if (rx.IsMatch(line))
            {
                if (Once("session_fail:" + stage))
                {
                    var props = new JsonObject { ["error_code"] = stage };
                    var hr = HresultRx.Match(line);
                    // The hresult is taken from anywhere on the line, and only a value starting
                    // with 0x8 counts.
                    if (hr.Success) props["hresult"] = hr.Groups["hr"].Value.ToLowerInvariant();
                    AppFrontProps(props, ref events);
                    Emit("runtime:session_fail", props, ref events);
                }
                return events;
            }

        // ---- the glasses stop being reachable ----------------------------------------------
        //      A watchdog detach or reconnect clears the tracking grace buffer; an attach or
        //      a detach also resets the device-fail latch.
        if (DetachingRx.IsMatch(line)) _trackingPending.Clear();
        if (AttachedRx.IsMatch(line) || DetachedRx.IsMatch(line))
        {
            _openFailSent = false;
            _openFailPending = null;
            _trackingPending.Clear();
            return events;
        }

        string? openStage = null, openRc = null;
        var openFail = OpenFailRx.Match(line);
        if (openFail is { Success: true })
        {
            openStage = openFail.Groups["stage"].Value;
            openRc = openFail.Groups["rc"].Success ? openFail.Groups["rc"].Value : null;
        }
        else if (NativeStuckRx.Match(line) is { Success: true } stuck)
            { openStage = "native_mode_stuck"; openRc = stuck.Groups["rc"].Value; }
        else if (NotAnsweringRx.Match(line) is { Success: true } na)
            { openStage = "not_answering"; openRc = na.Groups["rc"].Success ? na.Groups["rc"].Value : na.Groups["rc2"].Value; }
        else if (UnsupportedRx.IsMatch(line))
            openStage = "unsupported_model";

        if (openStage is not null)
        {
            // The poll loop prints the same line on every attempt; only the first is kept.
            if (!_openFailSent && _openFailPending is null)
            {
                var p = new JsonObject { ["stage"] = openStage };
                if (openRc is not null && int.TryParse(openRc, out var rc)) p["rc"] = rc;
                if (_version is not null) p["run_version"] = _version;
                // An unsupported model is never explained by a later attach, so it is filed at
                // once with no grace.
                if (openStage == "unsupported_model")
                {
                    _openFailSent = true;
                    (events ??= []).Add(new Event("glasses:device_fail", p));
                }
                else _openFailPending = (now, p);
            }
            return events;
        }

        // ---- motion delivery stops while everything else says it is fine ------------------
        var poseHealth = PoseHealthRx.Match(line);
        if (poseHealth is { Success: true })
        {
            var what = poseHealth.Groups["what"].Value;
            // Only pose-frozen and predict-failing health lines are filed. Any other health line
            // is consumed and dropped.
            var kind = what.StartsWith("pose frozen", StringComparison.Ordinal) ? "pose_frozen"
                     : what.StartsWith("tracker predict failing", StringComparison.Ordinal) ? "predict_failing"
                     : null;
            if (kind is not null)
                Tracking(kind, now, ref events, ms: poseHealth.Groups["ms"].Value);
            return events;
        }
        var no6dof = No6DofRx.Match(line);
        if (no6dof is { Success: true }) { Tracking("no_6dof_60s", now, ref events, s: no6dof.Groups["s"].Value); return events; }
        if (ZombieRx.IsMatch(line))        { Tracking("zombie_recycle", now, ref events); return events; }
        if (CannotReinitRx.IsMatch(line))  { Tracking("sdk_cannot_reinit", now, ref events); return events; }

        // ---- how the plugin stopped driving the glasses -----------------------------------
        var poseSw = PoseSwRx.Match(line);
        if (poseSw is { Success: true })
        {
            Tracking("pose_sw_bringup", now, ref events, rc: poseSw.Groups["rc"].Value, hint: poseSw.Groups["hint"].Value);
            return events;
        }
        var stall = CameraStallRx.Match(line);
        if (stall is { Success: true }) { Tracking("camera_stall", now, ref events, s: stall.Groups["s"].Value); return events; }

        // Hand tracking switched off on purpose on this machine: later hand failures are not
        // reported. Otherwise a hand failure is latched once per run.
        if (HandsOffRx.IsMatch(line))
        {
            _handsOff = true;
            return events;
        }
        foreach (var (stage, rx) in HandFails)
            if (rx.IsMatch(line))
            {
                if (!_handsOff && Once("hand_tracking_fail"))
                {
                    var props = new JsonObject { ["stage"] = stage };
                    var rc = RcRx.Match(line);
                    if (rc.Success && int.TryParse(rc.Groups["rc"].Value, out var n)) props["rc"] = n;
                    Emit("runtime:hand_tracking_fail", props, ref events);
                }
                return events;
            }

        return events;
    }

    // ---- helpers --------------------------------------------------------------------------

    // Which application is in front. Supplied by the integration that knows the OS; the
    // core cannot see a window list. Evaluated when a session failure or hang is emitted.
    public Func<(string Kind, string? Name)?> FrontApp { get; init; } = () => null;

    /// <summary>
    /// Read when a crash header is seen and when a quit is filed, so each event records the state
    /// at that moment.
    /// </summary>
    public Func<bool> InXr { get; init; } = () => false;

    /// <summary>
    /// HRESULTs that are not known map to "other"; the comparison ignores case.
    /// </summary>
    static string ReasonOf(string hr) => hr.ToLowerInvariant() switch
    {
        "0x887a0005" => "removed",
        "0x887a0006" => "hung",
        "0x887a0007" => "reset",
        _ => "other",
    };

    /// <summary>
    /// True only the first time a key is seen since the last start line.
    /// </summary>
    bool Once(string key) => _sentThisRun.Add(key);

    public sealed record Event(string Name, JsonObject Props);

    JsonObject QuitProps(string reason, DateTime now, string? when = null)
    {
        var props = new JsonObject
        {
            ["exit_reason"] = reason,
            ["was_in_xr"] = InXr(),
        };
        // Clamped at 0 so a clock behind the start line's timestamp cannot give a negative uptime.
        if (_runStart is { } st) props["uptime_s"] = (int)Math.Max(0, (now - st).TotalSeconds);
        if (when is not null) props["detach_when"] = when;
        return props;
    }

    JsonObject CrashProps(CrashSegment c)
    {
        var p = new JsonObject
        {
            ["exception_code"] = c.Code,
            ["source"] = "log",
            ["was_in_xr"] = c.WasInXr,
        };
        if (c.Thread is not null) p["thread"] = c.Thread;
        // Both, not either: the top frame is what filters it, the stack is what lets the
        // report name the function. Sixteen frames at most are kept.
        if (c.TopFrame is not null) p["top_frame"] = c.TopFrame;
        if (c.Frames.Count > 0) p["frames"] = new JsonArray([.. c.Frames.Select(f => (JsonNode)f)]);
        if (_runStart is { } st) p["uptime_s"] = (int)Math.Max(0, (c.At - st).TotalSeconds);
        return p;
    }

    void Emit(string name, JsonObject props, ref List<Event>? events)
    {
        // The version is added at emit time, so an event filed before the version line of its run
        // has none.
        if (_version is not null) props["run_version"] = _version;
        (events ??= []).Add(new Event(name, props));
    }

    void AppFrontProps(JsonObject p, ref List<Event>? events)
    {
        // No front app adds nothing, and a null name adds the kind alone.
        if (FrontApp() is not var (kind, name)) return;
        p["app_kind"] = kind;
        if (name is not null) p["app_name"] = name;
    }

    void Device(string reason, string hr, string? removedReason, ref List<Event>? events)
    {
        // Latched per run, so one service run is one gpu_device_fail. Without the latch a
        // compositor that retries frame submission after losing the device could file one
        // event per failed frame.
        if (!Once("gpu_device_fail")) return;

        var p = new JsonObject
        {
            ["api"] = "d3d12",
            ["reason"] = reason,
            ["hresult"] = hr.ToLowerInvariant(),
        };
        if (removedReason is not null) p["removed_reason"] = removedReason.ToLowerInvariant();
        Emit("runtime:gpu_device_fail", p, ref events);
    }

    /// <summary>
    /// Tracking failures that a panel switch or an unplug also produces: they are dropped
    /// around a switch and otherwise wait out <see cref="TrackingGrace"/> before being filed.
    /// </summary>
    static readonly HashSet<string> UnplugLike = new(StringComparer.Ordinal)
        { "camera_stall", "pose_frozen", "predict_failing" };

    /// <summary>
    /// Files a tracking failure of the given kind, once per kind per run.
    /// </summary>
    void Tracking(string kind, DateTime now, ref List<Event>? events, string? ms = null, string? s = null,
        string? rc = null, string? hint = null)
    {
        // During a switch, or shortly after one, these are the switch and not a failure.
        if (UnplugLike.Contains(kind) && (_switch is not null || now < _switchQuietUntil)) return;
        // Once per kind per run: the run's first occurrence carries what triage needs.
        if (!Once("tracking_fail:" + kind)) return;
        var p = new JsonObject { ["kind"] = kind };
        long msVal;
        // Milliseconds are truncated to whole seconds, for example 12999 ms gives 12. The ms value
        // takes priority when both ms and s are given.
        if (ms is not null && long.TryParse(ms, out msVal)) p["duration_s"] = (int)(msVal / 1000);
        else if (s is not null && double.TryParse(s, System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out var sVal)) p["duration_s"] = (int)sVal;
        if (rc is not null && int.TryParse(rc, out var rcVal)) p["rc"] = rcVal;
        // The hint is cut to 120 characters.
        if (hint is not null) p["hint"] = hint.Length > 120 ? hint[..120] : hint;
        if (_version is not null) p["run_version"] = _version;
        if (UnplugLike.Contains(kind))
        {
            // Unplug-like kinds wait in the pending list. Step files them after TrackingGrace
            // unless a switch, a detach or a reconnect clears them first.
            _trackingPending.Add((now, p));
            return;
        }
        (events ??= []).Add(new Event("glasses:tracking_fail", p));
    }

    void ModeChanged(ref List<Event>? events, string result)
    {
        // Callers check _settled first, and the null-forgiving operator relies on that.
        var props = _settled!.Value.Props;
        _settled = null;
        props["result"] = result;
        (events ??= []).Add(new Event("glasses:display_mode_change", props));
    }

    void SwitchEnded(ref List<Event>? events, string result, DateTime now)
    {
        var (at, _, to) = _switch!.Value;
        _switch = null;
        _switchQuietUntil = now + TrackingGrace;
        // The quiet period still starts when a switch ends with no known target, so tracking drops
        // right after it are still held back.
        if (to is null) return; // nothing decided, nothing to say

        (events ??= []).Add(new Event("glasses:display_mode_change", new JsonObject
        {
            ["to"] = to,
            ["result"] = result,
            ["switch_ms"] = (int)Math.Max(0, (now - at).TotalMilliseconds),
        }));
    }

    // ---- patterns -------------------------------------------------------------------------

    // The service-process junctions: run start, the version line and final exit.
    // Anything the patterns below do not match is ignored.

    static readonly Regex StartRx = new(@"=====\s*(?:dorvivia|monado)-service start(?: (?<ts>\d{4}-\d{2}-\d{2} \d{2}:\d{2}:\d{2}\.\d{3}))?",
        RegexOptions.Compiled);

    /// <summary>
    /// A version seen before any start line stays set until the first start line clears it.
    /// </summary>
    static readonly Regex VersionRx = new(@"service started: version (?<ver>\S+)",
        RegexOptions.Compiled);

    /// <summary>
    /// Only the exit line from this one source counts as the service ending.
    /// </summary>
    static readonly Regex ExitRx = new(@"\[ipc_server_main_common\] Server exiting",
        RegexOptions.Compiled);

    static readonly Regex AbandonedRx = new(@"Server exiting with an abandoned teardown",
        RegexOptions.Compiled);

    // Normal clean exits: everyone left and stayed gone, nothing connected, a stop was
    // requested, or the glasses are on another GPU with no application session. These are
    // not faults.
    static readonly Regex NormalExitRx = new(@"All clients disconnected for \d+ milliseconds, shutting down|nothing has connected and nothing holds the runtime for \d+ milliseconds, shutting down|stop requested|the glasses are on another GPU than this service renders on and no application has a session", RegexOptions.Compiled);

    // GPU-device teardown by the OS: the log names it right before the exit line, which
    // otherwise looks like a clean shutdown.
    static readonly Regex DisplayGoneExitRx = new(@"the device under the glasses' display was removed: exiting", RegexOptions.Compiled);
    /// <summary>
    /// Matched before the exit line so the reason is already set when the exit is seen.
    /// </summary>
    static readonly Regex GpuResetExitRx    = new(@"the GPU was reset \((?<hr>0x[0-9a-fA-F]{8})\): the runtime's GPU device is gone", RegexOptions.Compiled);

    // The driver's session-teardown call is blocked.
    static readonly Regex DetachHangRx  = new(@"has not let go of the glasses \d+ s into the detach \((?<when>[^)]+)\)", RegexOptions.Compiled);

    // A crash or abort trace: a header line, frame lines, an end line.
    static readonly Regex CrashRx = new(@"=== CRASH: (?<name>\S+) \((?<code>0x[0-9a-fA-F]{8})\) at \S+, thread (?<thread>\d+) ===", RegexOptions.Compiled);
    static readonly Regex AbortRx = new(@"=== ABORT \(SIGABRT\) on thread (?<thread>\d+) ===", RegexOptions.Compiled);
    static readonly Regex FrameRx = new(@"\[log_frames\]\s+#(?<n>\d+)\s+(?<mod>[^!\s]+)!(?<fn>\S+?)\+(?<off>0x[0-9a-fA-F]+)(?:\s+\[rva (?<rva>0x[0-9a-fA-F]+)\])?", RegexOptions.Compiled);
    static readonly Regex CrashEndRx = new(@"=== end of (?:crash|abort) trace ===", RegexOptions.Compiled);

    // Modules the top-frame filter treats as plumbing: the exception often trips inside the
    // C/C++ runtime, and the useful frame is THEN the caller in a driver or render DLL.
    static readonly HashSet<string> SystemModules = new(StringComparer.OrdinalIgnoreCase)
    {
        "ntdll", "kernel32", "kernelbase", "ucrtbase", "vcruntime140", "vcruntime140_1",
        "msvcp140", "msvcp140_1", "user32", "win32u", "gdi32", "combase", "rpcrt4",
        "d3d12", "d3d12core", "dxgi", "d3d11",
    };

    static readonly Regex DisplayRemovedRx = new(
        @"display was removed \((?<hr>0x[0-9a-fA-F]{8}) (?<where>[^;]+); D3D12 removed reason (?<reason>0x[0-9a-fA-F]{8})\)",
        RegexOptions.Compiled);

    static readonly Regex FrameFailRx = new(
        @"vd3d12: frame \d+ failed \((?<hr>0x[0-9a-fA-F]{8}), device removed reason (?<reason>0x[0-9a-fA-F]{8})\)",
        RegexOptions.Compiled);

    /// <summary>
    /// Application XR session failed to start. One stage per report.
    /// </summary>
    static readonly (string Stage, Regex Rx)[] SessionFails =
    [
        ("compositor_init",      new(@"vd3d12: no DXGI adapter|vd3d12: creating the D3D12 device on '.*' failed|vd3d12: creating the app pacer factory failed|Failed to init compositor|xrt_instance_create_system failed", RegexOptions.Compiled)),
        ("native_session_begin", new(@"Failed to begin native session", RegexOptions.Compiled)),
        ("display_wrong_gpu",    new(@"dorvivia_display: the glasses are plugged into a port of '.*', but XR renders on", RegexOptions.Compiled)),
        ("display_none",         new(@"dorvivia_display: no head-mounted glasses display to take after", RegexOptions.Compiled)),
        ("display_mode_set",     new(@"the glasses display lists no unscaled mode|setting the glasses mode failed|re-reading the applied glasses mode failed", RegexOptions.Compiled)),
        ("display_take",         new(@"taking the glasses display failed|opening the glasses display in D3D12 failed|allocating the scanout surfaces failed", RegexOptions.Compiled)),
        ("window_create",        new(@"vd3d12 window: registering the window class failed|making the swapchain on the glasses' window failed|vd3d12 window: creating the window failed", RegexOptions.Compiled)),
        ("swapchain_create",     new(@"xrt_comp_create_swapchain failed|vd3d12 swapchain: (?:opening image|allocating|swapchain format|bad image count|creating the app semaphore failed)", RegexOptions.Compiled)),
        ("fence_import",         new(@"the D3D12 compositor does not import fences", RegexOptions.Compiled)),
        ("glasses_in_use",       new(@"gets no glasses, '.*' has them: asking it to leave|DORVIVIA: no session for '.*' pid \d+, '.*' has the glasses", RegexOptions.Compiled)),
        ("asked_to_leave",       new(@"DORVIVIA: no session for pid \d+, it was asked to leave when the glasses went", RegexOptions.Compiled)),
        ("wake_not_back",        new(@"the glasses display is not back \d+ s after a wake", RegexOptions.Compiled)),
    ];

    /// <summary>
    /// Needs word boundaries around exactly eight hex digits, so a longer hex number does not
    /// match.
    /// </summary>
    static readonly Regex HresultRx = new(@"\b(?<hr>0x8[0-9a-fA-F]{7})\b", RegexOptions.Compiled);

    static readonly Regex SessionHangRx = new(@"no client released its session \d+ ms after LOSS_PENDING", RegexOptions.Compiled);
    // The service asked clients to release the session; what triggered it is reported with
    // the hang that may follow.
    static readonly Regex CycleWidthRx  = new(@"panel width -?\d+ -> (?<to>-?\d+) under a running session — requesting a cycle", RegexOptions.Compiled);
    static readonly Regex CyclePolicyRx = new(@"but a session holds the panel — asking clients to release it", RegexOptions.Compiled);
    static readonly Regex CycleWakeRx   = new(@"the PC woke from sleep: cycling the session|is not back \d+ s after a wake: cycling", RegexOptions.Compiled);

    static readonly Regex RenderFailRx = new(@"\[render_fail\] code=(?<code>[a-z0-9_]+) count=(?<n>\d+) unplug=(?<unplug>[01])", RegexOptions.Compiled);

    // The glasses stop being reachable while the app still owns the session.
    static readonly Regex OpenFailRx            = new(@"\[glasses_sdk\] (?<stage>create|initialize|start) failed(?: rc=(?<rc>-?\d+))?", RegexOptions.Compiled);
    static readonly Regex NativeStuckRx         = new(@"\[glasses_sdk\] device stayed in native mode \((?<rc>-?\d+)\)", RegexOptions.Compiled);
    /// <summary>
    /// A missed-poll line puts its code in rc2. That group is read only when rc did not match.
    /// </summary>
    static readonly Regex NotAnsweringRx        = new(@"is not answering \((?<rc>-?\d+)\)|back after a missed poll but not answering \((?<rc2>-?\d+)\)", RegexOptions.Compiled);
    static readonly Regex UnsupportedRx         = new(@"is connected but this build does not drive it", RegexOptions.Compiled);
    static readonly Regex AttachedRx            = new(@"\[glasses_sdk\] attached:", RegexOptions.Compiled);
    /// <summary>
    /// Any line of the form "device X gone" counts as a detach, whatever the device.
    /// </summary>
    static readonly Regex DetachedRx            = new(@"device \S+ gone|\[glasses_sdk\] detached", RegexOptions.Compiled);
    // The watchdog's own detach or reconnect clears the tracking grace buffer.
    static readonly Regex DetachingRx           = new(@"watchdog: .* — (?:detaching|reconnecting)\b", RegexOptions.Compiled);

    // Motion delivery.
    static readonly Regex PoseHealthRx   = new(@"\[POSE_HEALTH\] (?<what>.+?) for (?<ms>\d+)ms", RegexOptions.Compiled);
    static readonly Regex No6DofRx       = new(@"\[VIO_STATE\] no 6DoF (?<s>\d+)s after attach", RegexOptions.Compiled);
    static readonly Regex ZombieRx       = new(@"recycling zombie provider", RegexOptions.Compiled);
    static readonly Regex CannotReinitRx = new(@"glasses SDK cannot re-initialize in-process", RegexOptions.Compiled);
    static readonly Regex PoseSwRx       = new(@"pose-sw bring-up failed rc=(?<rc>-?\d+): (?<hint>.+?) \(cache_dir=", RegexOptions.Compiled);
    static readonly Regex CameraStallRx  = new(@"tracker camera feed STALLED \((?<fps>[\d.]+) fps over (?<s>[\d.]+)s", RegexOptions.Compiled);

    // Hand tracking.
    static readonly (string Stage, Regex Rx)[] HandFails =
    [
        ("no_model",       new(@"\[hand_src_win\].*model dir '.*' not found", RegexOptions.Compiled)),
        ("dll_failed",     new(@"LoadLibrary\(gesture_recognition\.dll\) failed", RegexOptions.Compiled)),
        ("symbol_missing", new(@"gesture symbol '.*' not found", RegexOptions.Compiled)),
        ("init_failed",    new(@"gesture_init\('.*'\) failed rc=", RegexOptions.Compiled)),
        ("start_failed",   new(@"gesture_start failed rc=", RegexOptions.Compiled)),
    ];
    /// <summary>
    /// Stays set until the next start line.
    /// </summary>
    static readonly Regex HandsOffRx = new(@"hand tracking off on (?:Windows ARM64|an AMD integrated GPU)", RegexOptions.Compiled);
    static readonly Regex RcRx       = new(@"rc=(?<rc>-?\d+)", RegexOptions.Compiled);

    // A device failure waits this long for an attach or detach that explains it.
    public static readonly TimeSpan OpenFailGrace = TimeSpan.FromSeconds(15);

    // An unplug-like tracking failure waits this long; a switch or a detach in the meantime
    // clears it.
    public static readonly TimeSpan TrackingGrace = TimeSpan.FromSeconds(10);
    /// <summary>
    /// The longest time a switch may run before it is filed as "timeout".
    /// </summary>
    public static readonly TimeSpan SwitchTimeout = TimeSpan.FromSeconds(20);
    public static readonly TimeSpan GeometryWait  = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Panel widths from here up are the wide XR mode.
    /// </summary>
    const int WideFrom = 3000;

    static readonly Regex SwitchIssueRx  = new(@"\[dorvivia_lifecycle\] panel at width (?<w>\d+), want (?<mode>0x[0-9a-fA-F]+) — issuing switch", RegexOptions.Compiled);
    static readonly Regex SwitchSettledRx = new(@"\[dorvivia_lifecycle\] panel switch settled at (?<mode>0x[0-9a-fA-F]+) \(width (?<w>\d+)\)", RegexOptions.Compiled);
    static readonly Regex GeometryOkRx    = new(@"panel geometry as requested", RegexOptions.Compiled);
    static readonly Regex GeometryMismatchRx = new(@"the glasses did not take the mode", RegexOptions.Compiled);

    /// <summary>
    /// The message id comes from the driver's own log line rather than being matched
    /// here: the numbers are enumerated somewhere else, and a second table in this file is a
    /// second place they must be changed.
    /// </summary>
    static readonly Regex NoticeShownRx = new(@"DORVIVIA notice (?<n>\d+) shown", RegexOptions.Compiled);

    /// <summary>
    /// Holds the crash or abort trace being read until its end line, a non-trace line, or the
    /// 120-line cap closes it.
    /// </summary>
    private sealed class CrashSegment
    {
        public required string Kind;
        public string? Code;
        public string? Thread;
        public bool WasInXr;
        public DateTime At;
        /// <summary>
        /// Counts the trace lines taken in, not the frames. It drives the 120-line cap.
        /// </summary>
        public int Lines;
        public string? TopFrame;
        public readonly List<string> Frames = [];

        public void AddFrame(Match f)
        {
            var mod = f.Groups["mod"].Value;
            var fn  = f.Groups["fn"].Value;
            var off = f.Groups["off"].Value;
            var rva = f.Groups["rva"].Value;

            // A frame with an RVA is named by it when its function is unknown or the module
            // is not one of ours.
            var formatted = rva.Length > 0 && (fn == "??" || !mod.StartsWith("dorvivia", StringComparison.OrdinalIgnoreCase))
                ? $"{mod}+{rva}"
                : $"{mod}!{fn}+{off}";
            // Only the first 16 frames are kept, but frames beyond 16 can still become the top
            // frame.
            if (Frames.Count < 16) Frames.Add(formatted);

            // The first frame outside the plumbing modules wins. Frames with an unknown module are
            // skipped.
            if (TopFrame is not null || SystemModules.Contains(mod) || mod == "?") return;
            // Frame 00 of an abort is the abort machinery itself, not its cause.
            if (Kind == "abort" && f.Groups["n"].Value == "00")
                return;
            TopFrame = formatted;
        }
    }
}
