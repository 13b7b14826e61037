using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using Link.Core.Logs;

namespace Link.Core.Health
{
    /// <summary>
    /// The reading of one run of the native runtime's log.
    ///
    /// Each run is read into one of these as the lines arrive, so the states are found
    /// as they happen.
    /// </summary>
    public sealed class RuntimeLogState
    {
        static readonly Regex StartRx = new Regex(@"=====\s*(dorvivia|monado)-service start", RegexOptions.Compiled);
        static readonly Regex DuplicateRx = new Regex(@"This service instance cannot continue|ipc_server_mainloop_init failed", RegexOptions.Compiled);
        static readonly Regex IdleExitRx =
            new Regex(@"All clients disconnected for \d+ milliseconds, shutting down", RegexOptions.Compiled);
        static readonly Regex ExitRx = new Regex(@"\[ipc_server_main_common\] Server exiting", RegexOptions.Compiled);
        static readonly Regex StopRequestedRx =
            new Regex(@"\[ipc_server_mainloop_poll\] (?:\[STATE_LOG\] )?stop requested", RegexOptions.Compiled);
        static readonly Regex AttachRx = new Regex(@"\[glasses_sdk\] attached:", RegexOptions.Compiled);
        static readonly Regex DetachRx = new Regex(@"device \S+ gone|\[glasses_sdk\] detached", RegexOptions.Compiled);

        /// <summary>A detach that asks the runtime to reconnect itself.</summary>
        static readonly Regex DetachStartRx =
            new Regex(@"watchdog: .* — (?:detaching|reconnecting)\b", RegexOptions.Compiled);
        static readonly Regex ClientRx = new Regex(@"\[client_connected\] Client (\d+) connected", RegexOptions.Compiled);
        static readonly Regex AppNameRx = new Regex(@"application_name: '([^']*)'", RegexOptions.Compiled);
        static readonly Regex ClientPidRx = new Regex(@"^\s+pid: (\d+)\s*$", RegexOptions.Compiled);
        static readonly Regex ClientGoneRx = new Regex(@"\[client_disconnected\] Client (\d+) disconnected", RegexOptions.Compiled);

        /// <summary>The runtime's own call that a session began.</summary>
        static readonly Regex NativeStartedRx = new Regex(@"Started native session", RegexOptions.Compiled);

        /// <summary>The runtime refusing a session, with why.</summary>
        static readonly Regex SessionFailRx = new Regex(@"(Failed to begin native session[^\r\n]*|Failed to init compositor[^\r\n—]*)", RegexOptions.Compiled);

        /// <summary>The panel is still claimed by a session.</summary>
        static readonly Regex PanelHeldRx = new Regex(@"a session holds the panel|no client released its session", RegexOptions.Compiled);

        /// <summary>The SDK saw the device leave on its own.</summary>
        static readonly Regex LossPendingRx = new Regex(@"pushed LOSS_PENDING", RegexOptions.Compiled);

        /// <summary>One failure of the runtime's device link. This counts the evidence, it does
        /// not declare anything.</summary>
        static readonly Regex UsbFailRx = new Regex(@"Failed to send USB command", RegexOptions.Compiled);

        /// <summary>The mode write the runtime could not do.</summary>
        static readonly Regex RefusedRx =
            new Regex(@"refused the write|did not take the mode|set_display_mode\([^)]*\) -> -\d", RegexOptions.Compiled);

        /// <summary>The panel geometry the runtime settled on: what the runtime says it set,
        /// not what it asked for.</summary>
        static readonly Regex PanelModeRx =
            new Regex(@"set_display_mode\(0x[0-9a-fA-F]+ -> (\d+)x(\d+)@(\d+)Hz\) -> 0\b", RegexOptions.Compiled);

        /// <summary>The width the runtime reports for the panel. This is how the log distinguishes
        /// the 3D geometry (3840) from 2D.</summary>
        static readonly Regex PanelWidthRx =
            new Regex(@"\[dorvivia_lifecycle\] (?:first panel observation: width |panel at width |panel width \d+ -> |gate open \(panel width |gate (?:no longer )?held for USB \(panel width |panel switch settled at 0x[0-9a-fA-F]+ \(width |panel switch went out at last \(width |panel switch to 0x[0-9a-fA-F]+ still not there after \d+ms \(width )(\d+)",
                RegexOptions.Compiled);

