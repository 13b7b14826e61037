namespace Link.Core.Analysis;

/// <summary>
/// A single data field inside a content analysis block.
/// <para>
/// <b>Why Avg / Min / Max are strings (not numbers):</b> analysis output
/// arrives in mixed forms — a bare number (<c>"28"</c>), a value with a unit
/// suffix (<c>"3.83 Mbps"</c>), or text in a numeric-looking column. Keeping
/// the raw string lets a renderer show units and decide how to plot a value
/// without re-parsing.
/// </para>
/// </summary>
public sealed record BlockField(
    string Section,               // "Network" | "GPU" | "CPU" | … (pass-through)
    string Group,                 // group prefix, e.g. "L_GPU" / "N_L_PORT-TCP-84eth3_V2"
    string Key,                   // suffix, e.g. "utilization", "Delay", "GTT"
    string? Avg,                  // raw text, may include unit; null when absent
    string? Min,                  // raw text, may include unit; null when absent
    string? Max,                  // raw text, may include unit; null when absent
    string? Value)                // degenerate single column (older data)
{
    /// <summary>
    /// True when the field carries a single <see cref="Value"/>
    /// (e.g. <c>"GTT": "5"</c>).
    /// </summary>
    public bool IsSingle => Value != null;
}

/// <summary>
/// One grouped content block (<c>data.content_analysis[i]</c> in the
/// analyze-log response).
/// </summary>
public sealed record BlockFieldSection(
    string Name,                  // "Network" | "GPU" | "CPU" | "AI" | "Memory" | "SERVER" | "Power" | "Battery"
    IReadOnlyList<BlockField> Fields);
