using System.Collections.Generic;

namespace Link.Core.Reports;

/// <summary>
/// One ladder rung as reported by the on-device benchmark scene
/// (<c>XR/Scenes/Benchmark.unity</c> → <c>bench_results.json</c>).
///
/// Field names mirror the device JSON exactly; any change there must land here in the
/// same change. Timings are milliseconds, fps is app-measured.
/// </summary>
/// <param name="Load">Ladder position: total sub-scene count for the CPU sweep,
/// draw-duplication factor for the GPU one (baseline 1.0).</param>
/// <param name="AppFps">Application frame rate measured over the rung's hold window.</param>
/// <param name="FrameP50Ms">Median inter-frame interval, ms.</param>
/// <param name="FrameP99Ms">p99 inter-frame interval, ms.</param>
/// <param name="Bottleneck">Which cost is rising at this rung, from the inter-rung
/// deltas — not a property of the rung in isolation.</param>
/// <param name="RuntimeAvailable">True when core/XrProvider.Runtime.dll answered.
/// When false the three <c>Runtime*</c> fields are null even if combinations executed,
/// so a consumer cannot confuse "not attempted" with a measured zero.</param>
public sealed record BenchmarkRung(
    int Load,
    double AppFps,
    double? FrameP50Ms,
    double? FrameP99Ms,
    string Bottleneck,
    bool RuntimeAvailable,
    double? RuntimeFps,
    double? M2pTopMs,
    double? M2pBotMs);

/// <summary>
/// One loading lane: an ascending cost ladder and where it broke.
///
/// Kept per-lane rather than flattened into a single rung list — CPU sweep steps sub-scene
/// count, the GPU one steps draw duplication; they deliberately share no axis, so merging
/// them into one sequence is meaningless.
/// </summary>
/// <param name="KneeLoad">First rung where fps fell below 85% of baseline — the highest
/// setting that held 60 Hz. Zero = no knee observed in the configured range (a full collapse).</param>
/// <param name="CollapseLoad">First fps &lt; 60 rung; zero if the ladder never got there.</param>
/// <param name="BottleneckAtKnee">Bottleneck tag of the last load that held 60 Hz —
/// the cost knee names must be paired with, not inferred.</param>
/// <param name="Phase">Scene phase that loaded this lane. <c>"cpu"</c> and <c>"gpu"</c>
/// are deliberately non-combined, so they never share a ladder.</param>
public sealed record BenchmarkWorkload(
    string Id,
    string DisplayName,
    string Unit,
    int KneeLoad,
    int CollapseLoad,
    string BottleneckAtKnee,
    string Phase,
    IReadOnlyList<BenchmarkRung> Rungs)
{
    /// <summary>True when a 60 Hz knee was observed inside the configured range.
    /// When false, <see cref="KneeLoad"/> is 0; a config whose first rung already drops below the
    /// threshold also reports 0, so read <see cref="Rungs"/> alongside rather than on this flag alone.</summary>
    public bool HasKnee => KneeLoad > 0;
}