        /// <summary>The panel kept at the 3D geometry with no session.</summary>
        static readonly Regex Panel3dKeptRx = new Regex(@"\[dorvivia_lifecycle\] 3D panel with no session", RegexOptions.Compiled);

        /// <summary>A mode write or panel switch the runtime confirmed.</summary>
        static readonly Regex ModeOkRx = new Regex(@"set_display_mode\([^)]*\) -> 0|panel switch settled|panel geometry as requested|gate open", RegexOptions.Compiled);

        /// <summary>A client's session arriving.</summary>
        static readonly Regex SessionStartedRx = new Regex(@"wish arbitration \(session started\)", RegexOptions.Compiled);

        /// <summary>A client's session leaving. Said for any departure, so only the session
        /// count says whether the app sessions ended.</summary>
        static readonly Regex SessionEndedRx = new Regex(@"wish arbitration \(session ended\)", RegexOptions.Compiled);

        /// <summary>The runtime's native compositor ended because the last app session left.</summary>
        static readonly Regex NoActiveSessionRx = new Regex(@"Stopped native session, 0 active app session", RegexOptions.Compiled);

        /// <summary>The runtime's count of app sessions, from and to.</summary>
        static readonly Regex AppSessionsRx =
            new Regex(@"\[dorvivia_lifecycle\] app sessions (\d+) -> (\d+)", RegexOptions.Compiled);

        /// <summary>The application session the runtime put in front. Zero when none holds the
        /// front, which is what clears one that closed.</summary>
        static readonly Regex ForegroundRx =
            new Regex(@"wish arbitration \([^)]*\): foreground=(\d+)", RegexOptions.Compiled);

        static readonly Regex PoseFrozenRx = new Regex(@"\[POSE_HEALTH\] pose frozen", RegexOptions.Compiled);
        static readonly Regex PoseHealthClearedRx = new Regex(@"\[POSE_HEALTH\] cleared:", RegexOptions.Compiled);
        static readonly Regex FirmwareRx =
            new Regex(@"direct mode: firmware "".*"" is older than", RegexOptions.Compiled);

        // Whether this firmware has Direct Mode at all.
        static readonly Regex NoDirectModeRx =
            new Regex(@"direct mode: no Direct Mode for pid|direct mode: not supported \(the switch did not read\)", RegexOptions.Compiled);
        static readonly Regex FirmwareUnreadableRx = new Regex(@"direct mode: firmware version unreadable", RegexOptions.Compiled);
        static readonly Regex IntegratedPortRx =
            new Regex(@"the glasses are on a port of the integrated GPU '(?<g>[^']*)'; XR needs a port of '(?<d>[^']*)'",
                RegexOptions.Compiled);
        static readonly Regex NoDiscretePortRx =
            new Regex(@"the glasses are on a port of the integrated GPU '(?<g>[^']*)'; '(?<d>[^']*)' has no port for them",
                RegexOptions.Compiled);

        /// <summary>
        /// The lazy capture ends at the first "': " after the name, so the text that follows is not
        /// taken into HagsOnGpu.
        /// </summary>
        static readonly Regex HagsOnRx =
            new Regex(@"hardware-accelerated GPU scheduling is on for '(.+?)': ", RegexOptions.Compiled);
        static readonly Regex HagsOffRx =
            new Regex(@"hardware-accelerated GPU scheduling is off for '", RegexOptions.Compiled);
        static readonly Regex Windows10Rx =
            new Regex(@"direct mode: not used on Windows 10 \(build \d+\)", RegexOptions.Compiled);
        static readonly Regex GpuNoDirectModeRx = new Regex(@"direct mode: not used on .+: measured on ", RegexOptions.Compiled);
        static readonly Regex CrossGpuRx =
            new Regex(@"cross-GPU: the app renders on '", RegexOptions.Compiled);
        static readonly Regex CrossGpuRefusedRx =
            new Regex(@"cross-GPU refused: ", RegexOptions.Compiled);
        static readonly Regex IntegratedPortGoneRx =
            new Regex(@"the glasses are no longer on the integrated GPU's port", RegexOptions.Compiled);
        static readonly Regex NoticeRaisedRx = new Regex(@"DORVIVIA notice (\d+) raised", RegexOptions.Compiled);
        static readonly Regex DirectModeRx =
            new Regex(@"direct mode: (?:supported, currently|set \w+ -> -?\d+, reads back) (on|off)", RegexOptions.Compiled);
        static readonly Regex FallbackRx =
            new Regex(@"3D panel with no session .* then 2D \(at unix ms (\d+)\)", RegexOptions.Compiled);
        static readonly Regex FallbackDoneRx =
            new Regex(@"panel switch settled at|2D asked for now|placeholder off", RegexOptions.Compiled);

