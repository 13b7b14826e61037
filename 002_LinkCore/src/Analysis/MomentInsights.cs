/*
 * Records describing one point in a session. Metrics carry the current, previous and typical
 * values, and events carry their offset and whether they are problems. MomentReport bundles these
 * with the insights, late frames, stalls, raw lines and field sections for that moment.
 */
using System.Collections.Generic;
using Link.Core.Logs;

namespace Link.Core.Analysis;

public sealed record MomentMetric(string Key, string Label, string Unit, double? Value, double? Previous, double? Typical, bool Notable);

public sealed record MomentEvent(double Offset, string Message, bool IsProblem);

public sealed record MomentInsight(FindingSeverity Severity, string Text);

public sealed class MomentReport
{
    /// <summary>
    /// Seconds is the only required member. Every list defaults to empty, so readers can iterate
    /// without null checks.
    /// </summary>
    public required double Seconds { get; init; }
    public string? Clock { get; init; }
    public int? BlockIndex { get; init; }
    public bool HasBlock { get; init; }
    public double? PreviousSeconds { get; init; }
    public double? NextSeconds { get; init; }
    public IReadOnlyList<MomentInsight> Insights { get; init; } = [];
    public IReadOnlyList<MomentMetric> Metrics { get; init; } = [];
    public IReadOnlyList<WarpLateFrame> LateFrames { get; init; } = [];
    public IReadOnlyList<SlamStall> SlamStalls { get; init; } = [];
    public IReadOnlyList<MomentEvent> Events { get; init; } = [];
    public IReadOnlyList<string> RawLines { get; init; } = [];
    public IReadOnlyList<BlockFieldSection> Fields { get; init; } = [];
}
