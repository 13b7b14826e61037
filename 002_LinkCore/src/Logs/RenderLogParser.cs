using System.Globalization;
using System.Text.RegularExpressions;

namespace Link.Core.Logs;

public sealed record SlamStall(DateTime ArrivedUtc, string Thread, double TotalMs, double? LockMs, double? CallMs);

public sealed record WindowDrop(DateTime ArrivedUtc, double ElapsedSeconds);

public sealed class RenderLogParser
{
    // Prepended to a row that carried the warning sign, and to every incident
    // line a block collects. The sign is U+26A0 followed by a variation selector.
    public const string WarnMark = "⚠\uFE0F ";

    private static readonly Regex s_serviceStart = new(
        @"===== (?:dorvivia|monado)-service start (\d{4})-(\d{2})-(\d{2}) (\d{2}):(\d{2}):(\d{2})\.(\d{3}) pid=(\d+) =====",
        RegexOptions.Compiled);
    private static readonly Regex s_begin = new(
        @"===== BEGIN #(\d+)\s+(\d{1,2}):(\d{2}):(\d{2})(?:\.(\d{1,3}))? =====",
        RegexOptions.Compiled);
    private static readonly Regex s_end = new(
        @"===== END #(\d+) =====", RegexOptions.Compiled);
    private static readonly Regex s_toggle = new(
        @"toggle:.*->\s*(enabled|disabled)", RegexOptions.Compiled);
    // A value is a number or "-" (a column that cannot be computed), optionally an
    // avg/worst pair. String-typed so "draw=7/1163" doesn't error; parsed in Int().
    private static readonly Regex s_kv = new(@"(\w+)=(\S+)", RegexOptions.Compiled);
    // A well-formed data row: lowercase words, each optionally carrying a numeric
    // value or "-", with an optional "/"-separated second number. Anything else
    // inside a block counts as garbled.
    private static readonly Regex s_dataLine = new(
        @"^[a-z][a-z0-9_]*(?:\s+(?:[a-z][a-z0-9_]*|[a-z][a-z0-9_]*=(?:-|[-+]?\d+(?:\.\d+)?(?:/[-+]?\d+(?:\.\d+)?)?)))*$",
        RegexOptions.Compiled);

    // The per-slam incidents, recognised whether or not a block is open.
    private static readonly Regex s_slamSlow = new(@"^SLAM slow (\w+)", RegexOptions.Compiled);
    private static readonly Regex s_windowDropped = new(
        @"^window dropped elapsed=([\d.]+)s", RegexOptions.Compiled);

    private RenderLogBlock? _current;
    private string _section = "";
    public List<ServiceStartEvent> ServiceStarts { get; } = new();
    public List<RenderLogBlock> Blocks { get; } = new();
    public List<WarpLateFrame> WarpLates { get; } = new();
    public List<WarpDropFrame> WarpDrops { get; } = new();
    public List<SlamStall> SlamStalls { get; } = new();
    public List<WindowDrop> WindowDrops { get; } = new();
    // Incidents collected since the last block was closed; CloseBlock moves them
    // into the block it banks. A service start discards them.
    private RenderLogBlock _pending = new();
    public string? CompositorBanner { get; private set; }
    public bool? RenderLogEnabled { get; private set; }
    /// <summary>
    /// The most recent restart wins; null until one has been seen.
    /// </summary>
    public int? LastServicePid =>
        ServiceStarts.Count > 0 ? ServiceStarts[^1].Pid : null;
    public DateTime? FirstBlockUtc => Blocks.Count > 0 ? Blocks[0].ArrivedUtc : null;

    // Every RENDER_LOG row seen, in arrival order, prefixed with its arrival time.
    public List<string> RawRenderLogLines { get; } = new();

    /// <summary>
    /// <c>app fps=</c> as the headset last reported, or null when that report is
    /// older than <paramref name="maxAge"/>, so a stopped headset or a process
    /// that has gone away reads as absent rather than as a frozen number.
    /// </summary>
    /// <remarks>
    /// Only the newest block is examined on purpose. Walking back to an older
    /// block that did report would show a figure for a session already over.
    /// </remarks>
    public int? LiveAppFps(DateTime nowUtc, TimeSpan maxAge)
    {
        if (Blocks.Count == 0)
            return null;
        var last = Blocks[^1];
        // Age is measured against arrival time, not the block's own time of day; a block exactly
        // maxAge old still counts.
        return nowUtc - last.ArrivedUtc <= maxAge ? last.AppFps : null;
    }