        /// <summary>Notice lines: a notice shown, or answered, cleared or closed.</summary>
        static readonly Regex NoticeShownRx =
            new Regex(@"DORVIVIA notice (\d+) shown", RegexOptions.Compiled);
        static readonly Regex NoticeDoneRx =
            new Regex(@"DORVIVIA notice (\d+) (?:answered|cleared|closed)", RegexOptions.Compiled);

        public static readonly Regex AskedToLeaveRx =
            new Regex(@"the glasses are gone and app pid (\d+) has had a session: asking it to leave", RegexOptions.Compiled);
        public static readonly Regex RuntimeUpRx =
            new Regex(@"Liquid Hub running: the runtime stays up", RegexOptions.Compiled);
        public static readonly Regex GpuGoneRx =
            new Regex(@"the GPU was reset \(0x[0-9a-fA-F]+\): the runtime's GPU device is gone|the device under the glasses' display was removed: exiting", RegexOptions.Compiled);

        public bool Run { get; private set; }

        /// <summary>Monotonic count of service-start banners seen, including duplicate (refused)
        /// starts. Lets a caller tell "a run started and refused" from "no run started at all".</summary>
        public int Runs { get; private set; }

        /// <summary>UTC timestamp when the current native service run banner was seen. Null if
        /// no service start has been observed.</summary>
        public DateTime? RunStartedAt { get; private set; }

        /// <summary>
        /// Once set, Step ignores every line except a start banner or a duplicate refusal until the
        /// next run begins.
        /// </summary>
        public bool IdleExit { get; private set; }
        public bool Exited { get; private set; }
        public bool StopRequested { get; private set; }
        public bool Attached { get; private set; }
        public int Attaches { get; private set; }
        public DateTime? ReconnectingSince { get; private set; }
        public int UsbFails { get; private set; }
        public bool Refused { get; private set; }
        public bool Ok { get; private set; }

        /// <summary>When the mode writes stopped succeeding and have not since. Null once one goes through.</summary>
        public DateTime? ModeTroubleSince { get; private set; }

        public DateTime? LastModeOkAt { get; private set; }

        public bool DisplayGone { get; private set; }
        public bool PanelHeld { get; private set; }

        /// <summary>When the device was reported gone. Held until the mode confirms it.</summary>
        public DateTime? LossPendingSince { get; private set; }

        public bool Session { get; private set; }

        /// <summary>Since when a session waits for the panel to switch. Cleared by the native session starting or the mode confirming.</summary>
        public DateTime? SwitchPendingSince { get; private set; }

        /// <summary>
        /// Set by "Started native session". Cleared by a detach, by the end of a native session, or
        /// by a new run.
        /// </summary>
        bool _nativeStarted;
        int _appSessions;
        int? _panelWidth;
        const int Width3d = 3840;
        /// <summary>
        /// True while the native session has not started and the panel is not known to be at the 3D
        /// width. An unknown width (null) counts as not 3D. A width of 1920 or null awaits the
        /// switch; 3840 does not.
        /// </summary>
        bool AwaitsSwitch => !_nativeStarted && _panelWidth != Width3d;
        public bool PoseDead { get; private set; }
        public int SessionFailures { get; private set; }
        public string LastSessionError { get; private set; }
        public bool FirmwareOld { get; private set; }
        public bool NoDirectMode { get; private set; }

