using System;
using System.Collections.Generic;

namespace Link.Core.Analytics;

/// <summary>
/// Caps how many exception events one process may send, mirroring Sentry's
/// discipline: at most <see cref="PerFingerprint"/> reports per failure mode
/// per run, and <see cref="PerDay"/> per day. Crash loops must not turn the
/// analytics pipe into a flood.
/// </summary>
public sealed class ExceptionLimiter
{
    public const int PerFingerprint = 3;
    public const int PerDay = 50;

    /// <summary>
    /// Injectable clock so day rollover can be driven in tests.
    /// </summary>
    private readonly Func<DateTime> _clock;
    /// <summary>
    /// Per-fingerprint counts are never cleared here, so that cap lasts for the lifetime of this
    /// instance across days.
    /// </summary>
    private readonly Dictionary<string, int> _seen = new(StringComparer.Ordinal);
    private readonly object _gate = new();
    private DateTime _day;
    private int _today;
    private int _suppressed;

    public ExceptionLimiter(Func<DateTime>? clock = null) => _clock = clock ?? (() => DateTime.UtcNow);

    /// <summary>
    /// Whether this exception may be sent. When allowed, <paramref name="suppressed"/>
    /// is the number of earlier exceptions the caps swallowed (reset to zero);
    /// the caller folds it into the next event as a prop.
    /// </summary>
    public bool Allow(string fingerprint, out int suppressed)
    {
        lock (_gate)
        {
            // The UTC date is the day key; only the daily total resets when it changes.
            var utc = _clock().Date;
            if (utc != _day) { _day = utc; _today = 0; }
            var count = _seen.TryGetValue(fingerprint, out var c) ? c : 0;
            // A refused report adds one to the pending suppressed count and changes neither cap
            // count.
            if (count >= PerFingerprint || _today >= PerDay)
            {
                _suppressed++;
                suppressed = 0;
                return false;
            }
            _seen[fingerprint] = count + 1;
            _today++;
            // The backlog is handed to the first allowed report and then reset, so each suppressed
            // report is counted once.
            suppressed = _suppressed;
            _suppressed = 0;
            return true;
        }
    }
}
