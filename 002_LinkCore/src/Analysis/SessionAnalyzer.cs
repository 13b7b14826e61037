using System.Text.RegularExpressions;
using Link.Core.Hosts;
using Link.Core.Localization;
using Link.Core.Logs;
using Link.Core.Monitoring;
using Link.Core.Reports;

namespace Link.Core.Analysis;

/// <summary>
/// Judges a session's *outcome* and explains it: looks at service state, glasses presence, the
/// app's own per-frame timing telemetry (<c>AppFps</c>/<c>M2pAvg</c>/<c>DropTotal</c>/<c>Vsync</c>),
/// the warp's late-present counters (<c>DrawTop</c>/<c>LateTop</c> and warpLate breakdown), baseline
/// refresh, service crashes, app switches, power source / power plan, GPU and display details.
/// Deterministic and offline: heuristics, thresholds and numbers. Matches on structured data only,
/// never on human-readable messages.
/// </summary>
public static class SessionAnalyzer
{
	/// <summary>
	/// Schema version of the findings. Bump it if the analysis rules change; a saved analysis with a
	/// different version is redone instead of shown as-is.
	/// </summary>
	public const int Version = 13;

	/// <summary>
	/// How far before and after a disruption event a window-local anomaly still counts as "caused
	/// by" it — we attribute it to the event rather than flag it on its own.
	/// </summary>
	private const double DisturbBefore = 3, DisturbAfter = 8;

	/// <summary>The first seconds of a session don't count as "steady state" (the app is still starting up).</summary>
	private const double StartupSeconds = 5;

	/// <summary>Two render-log blocks further apart than this count as a gap.</summary>
	private const double GapSeconds = 2.5;

	/// <summary>warpLate CPU or GPU durations this high count as "this frame was heavy".</summary>
	private const double CpuHeavyMs = 4, GpuHeavyMs = 4;

	/// <summary>
	/// Names of virtual display adapters — a GPU named like one of these is a hint that
	/// composition may be over a virtual desktop instead of the glasses.
	/// </summary>
	private static readonly Regex s_virtualDisplay = new("virtual|idd|indirect|remote|parsec|spacedesk|sunshine|oray|duet|splashtop",
		RegexOptions.IgnoreCase | RegexOptions.Compiled);

	/// <summary>
	/// Canonical finding order. Stable across sessions and locales; used only as a tie-breaker
	/// inside a severity group, so adding a code requires finding where it belongs in the deck.
	/// A finding not listed here sorts below every listed one (in per-run order).
	/// </summary>
	private static readonly string[] s_priority =
	[
		"runtime.gpuUnsupported", "session.failed", "runtime.sessionFailed", "renderlog.missing",
		"benchmark.crashed", "app.crashed", "service.exited", "service.restarted", "app.launchFailed",
		"app.noFrame", "feedback.latency", "feedback.frameDrops", "feedback.jitter",
		"display.droppedWhileConnected", "display.fellTo2D", "refresh.mismatch",
		"gpu.crossAdapter", "warp.late", "warp.drop", "app.baselineLow", "m2p.high",
		"app.stalled", "renderlog.gap", "slam.slow",
		"power.battery", "checks.failed",
		// a planned step, so not a problem to hunt for unless the story shows one is missing
		"glasses.unplugged",
	];

	public static SessionAnalysis Analyze(SessionReport r)
	{
		var c = new Context(r);
		var findings = new List<Finding>();
		var metrics = new Dictionary<string, double>();

		// The order of these steps matters. Outcome adds renderlog.missing, and RuntimeSessions
		// and GpuUnsupported may then remove it. Running either of them before Outcome would leave
		// the generic finding next to the specific one.
		Outcome(c, findings, metrics);
		Feedback(c, findings, metrics);
		RuntimeSessions(c, findings, metrics);
		GpuUnsupported(c, findings, metrics);
		Crashes(c, findings, metrics);
		Hotplug(c, findings, metrics);
		DisplayModes(c, findings, metrics);
		AppFrameRate(c, metrics);
		AppStalls(c, findings, metrics);
		DataGaps(c, findings, metrics);
		WarpLate(c, findings, metrics);
		WarpDrop(c, findings, metrics);
		Latency(c, findings, metrics);
		Refresh(c, findings, metrics);
		Slam(c, findings, metrics);
		Environment(c, findings, metrics);
		Benchmark(c, findings, metrics);

		// Sorting is by severity first, then by the position in s_priority, then by the order the
		// steps added the findings. The last key keeps the deck stable when two findings share
		// both severity and priority, including codes missing from s_priority, which all share
		// s_priority.Length.
		var ordered = findings
			.Select((f, i) => (f, i))
			.OrderBy(x => x.f.Severity)
			.ThenBy(x => { var p = Array.IndexOf(s_priority, x.f.Code); return p < 0 ? s_priority.Length : p; })
			.ThenBy(x => x.i)
			.Select(x => x.f)
			.ToList();

		// Verdict and Headline get the sorted list, so the headline's first three titles are the
		// most severe and highest-priority problems.
		var verdict = Verdict(c, ordered);
		var subject = new SessionSubject(r.DeviceModel, r.DeviceFamily, r.Cpu, r.Gpu, r.Os,
			r.GlassesModel, r.RuntimeVersion, r.PlanKind);
		return new SessionAnalysis(Version, verdict, Headline(c, verdict, ordered), ordered, metrics, subject);
	}

	/// <summary>The folder's saved analysis if it is current, otherwise a fresh one.</summary>
	public static SessionAnalysis AnalyzeDirectory(string directory, bool imported)
		=> SessionAnalysis.TryRead(directory, Version) ?? Analyze(SessionReport.Load(directory, imported));

	// ---------------------------------------------------------------- outcome

	/// <summary>
	/// Records the session's outcome: a failed run (with the step that failed), an aborted run, and
	/// a render log that never appeared.
	/// </summary>
	private static void Outcome(Context c, List<Finding> list, Dictionary<string, double> n)
	{
		var r = c.Report;
		// The number of render-log blocks is recorded as seconds, because the metric treats each
		// block as one second of log.
		n["renderSeconds"] = r.Blocks.Count;
		n["problemEvents"] = r.Kpis.ProblemEvents;

		if (r.Outcome == "failed")
		{
			n["sessionFailed"] = 1;
			var detail = string.IsNullOrEmpty(r.FailedStep)
				? r.FailureMessage ?? ""
				: L.F("analysis.sessionFailed.detail", r.FailureMessage ?? "", r.FailedStep);
			list.Add(new("session.failed", FindingSeverity.Critical,
				L.T("analysis.sessionFailed.title"), detail, null));
		}
		else if (r.Outcome == "aborted")
		{
			list.Add(new("session.aborted", FindingSeverity.Info,
				L.T("analysis.sessionAborted.title"), L.F("analysis.sessionAborted.detail", r.Blocks.Count), null));
		}

		// A benchmark-only plan never produces a render log, so an empty log there is not a
		// failure.
		if (r.Blocks.Count == 0 && r.PlanKind != "benchmark-only")
		{
			// No detail line: the hint already says what to do.
			list.Add(new("renderlog.missing", FindingSeverity.Critical,
				L.T("analysis.renderlogMissing.title"), null, L.T("analysis.renderlogMissing.hint")));
		}
	}