        /// <summary>The glasses' GPU and the port of a different GPU they are plugged into.</summary>
        public (string Gpu, string DisplayGpu)? IntegratedPort { get; private set; }
        public (string Gpu, string DisplayGpu)? NoDiscretePort { get; private set; }
        public string HagsOnGpu { get; private set; }
        public bool Windows10 { get; private set; }
        public bool GpuNoDirectMode { get; private set; }

        /// <summary>Whether the runtime reported the app rendering across GPUs (true) or refused
        /// it (false). Null until reported.</summary>
        public bool? CrossGpu { get; private set; }

        /// <summary>Direct Mode as the runtime last read it back.</summary>
        public bool DirectMode { get; private set; }

        /// <summary>What the probe found about Direct Mode on this machine.</summary>
        public string DirectModeProbe { get; private set; }

        /// <summary>The panel geometry the runtime last settled on (width, height, refresh). The
        /// 3D mode and 2D differ in width. This is what says which one the panel is in.</summary>
        public (int Width, int Height, int Refresh)? PanelMode { get; private set; }

        public DateTime? FallbackTo2dAt { get; private set; }
        public string GpuUnsupported { get; private set; }
        public string GpuName { get; private set; }

        /// <summary>The notices the native side has shown and not yet answered, cleared or closed.</summary>
        public IReadOnlyCollection<int> PendingNotices => _notices;
        public int NoticesRaised { get; private set; }

        string _missingExtension;
        int? _lastClient;
        int? _describing;

        /// <summary>What the last service run had seen before this one reset everything.
        ///
        /// A run that refuses to start as a duplicate puts this back.</summary>
        RuntimeLogState _prev;

        HashSet<int> _notices = new HashSet<int>();
        Dictionary<int, string> _clients = new Dictionary<int, string>();

        /// <summary>Application name of each current native client, by client id.</summary>
        public IReadOnlyDictionary<int, string> Clients => _clients;

        /// <summary>PID of each current XR client, by client id.</summary>
        public IReadOnlyDictionary<int, int> ClientPids => _pids;

        Dictionary<int, int> _pids = new Dictionary<int, int>();
        public int? Foreground { get; private set; }

