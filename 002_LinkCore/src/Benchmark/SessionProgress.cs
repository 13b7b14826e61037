using Link.Core.Monitoring;

namespace Link.Core.Benchmark;

/// <summary>
/// One progress tick reported by <c>BenchmarkOrchestrator</c>'s progress callback.
///
/// <para><b>Phase, not timing.</b> The orchestrator reports <i>what it is doing</i> in terms of
/// <paramref name="Phase"/> and a 0..1 <paramref name="Progress"/>; it deliberately does <i>not</i>
/// promise a fixed wall-clock schedule. The device-side settle time walks an exponential backoff
/// (5→10→20→40 s) and the intra-rung rechecks extend further, so any fixed lead/settle/hold timeline
/// drifts from reality — and a client that assumes one has to either lie or rewrite its whole view
/// every few seconds (which is exactly the symptom that motivated this design). The phase below is
/// pure orchestrator knowledge; the UI maps it to its own mental model.</para>
///
/// <para>Both the XR app (Quill) and the desktop companion (Tome) show exactly the same numbers,
/// because they are both projections of this one record.</para>
///
/// <para>Consecutive within-run data points can serve the same rung (a point is emitted whenever
/// either the workload or the rung changes, and one workload's rung count can be several-fold
/// another's), so the rung-progress display is clamped monotone upward: the on-screen rung never
/// steps backwards.</para>
/// </summary>
public sealed record SessionProgress(
    /// <summary>What the benchmark is doing right now.</summary>
    SessionPhase Phase,
    /// <summary>One-line human summary, e.g. <c>"Workload 1/3 — Compute baseline (CPU), rung
    /// 5/7 — earlier point failed, rechecking (1/3)"</c>. For the <see cref="SessionPhase.Summary"/>
    /// phase this is the device-emitted <c>RESULT</c> body — the headline GPU-render /
    /// OVR-layers numbers a client should display as the run's outcome.</summary>
    string Message,
    /// <summary>Overall 0..1 progress across the whole matrix (already monotone-clamped, so it
    /// never decreases).</summary>
    double Progress,
    /// <summary>Time the orchestrator has actually been waiting — run time only, not time spent
    /// servicing blocking connections.</summary>
    TimeSpan Elapsed,
    /// <summary>Time remaining — <c>null</c> when there is nothing to measure the rate from yet
    /// (before the first STATUS poll), so the UI can say "estimating…" instead of fabricating a
    /// figure. This is the single authoritative estimate; when it ticks below <c>00:00</c> the
    /// dock shows <c>Overtime MM:SS</c> (a flat overrun past the estimate — see
    /// DockTimeText.OvertimeClock) and the progress bar is indeterminate. Only an actual
    /// RESULT/ERROR/STOP terminal (or <see cref="SessionPhase.Failed"/>) ends the in-progress state.</summary>
    TimeSpan? Remaining,
    /// <summary>The most recent parseable device status.</summary>
    BenchmarkStatus? Status,
    /// <summary>Count of complete <c>---BEGIN RESULT---</c> blocks the device has logged so far,
    /// from its own persisted <c>--- RESULT&#160;·&#160;…</c> progress lines (authoritative
    /// across app restarts). <b>Not</b> a count of final outcomes: every workload fires a full
    /// sweep retry on a failed test, so a successful re-sweep logs a second block for the same
    /// rung. The on-screen "COMPLETED END RESULT BLOCKS" label says exactly this.</summary>
    int RenderLogBlocks,
    /// <summary>The device's own always-on Display/SurfaceFlinger/Power/Thermal telemetry for the
    /// run. Empty (<see cref="MonitorSnapshot.Unknown"/>) until the first monitor line arrives.</summary>
    MonitorSnapshot Monitor,
    /// <summary>The newest device events addressed to the app — health-check warnings such as a
    /// thermal throttle scrub, a pulled headset, or a summary sweep-retry —
    /// most-recent-first, so a stale alert can never outlive a later clean line. Empty when the
    /// run produced none (the common case).</summary>
    IReadOnlyList<SessionEvent> Events,
    /// <summary>Other XR apps/background services active at run END (before→after diff of
    /// topTasks package names + X-prefixed <c>dumpsys activity services</c> owners, the quietest
    /// reading — see benchmark_tooling_shared.md §5.10a). Ever-increasing
    /// only — a package that exits mid-run is NOT listed; that attribution lives on the
    /// device's own TASK-EXIT line. Null until the post-run inspection completes (and for
    /// benchmark versions that never preserve the pair).</summary>
    IReadOnlyList<string>? XrApps = null,
    /// <summary>The <b>live sustained frame rate</b> of the benchmark's stage scene — its
    /// <c>PresentFPS</c>, read <i>separately</i> from the Status rung/load line. Null until the
    /// first frame-telemetry sample arrives; the xr-measure mid-run panel shows "—" rather than a
    /// stale or implausible rate. Surfaced here because this reader is the only thing that knows
    /// the current load <i>and</i> polls during the run — so the script's mid-run FPS
    /// query is gone (its stored <c>StagePresentFPS</c> aggregate is unchanged).</summary>
    int? LiveFps = null
);