	/// <summary>
	/// The runtime reported one or more session failures.
	///
	/// The generic renderlog.missing finding is dropped only when no session ever started and no
	/// render log exists — a failure to START. Otherwise the failures were retries before a session
	/// finally started, and they are reported as a warning.
	/// </summary>
	private static void RuntimeSessions(Context c, List<Finding> list, Dictionary<string, double> n)
	{
		var r = c.Report;
		var failures = r.SessionFailures;
		n["runtimeSessionFailed"] = failures.Count;
		if (failures.Count == 0) return;

		// "Never" means no session start and no render block at all. A session that started but
		// logged nothing still keeps renderlog.missing.
		var never = r.SessionStarts == 0 && r.Blocks.Count == 0;
		if (never)
			list.RemoveAll(f => f.Code == "renderlog.missing");

		var first = failures[0];
		var title = never
			? L.F("analysis.runtimeSession.titleNever", failures.Count)
			: L.F("analysis.runtimeSession.titleRetry", failures.Count);
		List<string> detail = [];
		// The runtime's failure code is written with the invariant culture so the number reads the
		// same in every locale.
		if (first.Code is { } code)
			detail.Add(L.F("analysis.runtimeSession.detail",
				code.ToString(System.Globalization.CultureInfo.InvariantCulture)));
		detail.AddRange(first.Evidence);
		var fwWarn = failures.Any(f => f.FirmwareWarning);
		var hint = never
			? L.T(fwWarn ? "analysis.runtimeSession.hintFirmware"
				: failures.Any(f => f.WindowPath) ? "analysis.runtimeSession.hintWindowPath" : "analysis.runtimeSession.hint")
			: L.T(fwWarn ? "analysis.runtimeSession.hintFirmwareRetry" : "analysis.runtimeSession.hintRetry");
		// Failures without a timestamp are left out of the moments. When none has one, the finding
		// gets null rather than an empty list.
		var moments = failures.Where(f => f.EpochMs is not null).Select(f => r.SecondsOf(f.EpochMs!.Value)).ToList();
		list.Add(new("runtime.sessionFailed", never ? FindingSeverity.Critical : FindingSeverity.Warning,
			title, string.Join("\n", detail), hint, moments.Count > 0 ? moments : null));
	}

	/// <summary>
	/// The runtime reported that the GPU cannot drive the glasses (unsupported adapter or missing
	/// extension). Like <see cref="RuntimeSessions"/>, it removes the generic renderlog.missing
	/// finding and gives the more specific reason.
	/// </summary>
	private static void GpuUnsupported(Context c, List<Finding> list, Dictionary<string, double> n)
	{
		var ev = c.Events.FirstOrDefault(x => x.Code == "runtime.gpuUnsupported");
		// The metric is always written, 0 or 1, so saved analyses can be compared even when the
		// event is absent.
		n["gpuUnsupported"] = ev is not null ? 1 : 0;
		if (ev is null) return;
		list.RemoveAll(f => f.Code == "renderlog.missing");
		// A missing adapter or extension name shows as "?" so the detail line still formats.
		var adapter = ev.Data is not null && ev.Data.TryGetValue("adapter", out var a) ? a : "?";
		var ext = ev.Data is not null && ev.Data.TryGetValue("extension", out var e) ? e : "?";
		list.Add(new("runtime.gpuUnsupported", FindingSeverity.Critical,
			L.T("analysis.gpuUnsupported.title"),
			L.F("analysis.gpuUnsupported.detail", adapter, ext),
			L.T("analysis.gpuUnsupported.hint")));
	}

	/// <summary>
	/// What the person who ran the session reported feeling — latency, frame drops, jitter — each
	/// shown next to the measured number that goes with it.
	/// </summary>
	private static void Feedback(Context c, List<Finding> list, Dictionary<string, double> n)
	{
		var f = c.Report.Feedback;
		if (f is null) return;
		var k = c.Report.Kpis;
		// These metrics are written only for questions that were answered. A skipped question
		// leaves no key, which is different from a 0.
		if (f.Latency is { } lat) n["feltLatency"] = lat ? 1 : 0;
		if (f.FrameDrops is { } dr) n["feltFrameDrops"] = dr ? 1 : 0;
		if (f.Jitter is { } ji) n["feltJitter"] = ji ? 1 : 0;

		if (f.Latency == true)
			list.Add(new("feedback.latency", FindingSeverity.Warning,
				L.T("analysis.feedback.latency.title"),
				k.M2pAvgMs is { } m ? L.F("analysis.feedback.latency.detail", Fmt(m, "0.0")) : null,
				L.T("analysis.feedback.latency.hint")));
		if (f.FrameDrops == true)
			list.Add(new("feedback.frameDrops", FindingSeverity.Warning,
				L.T("analysis.feedback.frameDrops.title"),
				k.AppFpsAvg is { } fps ? L.F("analysis.feedback.frameDrops.detail", Fmt(fps, "0"), k.DropTotal ?? 0) : null,
				L.T("analysis.feedback.frameDrops.hint")));
		if (f.Jitter == true)
			list.Add(new("feedback.jitter", FindingSeverity.Warning,
				L.T("analysis.feedback.jitter.title"),
				k.WarpOnTimePct is { } ot ? L.F("analysis.feedback.jitter.detail", Fmt(ot, "0.0")) : null,
				L.T("analysis.feedback.jitter.hint")));
	}

	// ---------------------------------------------------- crashes and hotplug