        /// <summary>Reads one line. <paramref name="now"/> is both the point in time the
        /// phases are measured against and the wall-clock moment they are dated with.</summary>
        public void Step(string line, DateTime now)
        {
            if (StartRx.IsMatch(line))
            {
                // MemberwiseClone is shallow, so the three collections are copied below. Without
                // the copies the snapshot would share them with this instance, and the Reset that
                // follows would empty the snapshot too.
                var previous = (RuntimeLogState)MemberwiseClone();
                previous._clients = new Dictionary<int, string>(_clients);
                previous._pids = new Dictionary<int, int>(_pids);
                previous._notices = new HashSet<int>(_notices);
                // Only one run back is kept. Without this the snapshot would hold its own previous
                // run, and each start banner would lengthen the chain.
                previous._prev = null;
                _prev = previous;
                // Reset leaves Runs alone, so the count below keeps growing across runs, and a
                // duplicate start that Restore undoes still counts.
                Reset();
                Run = true;
                Runs++;
                RunStartedAt = now;
                return;
            }

            // A run refused as a duplicate: the previous run's state stands.
            if (DuplicateRx.IsMatch(line) && _prev != null)
            {
                // Restore does not clear _prev, so a later duplicate line falls back to the same
                // snapshot again. Before any run has started, _prev is null and the line falls
                // through to the checks below.
                Restore(_prev);
                return;
            }

            // Between runs only the start line means anything.
            if (IdleExit)
                return;

            if (IdleExitRx.IsMatch(line))
            {
                IdleExit = true;
                Session = false;
                return;
            }
            // An exit or detach-deadline line ends the session. Unlike the idle exit, it does not
            // stop later lines from being read.
            if (ExitRx.IsMatch(line) || XrClientLog.DetachDeadlineRx.IsMatch(line))
            {
                Exited = true;
                Session = false;
                return;
            }
            if (StopRequestedRx.IsMatch(line))
            {
                StopRequested = true;
                return;
            }
            if (GpuGoneRx.IsMatch(line))
            {
                DisplayGone = true;
                Session = false;
                return;
            }

            var g = XrClientLog.GpuNameRx.Match(line);
            if (g.Success)
            {
                GpuName = g.Groups[1].Value;
                return;
            }
            g = XrClientLog.MissingExtensionRx.Match(line);
            if (g.Success)
            {
                _missingExtension = g.Groups[1].Value;
                return;
            }
            if (XrClientLog.VulkanDeviceFailedRx.IsMatch(line))
            {
                // A non-null value marks the device failure even when no missing extension was
                // logged before it. In that case the value holds no extension name.
                GpuUnsupported = _missingExtension ?? "";
                return;
            }

            // This match does not return. The same line may also be an attach, a confirmed mode or
            // a fallback end, and it must still reach those checks. For example, "gate open (panel
            // width 3840" records the width here and then counts as a confirmed mode below.
            var pw = PanelWidthRx.Match(line);
            if (pw.Success)
                _panelWidth = int.Parse(pw.Groups[1].Value, CultureInfo.InvariantCulture);
            else if (Panel3dKeptRx.IsMatch(line))
                _panelWidth = Width3d;

            // An attach closes the reconnect window; a detach that reconnects opens it.
            if (AttachRx.IsMatch(line))
            {
                // Counts only the step from detached to attached, so a repeated attach line for a
                // device already attached does not add to Attaches.
                if (!Attached) Attaches++;
                Attached = true;
                ReconnectingSince = null;
                // A new attach starts its device findings over. The failure count, the mode
                // verdict and the Direct Mode and firmware findings all described the device that
                // was there before.
                UsbFails = 0;
                Refused = false;
                Ok = false;
                PanelHeld = false;
                ModeTroubleSince = null;
                PoseDead = false;
                FirmwareOld = false;
                NoDirectMode = false;
                Windows10 = false;
                GpuNoDirectMode = false;
                DirectMode = false;
                DirectModeProbe = null;
                PanelMode = null;

                // ??= keeps the earliest time a session began waiting, so a re-attach does not
                // restart the clock of a switch already pending.
                if (_appSessions > 0 && AwaitsSwitch)
                    SwitchPendingSince ??= now;
                return;
            }
            else if (DetachStartRx.IsMatch(line) || DetachRx.IsMatch(line))
            {
                // The pending switch, the native start and the width all belong to the device that
                // left. The next attach has to establish them again.
                Attached = false;
                SwitchPendingSince = null;
                _nativeStarted = false;
                _panelWidth = null;
                // A state it recorded dies with it too.
                DirectMode = false;

                FallbackTo2dAt = null;
                // Only the watchdog's reconnecting detach opens the window. ??= keeps its first
                // opening across repeated detach lines.
                if (DetachStartRx.IsMatch(line))
                    ReconnectingSince ??= now;
                return;
            }

            // A connected client's id, then its name and pid from the describe lines that follow.
            var cm = ClientRx.Match(line);
            if (cm.Success)
            {
                _lastClient = int.Parse(cm.Groups[1].Value, CultureInfo.InvariantCulture);
                return;
            }
            cm = AppNameRx.Match(line);
            // A name counts only after a "Client N connected" line. The pending id is consumed, so
            // a second name line cannot overwrite it. A name with nothing pending falls through to
            // the checks below.
            if (cm.Success && _lastClient is int namedClient)
            {
                _clients[namedClient] = cm.Groups[1].Value;
                _describing = namedClient;
                _lastClient = null;
                return;
            }
            // The pid match is tried only while a name has just been filed. The pattern wants the
            // whole line to be an indented "pid: N", so other lines holding "pid:" are not taken.
            if (_describing is int namedPending && (cm = ClientPidRx.Match(line)).Success)
            {
                _pids[namedPending] = int.Parse(cm.Groups[1].Value, CultureInfo.InvariantCulture);
                _describing = null;
                return;
            }
            cm = ClientGoneRx.Match(line);
            if (cm.Success)
            {
                int gone = int.Parse(cm.Groups[1].Value, CultureInfo.InvariantCulture);
                _clients.Remove(gone);
                _pids.Remove(gone);
                // The last client leaving ends the app sessions even when no "app sessions N -> 0"
                // line is logged.
                if (_clients.Count == 0)
                    EndAppSessions();
                return;
            }

            if (NativeStartedRx.IsMatch(line))
            {
                SwitchPendingSince = null;
                _nativeStarted = true;
                SessionFailures = 0;
                LastSessionError = null;
                return;
            }

            var asm = AppSessionsRx.Match(line);
            if (asm.Success)
            {
                // Only the "to" count is kept. For "app sessions 2 -> 1" the count becomes 1 and
                // the sessions carry on.
                _appSessions = int.Parse(asm.Groups[2].Value, CultureInfo.InvariantCulture);
                // Waiting for the switch is dated only while a device is attached.
                if (_appSessions > 0 && AwaitsSwitch && Attached)
                    SwitchPendingSince ??= now;
                if (_appSessions == 0)
                    EndAppSessions();
                return;
            }

            var sf = SessionFailRx.Match(line);
            if (sf.Success)
            {
                SessionFailures++;
                // The captured text runs to the end of the line, or, for a compositor failure, up
                // to an em dash. Trim drops the spacing left before it.
                LastSessionError = sf.Groups[1].Value.Trim();
                return;
            }
            if (PanelHeldRx.IsMatch(line))
            {
                PanelHeld = true;
                return;
            }

            if (LossPendingRx.IsMatch(line))
            {
                // ??= keeps the first report, so repeats do not move LossPendingSince forward.
                // Only a confirmed mode or ended app sessions clear it.
                LossPendingSince ??= now;
                return;
            }

            if (UsbFailRx.IsMatch(line))
            {
                UsbFails++;
                Ok = false;
                // ??= keeps the time of the first failure in an unbroken stretch of failures, here
                // and for a refused write below.
                ModeTroubleSince ??= now;
                return;
            }
            if (RefusedRx.IsMatch(line))
            {
                Refused = true;
                Ok = false;
                ModeTroubleSince ??= now;
                return;
            }

            // This does not return either. A "set_display_mode(...) -> 0" line also matches
            // ModeOkRx, which marks the mode confirmed. A write ending in a negative code was
            // already taken by RefusedRx above and never gets here.
            var dm = PanelModeRx.Match(line);
            if (dm.Success)
                PanelMode = (int.Parse(dm.Groups[1].Value, CultureInfo.InvariantCulture),
                             int.Parse(dm.Groups[2].Value, CultureInfo.InvariantCulture),
                             int.Parse(dm.Groups[3].Value, CultureInfo.InvariantCulture));
            if (ModeOkRx.IsMatch(line))
            {
                // A confirmed mode clears every pending and trouble state at once and is dated in
                // LastModeOkAt.
                Ok = true;
                PanelHeld = false;
                LossPendingSince = null;
                SwitchPendingSince = null;
                ModeTroubleSince = null;
                LastModeOkAt = now;
                return;
            }

            if (SessionStartedRx.IsMatch(line))
            {
                FallbackTo2dAt = null;

                SetForeground(line);

                Session = true;

                if (AwaitsSwitch)
                    SwitchPendingSince ??= now;
                return;
            }
            else if (SessionEndedRx.IsMatch(line))
            {
                // A client departing while others remain leaves the count above zero.
                SetForeground(line);
                // The count comes from the last "app sessions" line; this line by itself never
                // changes it.
                if (_appSessions == 0)
                    EndAppSessions();
                return;
            }

            // The native compositor's own exit once no app session is left.
            if (NoActiveSessionRx.IsMatch(line))
            {
                // Unlike EndAppSessions, this also forgets the native start. The next session then
                // waits for the switch again unless the panel is already at the 3D width.
                EndSession();
                return;
            }

            if (PoseFrozenRx.IsMatch(line))
            {
                PoseDead = true;
                return;
            }
            if (PoseHealthClearedRx.IsMatch(line))
            {
                PoseDead = false;
                return;
            }

            var nr = NoticeRaisedRx.Match(line);
            if (nr.Success)
            {
                // Counts every raised notice. Raising does not add to PendingNotices; only a shown
                // notice does.
                NoticesRaised++;
                return;
            }

            var ns = NoticeShownRx.Match(line);
            if (ns.Success)
            {
                // A set, so a notice shown twice is held once, and a single done line removes it.
                _notices.Add(int.Parse(ns.Groups[1].Value, CultureInfo.InvariantCulture));
                return;
            }

            var nd = NoticeDoneRx.Match(line);
            if (nd.Success)
            {
                _notices.Remove(int.Parse(nd.Groups[1].Value, CultureInfo.InvariantCulture));
                return;
            }

            var fb = FallbackRx.Match(line);
            if (fb.Success)
            {
                // The runtime's Unix milliseconds are turned into a UTC DateTime. This value is
                // therefore dated by the runtime's own stamp, not by now.
                FallbackTo2dAt = DateTimeOffset
                    .FromUnixTimeMilliseconds(long.Parse(fb.Groups[1].Value, CultureInfo.InvariantCulture))
                    .UtcDateTime;
                return;
            }
            else if (FallbackDoneRx.IsMatch(line))
                FallbackTo2dAt = null;

            var ds = DirectModeRx.Match(line);
            if (ds.Success)
            {
                DirectMode = ds.Groups[1].Value == "on";
                // Only the probe line sets DirectModeProbe. A "set ... reads back" line updates
                // DirectMode alone.
                if (ds.Value.Contains("supported, currently"))
                    DirectModeProbe = "supported";
                return;
            }

            var ip = IntegratedPortRx.Match(line);
            if (ip.Success)
            {
                // The two port findings exclude each other: whichever was logged last holds, and
                // the other is cleared.
                IntegratedPort = (ip.Groups["g"].Value, ip.Groups["d"].Value);
                NoDiscretePort = null;
                return;
            }
            else if (NoDiscretePortRx.Match(line) is { Success: true } np)
            {
                NoDiscretePort = (np.Groups["g"].Value, np.Groups["d"].Value);
                IntegratedPort = null;
                return;
            }

            var hg = HagsOnRx.Match(line);
            if (hg.Success)
            {
                HagsOnGpu = hg.Groups[1].Value;
                return;
            }
            else if (HagsOffRx.IsMatch(line))
            {
                HagsOnGpu = null;
                return;
            }
            if (Windows10Rx.IsMatch(line))
            {
                Windows10 = true;
                return;
            }
            if (GpuNoDirectModeRx.IsMatch(line))
            {
                GpuNoDirectMode = true;
                return;
            }

            if (IntegratedPortGoneRx.IsMatch(line))
            {
                IntegratedPort = null;
                NoDiscretePort = null;
                CrossGpu = null;
                return;
            }
            if (CrossGpuRx.IsMatch(line))
            {
                CrossGpu = true;
                return;
            }
            if (CrossGpuRefusedRx.IsMatch(line))
            {
                CrossGpu = false;
                return;
            }

            if (NoDirectModeRx.IsMatch(line))
            {
                // The findings set here are cleared on attach, so they describe the device
                // attached now.
                NoDirectMode = true;
                DirectModeProbe = line.Contains("no Direct Mode for pid")
                    ? "no_dm_for_model"
                    : "not_supported";
            }
            else if (FirmwareRx.IsMatch(line))
            {
                FirmwareOld = true;
                DirectModeProbe = "fw_too_old";
            }
            else if (FirmwareUnreadableRx.IsMatch(line))
                DirectModeProbe = "fw_unreadable";
        }