    public void Feed(IEnumerable<string> lines, DateTime? arrivedUtc = null)
    {
        // All lines of one batch share the same arrival stamp.
        var now = arrivedUtc ?? DateTime.UtcNow;
        foreach (var line in lines)
            FeedLine(line, now);
    }

    public void FeedLine(string line, DateTime arrivedUtc)
    {
        var sm = s_serviceStart.Match(line);
        if (sm.Success)
        {
            var g = sm.Groups;
            var when = new DateTime(int.Parse(g[1].Value), int.Parse(g[2].Value),
                int.Parse(g[3].Value), int.Parse(g[4].Value), int.Parse(g[5].Value),
                int.Parse(g[6].Value), int.Parse(g[7].Value), DateTimeKind.Local);
            ServiceStarts.Add(new ServiceStartEvent(when, int.Parse(g[8].Value),
                arrivedUtc));
            // A restart abandons the open block without banking it, and discards pending
            // incidents, so nothing from the old process lands in a block of the new one.
            _current = null;
            _pending = new();
            return;
        }

        // The tag anywhere on the line, not just at the start: whatever precedes
        // it may hold the warning sign, so remember that rather than discarding it.
        var tag = line.IndexOf("[RENDER_LOG]", StringComparison.Ordinal);
        if (tag < 0)
            return;
        var body = line[(tag + "[RENDER_LOG]".Length)..].Trim();
        // Only the sign itself is looked for before the tag; the variation selector is not
        // required.
        var warning = line.AsSpan(0, tag).IndexOf('⚠') >= 0;
        if (body.StartsWith('⚠'))
        {
            // The sign can also lead the body itself; strip it, together with the
            // variation selector, before the body is matched against anything.
            warning = true;
            body = body.TrimStart('⚠', '\uFE0F').TrimStart();
        }

        // Every row is kept, in order, prefixed with its arrival time in Unix
        // milliseconds, and marked when it carried the warning sign.
        var ms = new DateTimeOffset(arrivedUtc).ToUnixTimeMilliseconds();
        RawRenderLogLines.Add(warning ? $"{ms} {WarnMark}{body}" : $"{ms} {body}");

        var tm = s_toggle.Match(body);
        if (tm.Success)
        {
            RenderLogEnabled = tm.Groups[1].Value == "enabled";
            return;
        }

        // Incidents are matched before BEGIN and before the open-block check, so they are
        // collected even between blocks and are banked with the next block to close.
        if (TryParseIncident(body, arrivedUtc))
        {
            // Listed among the block's incident lines as well.
            _pending.IncidentLines.Add(WarnMark + body);
            return;
        }

        var bm = s_begin.Match(body);
        if (bm.Success)
        {
            TimeSpan? tod = null;
            try
            {
                // A fraction of one or two digits is right-padded to milliseconds, so ".5" reads
                // as 500 ms and ".05" as 50 ms; an hour over 23 still builds a TimeSpan, but a
                // minute or second over 59 throws and leaves the time of day null.
                var frac = bm.Groups[5].Success ? int.Parse(bm.Groups[5].Value.PadRight(3, '0')) : 0;
                tod = new TimeSpan(0, int.Parse(bm.Groups[2].Value), int.Parse(bm.Groups[3].Value),
                    int.Parse(bm.Groups[4].Value), frac);
            }
            catch { /* keep tod null */ }
            // A new BEGIN with a block still open is itself damage: the source
            // recorder interleaved its writes. Close what we have, counting the
            // break, rather than silently overwriting it.
            if (_current != null)
            {
                _current.GarbledLines++;
                CloseBlock();
            }
            _current = new RenderLogBlock
            {
                Index = int.Parse(bm.Groups[1].Value),
                TimeOfDay = tod,
                ArrivedUtc = arrivedUtc,
            };
            _current.RawLines.Add(body);
            _section = "";
            return;
        }

        if (_current == null)
            return;            // RENDER_LOG line outside any block.
        _current.RawLines.Add(body);

        // A section header sets the section for following cost rows and is not checked against the
        // data-row pattern.
        if (body.StartsWith("----- ", StringComparison.Ordinal))
        {
            _section = body.Trim('-', ' ');
            return;
        }
        if (s_end.IsMatch(body))
        {
            CloseBlock();
            return;
        }
        // Checked before the dialect recognition below, so a malformed row that
        // still starts like a known dialect is counted as garbled.
        if (!s_dataLine.IsMatch(body))
        {
            _current.GarbledLines++;                 // interleaved/garbled data line
            // A garbled row holding a divider fragment resets the section, so a following cost row
            // is not credited to the wrong section.
            if (body.Contains("---", StringComparison.Ordinal)) _section = "";
            return;
        }

        // SectionKv lines: "<mode> vblank=.. | draw=TOP[/BOT] ontime=.. | early=.../.. late=../..".
        // The mode word comes before any "=" and is unknown at compile time — the
        // source can run landscape or portrait (--landscape) — so recognise the
        // dialect by its key=value body, and read the mode off the front.
        if (body.StartsWith("warp ", StringComparison.Ordinal)
            && (body.Contains("vblank=") || body.Contains("vsync=")))
        {
            _section = "warp";
            var kv = ParseKv(body);
            // Every one of draw, late and drop must appear, plus vblank or vsync; a row missing
            // any is counted as garbled, though the section is already set to warp.
            if (!Has(kv, "draw", "late", "drop") || (!kv.ContainsKey("vblank") && !kv.ContainsKey("vsync")))
            {
                _current.GarbledLines++;
                return;
            }
            // The mode is the first token after "warp" without an "=", e.g. "warp landscape
            // vblank=..." gives "landscape"; with no such token it stays null.
            _current.WarpMode = body.Split(' ', StringSplitOptions.RemoveEmptyEntries)
                .Skip(1).FirstOrDefault(t => !t.Contains('='));
            _current.Vsync = Int(kv, "vblank") ?? Int(kv, "vsync");
            (_current.DrawTop, _current.DrawBottom) = Pair(kv, "draw");
            _current.OnTime = Int(kv, "ontime");
            (_current.EarlyTop, _current.EarlyBottom) = Pair(kv, "early");
            (_current.LateTop, _current.LateBottom) = Pair(kv, "late");
            (_current.DropTop, _current.DropBottom) = Pair(kv, "drop");
            // Frames were drawn but none was timed either on time or late, so the
            // timing was not measured; leaving the zeros in would read as a
            // headset whose frames all failed.
            if (_current is { OnTime: 0, LateTop: 0, LateBottom: null or 0, DrawTop: > 1 })
            {
                _current.WarpTimingUnmeasured = true;
                _current.OnTime = _current.LateTop = _current.LateBottom = null;
            }
            return;
        }
        if (body.StartsWith("app ", StringComparison.Ordinal) && body.Contains("fps="))
        {
            _section = "app";
            var kv = ParseKv(body);
            if (!Has(kv, "fps", "late"))
            {
                _current.GarbledLines++;
                return;
            }
            _current.AppFps = Int(kv, "fps");
            _current.AppOnTime = Int(kv, "ontime");
            _current.AppLate = Int(kv, "late");
            _current.AppStale = Int(kv, "stale");
            return;
        }
        if (body.StartsWith("m2p avg", StringComparison.Ordinal))
        {
            var kv = ParseKv(body);
            // Either top or mid is enough; any of the three averages may still come back null.
            if (!kv.ContainsKey("top") && !kv.ContainsKey("mid"))
            {
                _current.GarbledLines++;
                return;
            }
            _current.M2pTopAvg = Dbl(kv, "top");
            _current.M2pMidAvg = Dbl(kv, "mid");
            _current.M2pBottomAvg = Dbl(kv, "bot");
            return;
        }
        if (body.StartsWith("cost avg", StringComparison.Ordinal))
        {
            var kv = ParseKv(body);
            if (!Has(kv, "cpu", "total"))
            {
                _current.GarbledLines++;
                return;
            }
            // A cost row is attributed to whichever section header or dialect row came last;
            // outside warp or app it is accepted and dropped without counting as garbled.
            if (_section == "warp")
                _current.WarpCostAvg = Dbl(kv, "total");
            else if (_section == "app")
            {
                _current.AppCpuAvg = Dbl(kv, "cpu");
                _current.AppGpuAvg = Dbl(kv, "gpu");
                _current.AppCostAvg = Dbl(kv, "total");
            }
            return;
        }
        if (body.StartsWith("slam ", StringComparison.Ordinal))
            _section = "slam";
    }