	private static void Crashes(Context c, List<Finding> list, Dictionary<string, double> n)
	{
		// Counted from structured events only, never from exit messages.
		void crash(string code, string counter, string titleKey, FindingSeverity severity = FindingSeverity.Critical)
		{
			var evs = c.Events.Where(e => e.Code == code).ToList();
			n[counter] = evs.Count;
			if (evs.Count == 0) return;
			// The moments follow event order. moments[0] is taken as the first crash, both for the
			// detail line and for CauseHint.
			var moments = evs.Select(e => c.At(e)).ToList();
			var apps = evs.Select(e => e.Data is not null && e.Data.TryGetValue("app", out var a) ? a : null)
				.Where(a => !string.IsNullOrEmpty(a)).Distinct().ToList();
			var detail = new List<string>();
			if (apps.Count > 0)
				detail.Add(L.F("analysis.apps.detail", string.Join(L.T("analysis.listSeparator"), apps)));
			// Only these codes get first-time and interval lines. Launch failures and no-frame
			// events get only the app list.
			if (code is "benchmark.crashed" or "app.crashed" or "service.exited" or "service.restarted")
			{
				detail.Add(L.F("analysis.crash.first", Clock(moments[0])));
				if (moments.Count >= 2)
				{
					// The spacing between successive crashes, and its average.
					var gaps = moments.Zip(moments.Skip(1), (x, y) => y - x).ToList();
					detail.Add(L.F("analysis.crash.intervals",
						string.Join(L.T("analysis.listSeparator"), gaps.Select(Span)), Span(gaps.Average())));
				}
			}
			list.Add(new(code, severity, L.F(titleKey, evs.Count),
				detail.Count > 0 ? detail.Aggregate(L.Then) : null, CauseHint(c, moments[0], code), moments));
		}
		crash("benchmark.crashed", "benchmarkCrashed", "analysis.benchmarkCrashed.title");
		crash("app.crashed", "appCrashed", "analysis.appCrashed.title");
		crash("service.exited", "serviceExited", "analysis.serviceExited.title");
		crash("service.restarted", "serviceRestarted", "analysis.serviceRestarted.title");
		crash("app.launchFailed", "appLaunchFailed", "analysis.appLaunchFailed.title");
		crash("app.noFrame", "appNoFrame", "analysis.appNoFrame.title", FindingSeverity.Warning);

		var restarts = c.Events.Where(e => e.Code == "app.restarted").ToList();
		// Restarts the runtime asked for are counted apart from the app's own.
		var runtimeRestarts = restarts.Count(e => e.Data is not null && e.Data.TryGetValue("reason", out var r) && r == "runtime");
		n["appRestarts"] = restarts.Count - runtimeRestarts;
		n["runtimeRestarts"] = runtimeRestarts;
		if (restarts.Count > 0)
			list.Add(new("crash.restarts", FindingSeverity.Info,
				L.F("analysis.restarts.title", restarts.Count),
				L.F("analysis.restarts.detail", restarts.Count - runtimeRestarts, runtimeRestarts),
				null, restarts.Select(c.At).ToList()));

		// App switches and XR client connects, with how long the first frame took afterwards.
		var switches = c.Events.Count(e => e.Code == "app.closed" && e.Data is not null && e.Data.ContainsKey("switch"));
		var manual = c.Events.Count(e => e.Code == "xr.client.connected");
		n["appSwitches"] = switches;
		n["xrConnects"] = manual;
		var firstFrames = c.Events.Where(e => e.Code == "app.firstFrame")
			.Select(e => e.Data is not null && e.Data.TryGetValue("seconds", out var s)
				&& double.TryParse(s, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : (double?)null)
			.Where(v => v is not null).Select(v => v!.Value).ToList();
		if (firstFrames.Count > 0)
		{
			n["firstFrameAvgSeconds"] = Math.Round(firstFrames.Average(), 1);
			n["firstFrameMaxSeconds"] = Math.Round(firstFrames.Max(), 1);
		}
		// A single XR client connect is the normal start of a session. Only a second connect, or
		// any switch, is worth reporting.
		if (switches > 0 || manual > 1)
		{
			var detail = firstFrames.Count > 0
				? L.F("analysis.switches.detail", Fmt(firstFrames.Average(), "0.#"), Fmt(firstFrames.Max(), "0.#"))
				: null;
			list.Add(new("app.switches", FindingSeverity.Info,
				switches > 0 ? L.F("analysis.switches.title", switches) : L.F("analysis.switches.titleManual", manual),
				detail, L.T("analysis.switches.hint")));
		}
	}

	private static void Hotplug(Context c, List<Finding> list, Dictionary<string, double> n)
	{
		var unplugs = c.Events.Where(e => e.Code == "glasses.usb.unplugged").Select(c.At).ToList();
		var lost = c.Events.Where(e => e.Code == "glasses.display.lost").Select(c.At).ToList();
		n["glassesUnplugged"] = unplugs.Count;
		n["displayLost"] = lost.Count;
		n["windowDrops"] = c.Report.WindowDrops.Count;
		if (c.Report.WindowDrops.Count > 0)
			n["windowDropMaxSeconds"] = Math.Round(c.Report.WindowDrops.Max(w => w.ElapsedSeconds), 1);

		// A display loss with no unplug just before or within 10 seconds after it: the glasses
		// dropped out while the cable stayed connected.
		var droppedWhileConnected = lost.Where(t =>
			!unplugs.Any(u =>
			{
				// d is the unplug time minus the loss time. The loss is explained by an unplug
				// from 3 s before it up to 10 s after it, for example a loss at 100 s with an
				// unplug at 97 s or at 110 s.
				var d = u - t;
				return d >= -DisturbBefore && d <= 10;
			})).ToList();
		n["displayLostWhileConnected"] = droppedWhileConnected.Count;
		if (droppedWhileConnected.Count > 0)
			list.Add(new("display.droppedWhileConnected", FindingSeverity.Warning,
				L.F("analysis.displayDropped.title", droppedWhileConnected.Count), null,
				L.T("analysis.displayDropped.hint"), droppedWhileConnected));

		if (unplugs.Count == 0) return;
		// Each recovery (first good frame after the unplug) — measured from the render log, so no
		// instrumentation inside the service is needed to know when the app came back.
		var recoveries = new List<double>();
		foreach (var u in unplugs)
		{
			// Back: the render log shows vsyncs or drawn frames again.
			var back = c.Blocks.FirstOrDefault(b =>
				b.T > u + 1 && (b.Block.Vsync ?? b.Block.DrawTop ?? 0) > 0);
			// An unplug that never recovers adds nothing, so the average and maximum cover only
			// the recoveries that happened.
			if (back is not null) recoveries.Add(back.T - u);
		}
		var detail = recoveries.Count > 0
			? L.F("analysis.unplugged.detail", Fmt(recoveries.Average(), "0"), Fmt(recoveries.Max(), "0")) : null;
		if (recoveries.Count > 0) n["unplugRecoveryMaxSeconds"] = Math.Round(recoveries.Max(), 1);
		// Unplugs are expected only when the session was planned as a hotplug one.
		var planned = c.Report.PlanKind == "hotplug";
		list.Add(new("glasses.unplugged", planned ? FindingSeverity.Info : FindingSeverity.Warning,
			L.F("analysis.unplugged.title", unplugs.Count), detail,
			planned ? L.T("analysis.unplugged.hintPlanned") : L.T("analysis.unplugged.hint"), unplugs));
	}

	private static void DisplayModes(Context c, List<Finding> list, Dictionary<string, double> n)
	{
		var changes = c.Events.Where(e => e.Code == "glasses.display.modeChanged").ToList();
		n["displayModeChanges"] = changes.Count;
		if (changes.Count == 0) return;
		var replugs = c.Events.Where(e => e is { Code: "glasses.usb.replugged" or "glasses.display.appeared" }).Select(c.At).ToList();
		var appGone = c.Events.Where(e => e.Code is "xr.session.stopped" or "xr.client.disconnected"
			or "app.closed" or "app.exited" or "benchmark.quit").Select(c.At).ToList();
		// A drop to 2D counts only while the app was rendering (after the first frame and before
		// the session end). It is ignored up to 5 s after a replug or display appearance, and from
		// 2 s before to 15 s after the app or session going away.
		var fellTo2D = changes
			.Where(e => e.Data is not null && e.Data.TryGetValue("toMode", out var m) && m == "2D")
			.Select(c.At).Where(t => c.FirstFrameT is { } f && t > f && t < c.EndT
				&& !replugs.Any(p => t - p is >= 0 and <= 5) && !appGone.Any(g => t - g is >= -2 and <= 15))
			.ToList();
		n["displayFellTo2D"] = fellTo2D.Count;
		if (fellTo2D.Count > 0)
			list.Add(new("display.fellTo2D", FindingSeverity.Warning,
				L.F("analysis.fellTo2D.title", fellTo2D.Count), null,
				L.T("analysis.fellTo2D.hint"), fellTo2D));
		// All mode changes are always listed as information, even when some of them also produced
		// the fellTo2D warning.
		list.Add(new("display.modeChanges", FindingSeverity.Info,
			L.F("analysis.modeChanges.title", changes.Count), L.T("analysis.modeChanges.detail"),
			null, changes.Select(c.At).ToList()));
	}

	// ---------------------------------------------------------------- app

	internal static int PriorityOf(string code)
	{
		// This must match the tie-breaker inside Analyze, so that anything sorting findings
		// outside this class orders them the same way.
		var p = Array.IndexOf(s_priority, code);
		return p < 0 ? s_priority.Length : p;
	}

	/// <summary>
	/// Records the app's own frame rate over the steady part of the session.
	/// </summary>
	private static void AppFrameRate(Context c, Dictionary<string, double> n)
	{
		// Blocks with AppFps of zero or null are left out, so stalls don't lower the steady
		// average.
		var fps = c.Blocks.Where(b => c.IsSteady(b.T) && b.Block.AppFps is > 0).Select(b => b.Block.AppFps!.Value).ToList();
		if (fps.Count > 0) n["appFpsAvgSteady"] = Math.Round(fps.Average(), 1);
	}

	/// <summary>
	/// Stretches where the app stopped drawing — `AppFps == 0` inside an active session (warp frame
	/// counter running, disruption windows excluded). Complements <c>appNoFrame</c> (never drew) by
	/// catching the point where rendering just stops.
	/// </summary>
	private static void AppStalls(Context c, List<Finding> list, Dictionary<string, double> n)
	{
		if (c.FirstFrameT is null || c.LastFrameT is null) return;
		var spans = new List<(double A, double B)>();
		(double A, double B)? span = null;
		TimedBlock? previous = null;
		foreach (var b in c.Blocks)
		{
			// A stall needs the warp still running (Vsync or DrawTop above zero) while the app
			// reports exactly 0 fps. A null AppFps is not a stall. Only blocks strictly between
			// the first and last drawn frame count.
			var stalled = c.IsSteady(b.T) && b.T > c.FirstFrameT && b.T < c.LastFrameT
				&& (b.Block.Vsync ?? b.Block.DrawTop ?? 0) > 0 && b.Block.AppFps is 0;
			// Blocks more than 1.6 s apart split a stall into two spans, so a gap in the log
			// doesn't join two separate stalls.
			var contiguous = previous is not null && BlockGap(previous, b) <= 1.6;
			if (stalled && span is not null && contiguous) span = (span.Value.A, b.T);
			else
			{
				// A span of a single block has a length of 0, so it takes at least two contiguous
				// stalled blocks, one second apart, to be kept.
				if (span is not null && span.Value.B - span.Value.A >= 1) spans.Add(span.Value);
				span = stalled ? (b.T, b.T) : null;
			}
			previous = b;
		}
		// The span still open when the loop ends is closed here with the same one-second minimum.
		if (span is not null && span.Value.B - span.Value.A >= 1) spans.Add(span.Value);
		// The +1 counts the last block's own second. For example, a span from 10 s to 14 s covers
		// 5 s.
		var totalSeconds = spans.Sum(s => s.B - s.A + 1);
		n["appStalls"] = spans.Count;
		n["appStallSeconds"] = Math.Round(totalSeconds);
		if (spans.Count == 0) return;
		var planned = c.Report.PlanKind == "hotplug";
		list.Add(new("app.stalled", planned ? FindingSeverity.Info : FindingSeverity.Warning,
			L.F("analysis.appStalled.title", spans.Count, Fmt(totalSeconds, "0")), null,
			planned ? L.T("analysis.appStalled.hintPlanned") : L.T("analysis.appStalled.hint"),
			spans.Select(s => s.A).ToList()));
	}

	/// <summary>
	/// Stretches where no render-log block came at all, unless a disruption, a window drop or the
	/// end of the session explains them; also counts blocks holding garbled lines.
	/// </summary>
	private static void DataGaps(Context c, List<Finding> list, Dictionary<string, double> n)
	{
		var gaps = new List<(double A, double Seconds, bool Explained)>();
		for (var i = 1; i < c.Blocks.Count; i++)
		{
			// BlockGap prefers the log's own clock, so late arrival of blocks alone doesn't create
			// a gap.
			double a = c.Blocks[i - 1].T, b = c.Blocks[i].T, span = BlockGap(c.Blocks[i - 1], c.Blocks[i]);
			if (span <= GapSeconds) continue;
			// A gap is explained by a disruption from 3 s before its start to 3 s after its end,
			// by any overlapping window drop, or by ending within the last 10 s of the session.
			var explained = c.Disruptions.Any(t => t >= a - DisturbBefore && t <= b + 3)
				|| c.WindowDropSpans.Any(w => w.Start <= b && w.End >= a)
				|| b >= c.EndT - 10;
			gaps.Add((a, span, explained));
		}
		// Blocks containing lines that could not be read.
		var garbled = c.Blocks.Count(b => b.Block.GarbledLines > 0);
		n["renderlogGarbledSeconds"] = garbled;
		if (garbled > 0)
			list.Add(new("renderlog.garbled", FindingSeverity.Info,
				L.F("analysis.garbled.title", garbled, Fmt(100.0 * garbled / c.Blocks.Count, "0.#")), null,
				L.T("analysis.garbled.hint")));

		n["renderlogGaps"] = gaps.Count;
		var unexplained = gaps.Where(g => !g.Explained).ToList();
		n["renderlogGapsUnexplained"] = unexplained.Count;
		if (unexplained.Count == 0) return;
		list.Add(new("renderlog.gap", FindingSeverity.Warning,
			L.F("analysis.gap.title", unexplained.Count, Fmt(unexplained.Sum(g => g.Seconds), "0")), null,
			L.T("analysis.gap.hint"), unexplained.Select(g => g.A).ToList()));
	}

	// ---------------------------------------------------------------- warp

	/// <summary>
	/// Frames the warp presented late: the renderlog's <c>LateTop</c> counters against the frames it
	/// drew (<c>DrawTop</c>), judged over steady blocks. warpLate lines add a CPU/GPU breakdown and
	/// <c>Done</c>/<c>Slot</c>, which say whether a late frame was heavy or only waited for a later slot.
	/// </summary>
	private static void WarpLate(Context c, List<Finding> list, Dictionary<string, double> n)
	{
		// Blocks without warp timing stats can't be judged; report them separately.
		var unmeasured = c.Blocks.Count(b => b.Block.WarpTimingUnmeasured);
		n["warpTimingUnmeasuredSeconds"] = unmeasured;
		if (unmeasured > 0)
			list.Add(new("warp.timingUnmeasured", FindingSeverity.Info,
				L.F("analysis.warpUnmeasured.title", unmeasured), null,
				L.T("analysis.warpUnmeasured.hint")));

		// Requiring DrawTop above zero is what makes DrawTop!.Value below safe.
		var blocks = c.Blocks.Where(b => (b.Block.DrawTop ?? 0) > 0 && !b.Block.WarpTimingUnmeasured).ToList();
		if (blocks.Count == 0) return;
		var lateTotal = blocks.Sum(b => b.Block.LateTop ?? 0);
		var steady = blocks.Where(b => c.IsSteady(b.T)).ToList();
		var lateFramesSteady = steady.Sum(b => b.Block.LateTop ?? 0);
		var framesSteady = steady.Sum(b => b.Block.DrawTop!.Value);
		n["warpLateFrames"] = lateTotal;
		n["warpLateFramesSteady"] = lateFramesSteady;
		// If the only drawn blocks fell outside steady state, there is nothing to compare against,
		// so no percentage is written.
		if (framesSteady == 0) return;
		// Example: 30 late frames out of 1200 drawn is 2.5%, a warning. From 5% on it is critical,
		// and below 1% there is no finding at all.
		var pct = 100.0 * lateFramesSteady / framesSteady;
		n["warpLatePctSteady"] = Math.Round(pct, 2);
		if (pct < 1) return;

		// CPU and GPU costs of the late frames say whether the app's update or the warp work was heavy.
		var lateFramesWithStats = c.Blocks.Where(b => c.IsSteady(b.T)).SelectMany(b => b.Block.LateFrames).ToList();
		var cpuHeavy = lateFramesWithStats.Count(w => w.Cpu is >= CpuHeavyMs);
		var gpuHeavy = lateFramesWithStats.Count(w => w.Gpu is >= GpuHeavyMs);
		n["warpLateCpuHeavy"] = cpuHeavy;
		n["warpLateGpuHeavy"] = gpuHeavy;
		// Late frames that finished and name the slot they were presented in; when most do, the
		// frames were waiting for a slot rather than being slow to build.
		var attributed = lateFramesWithStats.Where(w => w.Done is > 0 && w.Slot is > 0).ToList();
		// "Slow slot" means at least half of the late frames with stats both finished and named a
		// slot.
		var slowSlot = lateFramesWithStats.Count > 0 && attributed.Count * 2 >= lateFramesWithStats.Count;
		var slotMedian = Median(attributed.Select(w => (double)w.Slot!.Value));
		var vsyncMedian = Median(steady.Where(b => b.Block.Vsync is > 0).Select(b => (double)b.Block.Vsync!.Value));
		// The slot count is turned into milliseconds using the steady median Vsync. Example: a
		// median slot of 2 at 60 Hz is 2 × 1000 / 60, about 33 ms.
		var slotMs = slotMedian is { } slots && vsyncMedian is > 0 ? slots * 1000 / vsyncMedian.Value : (double?)null;
		n["warpLatePresentDelayed"] = attributed.Count;
		if (slotMedian is { } median) n["warpLateSlotMedian"] = median;
		// The second number is the late frames that fell outside steady state: total minus steady.
		var detail = L.F("analysis.warpLate.detail", lateTotal, lateTotal - lateFramesSteady);
		if (lateFramesWithStats.Count > 0)
			detail = L.Then(detail, L.F("analysis.warpLate.breakdown", lateFramesWithStats.Count, cpuHeavy,
				Fmt(lateFramesWithStats.Max(w => w.Cpu ?? 0), "0.0"), gpuHeavy));
		if (attributed.Count > 0 && slotMedian is not null)
			detail = L.Then(detail, L.F("analysis.warpLate.presentBreakdown", attributed.Count,
				Fmt(attributed.Average(w => w.Done!.Value), "0.0"), Fmt(slotMedian.Value, "0")));
		var hint = lateFramesWithStats.Count == 0 ? L.T("analysis.warpLate.hintNoLines")
			: slowSlot ? L.Then(L.F("analysis.warpLate.hintPresent", Fmt(slotMs ?? 0, "0")),
				pct >= 50 ? L.T("analysis.warpLate.hintPresentMostly") : "")
			: cpuHeavy * 2 >= lateFramesWithStats.Count ? L.T("analysis.warpLate.hintCpu")
			: gpuHeavy * 2 >= lateFramesWithStats.Count ? L.T("analysis.warpLate.hintGpu") : L.T("analysis.warpLate.hintPacing");
		var title = slowSlot && slotMedian is not null
			? L.F("analysis.warpLate.titlePresent", Fmt(pct, "0.0"), Fmt(slotMedian.Value, "0"), lateFramesSteady)
			: L.F("analysis.warpLate.title", Fmt(pct, "0.0"), lateFramesSteady);
		// The three steady blocks with the most late frames, in time order.
		var moments = steady.OrderByDescending(b => b.Block.LateTop ?? 0).Take(3)
			.Where(b => b.Block.LateTop is > 0).Select(b => b.T).OrderBy(t => t).ToList();
		list.Add(new("warp.late", pct >= 5 ? FindingSeverity.Critical : FindingSeverity.Warning, title, detail,
			hint, moments));
	}

	// Frames the warp dropped, counted over steady blocks.
	private static void WarpDrop(Context c, List<Finding> list, Dictionary<string, double> n)
	{
		var blocks = c.Blocks.Where(b => c.IsSteady(b.T) && (b.Block.DrawTop ?? 0) > 0).ToList();
		// Drops are summed over every block for the metric. Only steady blocks with drawn frames
		// decide the finding.
		var drops = c.Blocks.Sum(b => b.Block.DropTotal);
		var dropsSteady = blocks.Sum(b => b.Block.DropTotal);
		n["warpDrops"] = drops;
		n["warpDropsSteady"] = dropsSteady;
		if (blocks.Count == 0) return;
		// Each block counts as one second. Example: 3 drops over 120 steady blocks is 3 / 2 = 1.5
		// per minute, a warning. Below one per minute it is information only.
		var perMinute = dropsSteady / (blocks.Count / 60.0);
		n["warpDropsPerMinuteSteady"] = Math.Round(perMinute, 2);
		if (dropsSteady == 0) return;
			list.Add(new("warp.drop", perMinute >= 1 ? FindingSeverity.Warning : FindingSeverity.Info,
				L.F("analysis.warpDrop.title", dropsSteady),
				L.F("analysis.warpDrop.detail", Fmt(perMinute, "0.#")), null,
				blocks.Where(b => b.Block.DropTotal > 0).Select(b => b.T).Take(5).ToList()));
	}

	private static void Latency(Context c, List<Finding> list, Dictionary<string, double> n)
	{
		// The average is taken over blocks, not weighted by frames. Over 30 ms it is reported.
		var m2p = c.Blocks.Where(b => c.IsSteady(b.T) && b.Block.M2pAvg is not null).Select(b => b.Block.M2pAvg!.Value).ToList();
		if (m2p.Count == 0) return;
		var avg = m2p.Average();
		n["m2pAvgMsSteady"] = Math.Round(avg, 1);
		if (avg > 30)
			list.Add(new("m2p.high", FindingSeverity.Warning,
				L.F("analysis.m2p.title", Fmt(avg, "0.0")), null,
				L.T("analysis.m2p.hint")));
	}

	// ---------------------------------------------------- refresh and app capacity

	/// <summary>
	/// Compares the refresh rate the glasses ran at with the refresh rate the benchmark ran at, and
	/// the app's undisturbed baseline frame rate with the glasses' refresh.
	/// </summary>
	private static void Refresh(Context c, List<Finding> list, Dictionary<string, double> n)
	{
		var bench = c.Report.Benchmarks.LastOrDefault();
		// The glasses' refresh: the runtime's report, else the median Vsync of the render log, else
		// the glasses display's mode.
		var glassesHz = (double?)c.Report.GlassesDisplayHz
			?? Median(c.Blocks.Where(b => b.Block.Vsync is > 0).Select(b => (double)b.Block.Vsync!.Value))
			?? c.Report.Displays.FirstOrDefault(d => d.IsGlasses)?.RefreshHz;
		if (glassesHz is { } hz) n["glassesRefreshHz"] = Math.Round(hz);

		if (bench?.RefreshHz is { } appHz && appHz > 0)
		{
			n["appRefreshHz"] = Math.Round(appHz);
			// A few Hz of slack so a rounding difference isn't reported.
			if (glassesHz is { } g && Math.Abs(appHz - g) > 3)
				list.Add(new("refresh.mismatch", FindingSeverity.Warning,
					L.F("analysis.refresh.title", Fmt(appHz, "0"), Fmt(g, "0")), null,
					L.F("analysis.refresh.hint", Fmt(appHz, "0"), Fmt(bench.BudgetMs ?? 1000 / appHz, "0.0"))));
		}
		if (bench?.BaselineAppFps is { } fps && fps > 0)
		{
			n["baselineAppFps"] = Math.Round(fps, 1);
			// Low means below 90% of the glasses' refresh.
			if (glassesHz is { } g && fps < g * 0.9)
				list.Add(new("app.baselineLow", FindingSeverity.Warning,
					L.F("analysis.baseline.title", Fmt(fps, "0"), Fmt(g, "0")), null,
					L.T("analysis.baseline.hint")));
		}
	}

	// ---------------------------------------------------------- glasses and runtime

	/// <summary>
	/// SLAM stalls found in the logs: how many, the longest, and how many fell outside steady state.
	/// A long stall during steady state is a warning; otherwise it is put down to a disruption.
	/// </summary>
	private static void Slam(Context c, List<Finding> list, Dictionary<string, double> n)
	{
		var stalls = c.Report.SlamStalls;
		n["slamStalls"] = stalls.Count;
		if (stalls.Count == 0) return;
		var maxMs = stalls.Max(s => s.TotalMs);
		n["slamStallMaxMs"] = Math.Round(maxMs);
		// Stalls are placed on the session timeline by arrival time. Steady ones are those outside
		// startup and outside disruption windows.
		var steady = stalls.Where(s => c.IsSteady(c.Report.SecondsOf(s.ArrivedUtc))).ToList();
		var steadyMaxMs = steady.Count > 0 ? steady.Max(s => s.TotalMs) : 0;
		n["slamStallsSteady"] = steady.Count;
		var disturbance = stalls.Count - steady.Count;
		// The three longest stalls, in time order.
		var moments = stalls.OrderByDescending(s => s.TotalMs).Take(3).Select(s => c.Report.SecondsOf(s.ArrivedUtc)).OrderBy(t => t).ToList();
		// Only a steady stall of at least 500 ms makes this a warning. Long stalls inside
		// disruption windows stay information.
		var steadyStall = steadyMaxMs >= 500;
		list.Add(new("slam.slow", steadyStall ? FindingSeverity.Warning : FindingSeverity.Info,
			L.F("analysis.slam.title", stalls.Count, Fmt(maxMs, "0")),
			disturbance == 0 ? null : disturbance == stalls.Count ? L.T("analysis.slam.detailAll") : L.F("analysis.slam.detail", disturbance),
			steadyStall ? L.T("analysis.slam.hint") : L.T("analysis.slam.hintDisruption"), moments));
	}

	// ---------------------------------------------------------------- environment

	private static void Environment(Context c, List<Finding> list, Dictionary<string, double> n)
	{
		var r = c.Report;
		var adapter = r.Displays.FirstOrDefault(d => d.IsGlasses)?.Adapter;
		// The adapter driving the glasses versus the GPU the benchmark ran on.
		var bench = r.Benchmarks.LastOrDefault()?.Gpu;
		// Both names must be present. SameGpu accepts containment either way, so a short name
		// inside a longer one counts as the same GPU.
		if (!string.IsNullOrWhiteSpace(adapter) && !string.IsNullOrWhiteSpace(bench) && !SameGpu(adapter, bench))
		{
			n["crossAdapter"] = 1;
			list.Add(new("gpu.crossAdapter", FindingSeverity.Warning,
				L.F("analysis.crossAdapter.title", adapter, bench), null,
				L.T("analysis.crossAdapter.hint")));
		}
		if (r.HasBattery is true && r.OnAcPower is false)
		{
			n["onBattery"] = 1;
			list.Add(new("power.battery", FindingSeverity.Warning,
				L.T("analysis.battery.title"), null,
				L.T("analysis.battery.hint")));
		}
		// Parsing ignores case. An unknown or empty plan name parses to nothing and adds no
		// finding.
		if (Enum.TryParse(r.PowerPlan, true, out PowerPlanKind plan) && plan is PowerPlanKind.Eco or PowerPlanKind.PowerSaver)
			list.Add(new("power.plan", FindingSeverity.Info,
				L.F("analysis.powerPlan.title", PowerInfo.NameOf(plan)), null,
				L.T("analysis.powerPlan.hint")));
		var failed = r.Checks.Where(ch => ch.Status == "fail").ToList();
		n["checksFailed"] = failed.Count;
		if (failed.Count > 0)
			list.Add(new("checks.failed", FindingSeverity.Warning,
				L.F("analysis.checksFailed.title", failed.Count),
				string.Join(L.T("analysis.listSeparator"), failed.Select(f => f.Summary)),
				L.T("analysis.checksFailed.hint")));
		// Virtual display adapters present on the machine.
		var virtualGpus = r.Gpus.Where(g => s_virtualDisplay.IsMatch(g.Name)
			// The glasses' own adapters match the pattern too; don't list them.
			&& !g.Name.Contains("DORVIVIA", StringComparison.OrdinalIgnoreCase)).Select(g => g.Name).Distinct().ToList();
		n["virtualDisplayDrivers"] = virtualGpus.Count;
		if (virtualGpus.Count > 0)
			list.Add(new("env.virtualDisplays", FindingSeverity.Info,
				L.T("analysis.virtualDisplays.title"),
				string.Join(L.T("analysis.listSeparator"), virtualGpus),
				L.T("analysis.virtualDisplays.hint")));
	}

	// ---------------------------------------------------------------- benchmark

	/// <summary>
	/// Lists each benchmark workload's knee — the load where its capacity curve breaks — with the
	/// bottleneck named there, or notes that it had none.
	/// </summary>
	private static void Benchmark(Context c, List<Finding> list, Dictionary<string, double> n)
	{
		var bench = c.Report.Benchmarks.LastOrDefault();
		if (bench is null) return;
		List<string> knees = [];
		foreach (var w in bench.Workloads)
		{
			if (w.HasKnee)
			{
				n["knee." + w.Id] = w.KneeLoad;
				knees.Add(string.IsNullOrEmpty(w.BottleneckAtKnee) || w.BottleneckAtKnee == "Indeterminate"
					? L.F("analysis.knee.item", w.DisplayName, w.KneeLoad, w.Unit)
					: L.F("analysis.knee.itemBottleneck", w.DisplayName, w.KneeLoad, w.Unit, w.BottleneckAtKnee));
			}
			else knees.Add(L.F("analysis.knee.none", w.DisplayName));
		}
		if (knees.Count > 0)
			list.Add(new("bench.knees", FindingSeverity.Info, L.T("analysis.knee.title"),
				string.Join(L.T("analysis.listSeparator"), knees), null));
	}

	// ---------------------------------------------------------------- verdict

	private static AnalysisVerdict Verdict(Context c, IReadOnlyList<Finding> findings)
	{
		var r = c.Report;
		// "No data" needs all four to be absent. Monitor events alone don't count as data.
		if (r.Blocks.Count == 0 && r.Benchmarks.Count == 0
			&& !c.Events.Any(e => e.Kind != "monitor") && r.SessionFailures.Count == 0)
			return AnalysisVerdict.NoData;
		// Only these critical codes fail the session. A critical warp.late, for example, gives
		// Issues, not Failed.
		if (findings.Any(f => f.Severity == FindingSeverity.Critical && f.Code is
			"session.failed" or "service.exited" or "benchmark.crashed" or "service.restarted" or "renderlog.missing"
			or "app.crashed" or "app.launchFailed" or "runtime.sessionFailed" or "runtime.gpuUnsupported"))
			return AnalysisVerdict.Failed;
		// Information findings never turn a healthy session into one with issues.
		if (!findings.Any(f => f.Severity != FindingSeverity.Info)) return AnalysisVerdict.Healthy;
		return AnalysisVerdict.Issues;
	}

	private static string Headline(Context c, AnalysisVerdict verdict, IReadOnlyList<Finding> findings)
	{
		if (verdict == AnalysisVerdict.NoData) return L.T("analysis.headline.noData");
		var problems = findings.Where(f => f.Severity != FindingSeverity.Info).ToList();
		if (problems.Count == 0)
		{
			// "Healthy" alone reads like a guarantee; the on-time share says what was actually measured.
			return c.Report.Kpis.WarpOnTimePct is { } onTime
				? L.F("analysis.headline.healthyOnTime", Fmt(onTime, "0.0"))
				: L.T("analysis.headline.healthy");
		}
		var count = problems.Count == 1
			? L.F("analysis.headline.countOne", 1)
			: L.F("analysis.headline.countMany", problems.Count);
		return L.F("analysis.headline.issues", count, string.Join(L.T("analysis.listSeparator"), problems.Take(3).Select(f => f.Title)));
	}

	/// <summary>
	/// Names the latest disruption in the 10 seconds up to <paramref name="t"/>, leaving out the
	/// event itself and XR client/session events.
	/// </summary>
	private static string? CauseHint(Context c, double t, string exclude)
	{
		// Disruptions are counted only up to 10 s before t, and events at t itself are included.
		// XR events are skipped even though they have a cause name.
		var evt = c.Events.Select(e => (e, at: c.At(e)))
			.Where(x => x.e.Code != exclude && c.CauseName(x.e.Code) is not null && !x.e.Code.StartsWith("xr.", StringComparison.Ordinal))
			.Where(x => x.at <= t && t - x.at <= 10)
			.OrderByDescending(x => x.at).FirstOrDefault();
		return evt.e is null ? L.T("analysis.hint.noDisruption")
			: L.F("analysis.hint.afterDisruption", Fmt(t - evt.at, "0"), c.CauseName(evt.e.Code));
	}

	/// <summary>Whether two GPU names mean the same adapter, ignoring (R), (TM), spaces and case.</summary>
	private static bool SameGpu(string a, string b)
	{
		// (R), (TM) and all whitespace are removed before comparing. For example, "Intel(R)
		// Arc(TM) A770" becomes "intelarca770".
		static string Norm(string s) => Regex.Replace(s, @"\(r\)|\(tm\)|\s+", "", RegexOptions.IgnoreCase).ToLowerInvariant();
		var x = Norm(a);
		var y = Norm(b);
		return x == y || x.Contains(y) || y.Contains(x);
	}

	private static double? Median(IEnumerable<double> values)
	{
		var sorted = values.OrderBy(x => x).ToList();
		// With an even count this returns the upper of the two middle values, not their mean. For
		// example, [1, 2, 3, 4] gives 3.
		return sorted.Count != 0 ? sorted[sorted.Count / 2] : null;
	}

	private static string Fmt(double v, string format) => v.ToString(format, System.Globalization.CultureInfo.InvariantCulture);

	/// <summary>A duration as <see cref="Clock"/> writes it, without the leading "+".</summary>
	private static string Span(double seconds)
	{
		var clock = Clock(seconds);
		return clock.Substring(1, clock.Length - 1);
	}

	/// <summary>Seconds into the session as "+mm:ss", or "+h:mm:ss" from one hour on.</summary>
	private static string Clock(double seconds)
	{
		// Negative times are clamped to zero and fractions are rounded. Example: 3725.4 s gives
		// "+1:02:05", and 75 s gives "+01:15".
		var ts = TimeSpan.FromSeconds(Math.Max(0, Math.Round(seconds)));
		return ts.TotalHours >= 1
			? $"+{(int)ts.TotalHours}:{ts.Minutes:00}:{ts.Seconds:00}"
			: $"+{ts.Minutes:00}:{ts.Seconds:00}";
	}

	/// <summary>
	/// Seconds between two blocks: from the log's own time of day when both have one and are in
	/// order (wrapping past midnight), otherwise from when they arrived.
	/// </summary>
	private static double BlockGap(TimedBlock a, TimedBlock b)
	{
		// The log's clock is only used when the block index increases. Otherwise the arrival times
		// are used.
		if (a.Block.TimeOfDay is { } from && b.Block.TimeOfDay is { } to && b.Block.Index > a.Block.Index)
		{
			var seconds = (to - from).TotalSeconds;
			// This wraps past midnight. For example, 23:59:59 to 00:00:01 is −86398 s, plus 86400
			// is 2 s.
			return seconds < 0 ? seconds + 86400 : seconds;
		}
		return b.T - a.T;
	}

	private sealed record TimedBlock(double T, RenderLogBlock Block);

	private sealed class Context
	{
		public Context(SessionReport r)
		{
			Report = r;
			Events = r.Events;
			Blocks = r.Blocks.Select(b => new TimedBlock(r.SecondsOf(b.ArrivedUtc), b)).ToList();
			// Every event that has a cause name opens a disruption window.
			Disruptions = Events.Where(e => CauseName(e.Code) is not null).Select(At).ToList();
			// A window drop covers the seconds it lasted, ending when it was logged.
			WindowDropSpans = r.WindowDrops.Select(w =>
				{
					var t = r.SecondsOf(w.ArrivedUtc);
					return (Start: t - w.ElapsedSeconds, End: t);
				}).ToList();
			var drawn = Blocks.Where(b => b.Block.AppFps is > 0).ToList();
			FirstFrameT = drawn.FirstOrDefault()?.T;
			LastFrameT = drawn.LastOrDefault()?.T;
			// Startup is measured from the first block, not from the session start. With no
			// blocks, it ends at 5 s.
			StartupEnd = (Blocks.FirstOrDefault()?.T ?? 0) + StartupSeconds;
			var quit = Events.LastOrDefault(e => e.Code == "benchmark.quit"
				|| (e.Code == "app.closed" && e.Data is not null && e.Data.ContainsKey("final")));
			// The last final close or benchmark quit ends the session early. It is never later
			// than the report's own end.
			EndT = quit is not null ? Math.Min(At(quit), r.EndSeconds) : r.EndSeconds;
		}

		public SessionReport Report { get; }
		public IReadOnlyList<SessionEvent> Events { get; }
		public List<TimedBlock> Blocks { get; }
		public List<double> Disruptions { get; }
		public List<(double Start, double End)> WindowDropSpans { get; }
		public double? FirstFrameT { get; }
		public double? LastFrameT { get; }
		public double StartupEnd { get; }
		public double EndT { get; }

		public double At(SessionEvent e) => Report.SecondsOf(e.EpochMs);

		/// <summary>
		/// Steady means after startup and outside every window from 3 s before to 8 s after a
		/// disruption, or around a window drop's whole span.
		/// </summary>
		public bool IsSteady(double t)
			=> t >= StartupEnd
				&& !Disruptions.Any(d => t >= d - DisturbBefore && t <= d + DisturbAfter)
				&& !WindowDropSpans.Any(w => t >= w.Start - DisturbBefore && t <= w.End + DisturbAfter);

		public string? CauseName(string code) => code switch
		{
			"glasses.usb.unplugged" => L.T("analysis.cause.unplugged"),
			"glasses.usb.replugged" => L.T("analysis.cause.replugged"),
			"glasses.display.lost" => L.T("analysis.cause.displayLost"),
			"glasses.display.appeared" => L.T("analysis.cause.displayAppeared"),
			"glasses.display.modeChanged" or "glasses.display" => L.T("analysis.cause.modeChanged"),
			"service.exited" => L.T("analysis.cause.serviceExited"),
			"service.started" => L.T("analysis.cause.serviceStarted"),
			"service.restarted" => L.T("analysis.cause.serviceRestarted"),
			"service.stopped" => L.T("analysis.cause.serviceStopped"),
			"app.launched" or "app.closed" or "app.exited" or "xr.client.connected"
				or "xr.client.disconnected" or "xr.session.started" or "xr.session.stopped" or "app.restarted" => L.T("analysis.cause.appSwitch"),
			"app.crashed" => L.T("analysis.cause.appCrashed"),
			_ => null,
		};
	}
}