        void EndSession()
        {
            // Clear everything that says a native session is, or is about to be, owned. The
            // 2D fallback timer and the Refused state are not cleared: both describe a refusal
            // of the mode, which this is not.
            EndAppSessions();
            _nativeStarted = false;
        }

        void EndAppSessions()
        {
            Session = false;
            LossPendingSince = null;
            SwitchPendingSince = null;
        }

        void SetForeground(string line)
        {
            var fg = ForegroundRx.Match(line);
            if (fg.Success)
            {
                int client = int.Parse(fg.Groups[1].Value, CultureInfo.InvariantCulture);
                // Zero and negative values both mean no session holds the front. A line without
                // "foreground=" leaves the last value in place.
                Foreground = client > 0 ? client : null;
            }
        }

        void Reset()
        {
            Run = false;
            IdleExit = false;
            Exited = false;
            StopRequested = false;
            Attached = false;
            Attaches = 0;
            UsbFails = 0;
            Refused = false;
            Ok = false;
            ModeTroubleSince = null;
            LastModeOkAt = null;
            DisplayGone = false;
            ReconnectingSince = null;
            PanelHeld = false;
            LossPendingSince = null;
            Session = false;
            SwitchPendingSince = null;
            _nativeStarted = false;
            _appSessions = 0;
            _panelWidth = null;
            PoseDead = false;
            SessionFailures = 0;
            LastSessionError = null;
            FirmwareOld = false;
            NoDirectMode = false;
            DirectModeProbe = null;
            DirectMode = false;
            FallbackTo2dAt = null;
            IntegratedPort = null;
            NoDiscretePort = null;
            CrossGpu = null;
            PanelMode = null;
            HagsOnGpu = null;
            Windows10 = false;
            GpuNoDirectMode = false;
            GpuUnsupported = null;
            GpuName = null;
            _missingExtension = null;
            RunStartedAt = null;
            _clients.Clear();
            _pids.Clear();
            _lastClient = null;
            _describing = null;
            _notices.Clear();
            Foreground = null;
        }

