using System.Globalization;

namespace Link.Core.Benchmark;

/// <summary>
/// One parsed <c>STATUS</c> reply. The device-side <c>AutoBenchmarkRunner</c> emits
/// a stable key=value line every 500ms while running; the wrapper polls at 2/sec and
/// pushes the latest into <c>SessionProgress.Status</c>.
///
/// <para>Unparseable values fall back to <c>0</c> / <c>null</c> rather than throwing —
/// a half-formed reply during a stage transition must not crash the polling loop.
/// Parse is also strict on the prefix: anything that isn't a recognisable key=value
/// reply parses to <c>null</c>.</para>
///
/// <para>Reply grammar: <c>OK mode=Idle|Auto|Manual stage=... wl=k/n rung=k/n
/// load=...[ fps=N stageSec=N done=N unsaved=yes|no panelHz=N]</c> (fields vary by
/// mode; design.md §4.4).</para>
/// </summary>
public sealed record BenchmarkStatus(
    /// <summary>"Idle" / "Auto" / "Manual". Drives which UI controls are visible.</summary>
    string Mode,
    /// <summary>Current stage name within the Auto run (or "idle" outside Auto).</summary>
    string Stage,
    /// <summary>The <c>load</c> helper path: "CPU-cores" / "GPU-render" / "GPU-scene" /
    /// "SoCFlush"; the <c>renderMode</c> (WindowedAt72/OvrLayers90) we are measuring is a
    /// separate <c>mode=</c> key, not this field (benchmark_tooling_shared.md §4.1).</summary>
    string Workload,
    /// <summary>1-based workload index in the matrix, 0 if unknown.</summary>
    int WorkloadIndex,
    /// <summary>Total workload count, 0 if unknown.</summary>
    int WorkloadCount,
    /// <summary>Current helper rung, 0 if not in a workload.</summary>
    int Rung,
    /// <summary>Total rung count for this workload (e.g. 52 for cores+fixed).</summary>
    int RungCount,
    /// <summary>Format-specific load description, displayed verbatim.</summary>
    string Load,
    /// <summary>FPS on the current stage, null when not applicable (load-calibration).</summary>
    double? Fps,
    /// <summary>Stage wall-time budget in seconds.</summary>
    int StageSeconds,
    /// <summary>Count of completed data points in this run (for the done-rows warning).</summary>
    int Done,
    /// <summary>True when a RESULT line is <i>pending</i> (∑w &gt; 0 but no data point yet)
    /// <i>or</i> a point exists that is not yet in the weighted aggregate — the app's
    /// "benchmark in progress" signal. (Name predates §4.7; it is no longer merely
    /// "RESULT not printed".)</summary>
    bool Unsaved,
    /// <summary>Refresh-rate hint reported by the device, null if unknown (older device).</summary>
    double? PanelHz,
    /// <summary>Any extra <c>key=value</c> pairs not covered by the structured fields
    /// above, kept verbatim so the UI can surface them without a re-parse.</summary>
    IReadOnlyDictionary<string, string> Fields,
    /// <summary>The original reply line, kept for the diagnostics export.</summary>
    string Raw
) {
    /// <summary>True when the device is running the auto benchmark.</summary>
    public bool IsAuto => Mode.Equals("Auto", StringComparison.OrdinalIgnoreCase);

    /// <summary>True for Idle or Manual — anything where the start button is enabled.</summary>
    public bool IsIdleOrManual => !IsAuto;

    /// <summary>
    /// Approximate progress fraction across the whole matrix in [0,1]. Combines
    /// workload progress (Rung/RungCount) with already-completed workloads
    /// (WorkloadIndex-1 of WorkloadCount). Falls back to 0 when counts are missing.
    /// </summary>
    public double Progress {
        get {
            // No workload total means the position in the matrix is unknown, so progress is
            // reported as 0.
            if (WorkloadCount <= 0) return 0;
            var rungFrac = RungCount > 0 ? Math.Clamp((double)Rung / RungCount, 0, 1) : 0;
            // Completed workloads count as whole units plus the current one's rung fraction; for
            // wl=2/4 and rung=13/52 this is 1 + 0.25 = 1.25, giving 1.25 / 4 = 0.3125.
            var done = Math.Max(0, WorkloadIndex - 1) + rungFrac;
            // Clamped because the device's index or rung may run past its counts, which would
            // otherwise push progress above 1.
            return Math.Clamp(done / WorkloadCount, 0, 1);
        }
    }

    /// <summary>
    /// Parse a reply line. Returns null when the line is empty, doesn't start with the
    /// <c>OK</c> prefix the device emits on success, or has no <c>mode</c> pair —
    /// callers should treat null as "device offline / unknown reply".
    /// </summary>
    public static BenchmarkStatus? TryParse(string reply) {
        // Ordinal prefix check; any reply not starting with "OK", including an error line, parses
        // to null.
        if (string.IsNullOrWhiteSpace(reply) || !reply.StartsWith("OK", StringComparison.Ordinal)) return null;
        var fields = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Tokens are space-separated, so a value that itself contains a space is split and only
        // its first word is kept.
        foreach (var part in reply.Split(' ', StringSplitOptions.RemoveEmptyEntries)) {
            var eq = part.IndexOf('=');
            // Only tokens with a non-empty key are kept; a repeated key keeps its last value, and
            // keys match regardless of case.
            if (eq > 0) fields[part[..eq]] = part[(eq + 1)..];
        }
        // Without a mode key the line is not treated as a status reply.
        if (!fields.ContainsKey("mode")) return null;

        // "wl" and "rung" arrive as k/n; a missing key gives (0, 0) and an unparseable half gives
        // 0 for that half only.
        var (wl, wlCount) = SplitFraction("wl", fields);
        var (rung, rungCount) = SplitFraction("rung", fields);
        return new BenchmarkStatus(
            Mode: fields.GetValueOrDefault("mode", ""),
            Stage: fields.GetValueOrDefault("stage", ""),
            Workload: fields.GetValueOrDefault("workload", ""),
            WorkloadIndex: wl,
            WorkloadCount: wlCount,
            Rung: rung,
            RungCount: rungCount,
            Load: fields.GetValueOrDefault("load", ""),
            Fps: GetDoubleOrNull("fps", fields),
            StageSeconds: (int?)GetDoubleOrNull("stageSec", fields) ?? 0,
            Done: (int?)GetDoubleOrNull("done", fields) ?? 0,
            Unsaved: fields.GetValueOrDefault("unsaved", "no") == "yes",
            PanelHz: GetDoubleOrNull("panelHz", fields),
            Fields: fields,
            Raw: reply
        );
    }

    static (int Done, int Count) SplitFraction(string key, Dictionary<string, string> fields) {
        if (!fields.TryGetValue(key, out var raw)) return (0, 0);
        var slash = raw.Split('/');
        // TryParse leaves done at 0 on failure, so "x/5" yields (0, 5) rather than rejecting the
        // field.
        int.TryParse(slash[0], out var done);
        var count = 0;
        if (slash.Length > 1) int.TryParse(slash[1], out count);
        return (done, count);
    }

    static double? GetDoubleOrNull(string key, Dictionary<string, string> fields) {
        if (!fields.TryGetValue(key, out var raw)) return null;
        // "-" is the placeholder for a value that does not apply and maps to null rather than a
        // parse failure.
        if (raw == "-") return null;
        // Invariant culture so a decimal point parses the same on every locale.
        return double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : null;
    }
}