    // Banks the open block, with whatever incidents were added to _pending
    // since the last block closed, and only then retires it.
    private void CloseBlock()
    {
        if (_current == null)
            return;
        _current.LateFrames.AddRange(_pending.LateFrames);
        _current.DropFrames.AddRange(_pending.DropFrames);
        _current.SlamStalls.AddRange(_pending.SlamStalls);
        _current.WindowDrops.AddRange(_pending.WindowDrops);
        _current.IncidentLines.AddRange(_pending.IncidentLines);
        _pending = new();
        // Blocks are listed in closing order, which is also arrival order since only one is open
        // at a time.
        Blocks.Add(_current);
        _current = null;
    }

    private static bool Has(Dictionary<string, string> kv, params string[] keys)
        => keys.All(kv.ContainsKey);

    private bool TryParseIncident(string body, DateTime arrivedUtc)
    {
        if (body.StartsWith("WARP LATE ", StringComparison.Ordinal))
        {
            var kv = ParseKv(body);
            // Stamped with when the line arrived, the same clock as the other
            // incidents, not with the slot= it names.
            var late = new WarpLateFrame(arrivedUtc,
                Int(kv, "frame") ?? 0, Dbl(kv, "done"),
                Int(kv, "slot"), Int(kv, "stale"),
                Dbl(kv, "plan"), Dbl(kv, "wake"),
                Dbl(kv, "cpu"), Dbl(kv, "bridge"), Dbl(kv, "gpu"));
            WarpLates.Add(late);
            _pending.LateFrames.Add(late);
            return true;
        }
        if (body.StartsWith("WARP DROP ", StringComparison.Ordinal))
        {
            var kv = ParseKv(body);
            var drop = new WarpDropFrame(arrivedUtc,
                Int(kv, "frame") ?? 0, kv.GetValueOrDefault("reason"),
                Dbl(kv, "wake"), Dbl(kv, "plan"));
            WarpDrops.Add(drop);
            _pending.DropFrames.Add(drop);
            return true;
        }
        var sm = s_slamSlow.Match(body);
        if (sm.Success)
        {
            var kv = ParseKv(body);
            var slow = new SlamStall(arrivedUtc, sm.Groups[1].Value,
                Dbl(kv, "total") ?? 0, Dbl(kv, "lock"), Dbl(kv, "call"));
            SlamStalls.Add(slow);
            _pending.SlamStalls.Add(slow);
            return true;
        }
        var dm = s_windowDropped.Match(body);
        if (dm.Success)
        {
            if (double.TryParse(dm.Groups[1].Value, NumberStyles.Float,
                CultureInfo.InvariantCulture, out var secs))
            {
                var drop = new WindowDrop(arrivedUtc, secs);
                WindowDrops.Add(drop);
                _pending.WindowDrops.Add(drop);
            }
            // Warp incidents collected before the drop belonged to the window
            // that went away.
            _pending.LateFrames.Clear();
            _pending.DropFrames.Clear();
            // Only incident lines recorded as warp late or drop frames are removed here; slam
            // stalls, earlier window drops and the compositor banner stay pending for the next
            // block.
            _pending.IncidentLines.RemoveAll(l => l.StartsWith(WarnMark + "WARP ", StringComparison.Ordinal));
            return true;
        }
        if (body.StartsWith("DORVIVIA compositor", StringComparison.Ordinal))
        {
            CompositorBanner = body;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Parsed with the invariant culture so a decimal point reads the same on any machine locale;
    /// "-" gives null.
    /// </summary>
    private static double? Dbl(Dictionary<string, string> kv, string key)
        => kv.TryGetValue(key, out var v) && v != "-" && double.TryParse(v, System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out var d) ? d : null;

    private static Dictionary<string, string> ParseKv(string body)
    {
        // Keys ignore case, and a key repeated on one row keeps its last value.
        var dict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (Match m in s_kv.Matches(body))
            dict[m.Groups[1].Value] = m.Groups[2].Value;
        return dict;
    }

    /// <summary>
    /// Only the part before "/" is read, so "7/1163" gives 7; "-" and unparsable text give null.
    /// </summary>
    private static int? Int(Dictionary<string, string> kv, string key)
        => kv.TryGetValue(key, out var v) && v != "-" && int.TryParse(v.Split('/')[0], out var n) ? n : null;

    /// <summary>
    /// Either half may be null on its own, e.g. "12" gives (12, null) and "-/3" gives (null, 3); a
    /// missing key gives (null, null).
    /// </summary>
    private static (int? Top, int? Bottom) Pair(Dictionary<string, string> kv, string key)
    {
        if (!kv.TryGetValue(key, out var v)) return (null, null);
        var parts = v.Split('/');
        return (int.TryParse(parts[0], out var top) ? top : null,
                parts.Length > 1 && int.TryParse(parts[1], out var bot) ? bot : null);
    }
}