        void Restore(RuntimeLogState s)
        {
            Run = s.Run;
            IdleExit = s.IdleExit;
            Exited = s.Exited;
            StopRequested = s.StopRequested;
            Attached = s.Attached;
            Attaches = s.Attaches;
            UsbFails = s.UsbFails;
            ReconnectingSince = s.ReconnectingSince;
            Refused = s.Refused;
            Ok = s.Ok;
            PanelHeld = s.PanelHeld;
            LossPendingSince = s.LossPendingSince;
            Session = s.Session;
            ModeTroubleSince = s.ModeTroubleSince;
            LastModeOkAt = s.LastModeOkAt;
            DisplayGone = s.DisplayGone;
            SwitchPendingSince = s.SwitchPendingSince;
            _nativeStarted = s._nativeStarted;
            _appSessions = s._appSessions;
            _panelWidth = s._panelWidth;
            PoseDead = s.PoseDead;
            SessionFailures = s.SessionFailures;
            LastSessionError = s.LastSessionError;
            FirmwareOld = s.FirmwareOld;
            IntegratedPort = s.IntegratedPort;
            NoDiscretePort = s.NoDiscretePort;
            CrossGpu = s.CrossGpu;
            Foreground = s.Foreground;
            PanelMode = s.PanelMode;
            NoDirectMode = s.NoDirectMode;
            DirectModeProbe = s.DirectModeProbe;
            DirectMode = s.DirectMode;
            FallbackTo2dAt = s.FallbackTo2dAt;
            HagsOnGpu = s.HagsOnGpu;
            Windows10 = s.Windows10;
            GpuNoDirectMode = s.GpuNoDirectMode;
            GpuUnsupported = s.GpuUnsupported;
            GpuName = s.GpuName;
            _missingExtension = s._missingExtension;
            RunStartedAt = s.RunStartedAt;
            // The collections are emptied and refilled in place rather than replaced. The views
            // handed out by Clients, ClientPids and PendingNotices therefore keep tracking this
            // instance after a restore.
            _clients.Clear();
            foreach (var kv in s._clients)
                _clients[kv.Key] = kv.Value;
            _pids.Clear();
            foreach (var kv in s._pids)
                _pids[kv.Key] = kv.Value;
            // A half-read client description is dropped rather than taken over, so a name or pid
            // line after the restore is not filed under an old client id.
            _describing = null;
            _notices.Clear();
            _notices.UnionWith(s._notices);
            _lastClient = null;
        }
    }
}
