/*
 * Tracks one app session at a time, plus per-screen and browse dwell time, from window visibility,
 * focus, XR state and time since last input, and reports events through the injected Emit
 * delegate. Every public entry point first calls Accumulate, which advances the shared _last
 * timestamp and credits the elapsed seconds to the state as it was before the change. A session
 * starts once the window is visible or XR is active, and Tick ends it after 30 minutes with
 * neither, or splits it at 24 hours. End emits the browse summary and then session_end; Snapshot
 * saves the same properties so that Recover can replay them as an unclean end.
 */
using System.Text.Json.Nodes;

namespace Link.Core.Analytics;

/// <summary>
/// App 会话追踪器 + 页面停留追踪器（设计 §4.7/§4.9.1/§4.9.2）。进群即会话；窗口
/// 可见或沉浸式 XR 即在线（XR 开窗也算在线）。纯逻辑：时钟、最近输入间隔、
/// 丢弃计数均由外壳注入，可用伪造时钟测试。
/// </summary>
public sealed class SessionTracker
{
    /// <summary>发出一条事件。session_id 直接作参数传递（§6.3 线程归因）。</summary>
    public delegate void Emit(string name, JsonObject props, DateTime atUtc, string sessionId);

    /// <summary>不活跃结束阈值（N=30min）。</summary>
    public static readonly TimeSpan IdleEnd = TimeSpan.FromMinutes(30);
    /// <summary>总时长断裂阈值（M=24h）。</summary>
    public static readonly TimeSpan MaxLength = TimeSpan.FromHours(24);
    /// <summary>用户活跃判定：最近输入距今 &lt; T=2min。</summary>
    public static readonly TimeSpan UserIdleAfter = TimeSpan.FromMinutes(2);

    private readonly Func<DateTime> _clock; // UTC
    /// <summary>
    /// Time since the last user input, checked against UserIdleAfter; the default of zero makes the
    /// user always count as active.
    /// </summary>
    private readonly Func<TimeSpan> _sinceInput;
    /// <summary>
    /// Called only on the End path; Snapshot passes takeDropped false so the count is not consumed
    /// before the real end.
    /// </summary>
    private readonly Func<long> _takeDropped;
    private readonly Emit _emit;

    // ---------- 会话 ----------
    private bool _visible, _focused, _xr;
    /// <summary>
    /// Time of the last Accumulate call; it advances even without a session, so time spent outside
    /// a session is dropped and never credited to the next one.
    /// </summary>
    private DateTime _last;
    private DateTime _start;
    /// <summary>
    /// Set while neither visible nor in XR; Tick measures IdleEnd from it.
    /// </summary>
    private DateTime? _inactiveSince;
    /// <summary>
    /// Kept as fractional seconds and rounded only when emitted.
    /// </summary>
    private double _visibleS, _activeS, _xrS, _screenActiveS;
    private int _shows;
    private string _screen;
    /// <summary>Browse 停留汇总的页面名（§10.3.15）。</summary>
    public const string BrowseScreen = "browse";
    private readonly Dictionary<string, int> _browseCounts = new();
    /// <summary>
    /// Active seconds per validated site name, reset on each session start.
    /// </summary>
    private readonly Dictionary<string, double> _siteActiveS = new();
    private double _browseActiveS;
    /// <summary>
    /// _tabsNow survives between sessions and seeds _tabsMax when a session starts.
    /// </summary>
    private int _tabsNow, _tabsMax;
    private string _browseSite;

    /// <summary>当前会话 id（generation）；null = 无会话。</summary>
    public string Id { get; private set; }

    /// <summary>
    /// _last starts at construction, so the first interval is measured from here.
    /// </summary>
    public SessionTracker(Emit emit, Func<DateTime> clock = null,
                          Func<TimeSpan> sinceInput = null, Func<long> takeDropped = null)
    {
        _emit = emit;
        _clock = clock ?? (() => DateTime.UtcNow);
        _sinceInput = sinceInput ?? (() => TimeSpan.Zero);
        _takeDropped = takeDropped ?? (() => 0);
        _last = _clock();
    }

    /// <summary>窗口可见/焦点变化（Gui.OnWindowStateChange 转发）。</summary>
    public void Window(bool visible, bool focused, string entry = "other")
    {
        // Accumulate before changing flags so the elapsed time goes to the old state.
        var now = Accumulate();
        // Only a hidden-to-visible edge counts as a show; when that edge starts a session,
        // StartSession sets the count instead, hence the else-if.
        bool reShow = visible && !_visible;
        _visible = visible;
        _focused = visible && focused;
        if (Id == null && (_visible || _xr))
            StartSession(now, "window", entry);   // start 上报装载瞬间的 entry（设计 §4.7）
        else if (reShow)
            _shows++;
        // The ??= keeps the first hide time, so repeated hidden reports do not push the idle
        // deadline back.
        UpdateInactive(now);
    }

    /// <summary>沉浸式 XR 用量变化（启动/退出/切场景，无论窗口开闭）。</summary>
    public void Xr(bool active)
    {
        // Repeated reports of the same state are ignored without accumulating.
        if (active == _xr) return;
        var now = Accumulate();
        _xr = active;
        if (Id == null && (_visible || _xr))
            StartSession(now, "xr", _visible ? "other" : "xr_app");
        UpdateInactive(now);
    }

    /// <summary>定时心跳：不活跃/总时长结束判定。无论在线与否都跑。</summary>
    public void Tick()
    {
        var now = Accumulate();
        if (Id == null) return;
        // Example: hidden at 10:00 and ticked at 10:30; the session ends stamped 10:00, so
        // duration_s excludes the idle half hour.
        if (_inactiveSince is { } since && now - since >= IdleEnd)
            End("idle", since); // 以不活跃起点计时长（§4.7）
        else if (now - _start >= MaxLength)
        {
            // After the split, a still-online app gets a fresh session with a new Id and zeroed
            // counters.
            End("max_duration", now);          // 断裂仍计时（§5.5）
            if (_visible || _xr)
                StartSession(now, _xr && !_visible ? "xr" : "window", "other");
        }
    }

    /// <summary>页面路由 <c>$screen_name</c>（§4.9.1）：变化才返回自动采集属性，结算上一个。</summary>
    public JsonObject Screen(string name)
    {
        Accumulate();
        // An unchanged name returns null and leaves the screen timer running.
        if (name == _screen) return null;
        var p = new JsonObject { ["$screen_name"] = name };
        if (_screen != null)
        {
            p["prev_screen"] = _screen;
            p["prev_screen_active_s"] = (int)Math.Round(_screenActiveS);
        }
        _screen = name;
        _screenActiveS = 0;
        return p;
    }

    /// <summary>Browse 页面打点（§10.3.15）：合规计数增量 + 标签数快照
    /// （最大 + 当前）+ 当前站点名（仅 ≤32 字符的 [a-z0-9_] 才记，否则 null；
    /// site 为 null 时保持不变）。</summary>
    public void Browse(string site, int? tabs, IReadOnlyDictionary<string, int> counts)
    {
        Accumulate();
        if (site != null)
            _browseSite = site is { Length: > 0 and <= 32 } && site.All(c => c is >= 'a' and <= 'z' or >= '0' and <= '9' or '_')
                ? site : null;
        if (tabs is >= 0 and < 10000)
        {
            _tabsNow = tabs.Value;
            // The maximum only grows inside a session, but the current count is still recorded for
            // seeding the next one.
            if (Id != null) _tabsMax = Math.Max(_tabsMax, _tabsNow);
        }
        if (Id == null || counts == null) return;
        foreach (var (k, n) in counts)
            if (n is > 0 and < 10000 && Array.IndexOf(BrowseCounts, k) >= 0) _browseCounts[k] = _browseCounts.GetValueOrDefault(k) + n;
    }
    static readonly string[] BrowseCounts = { "pages_loaded_count", "tabs_opened_count",
        "bookmarks_added_count", "downloads_started_count", "enter_xr_offered_count",
        "video360_offered_count", "model_xr_offered_count" };

    /// <summary>End 时发 browse 汇总再发 session_end（设计 §10.3.15）：未给时刻时先 Accumulate
    /// 把到此刻的活跃秒累计进去。</summary>
    public void End(string reason, DateTime? atUtc = null)
    {
        var sid = Id; if (sid == null) return;
        // An explicit time, as on the idle path, skips accumulation so nothing past that moment is
        // added.
        var now = atUtc ?? Accumulate();
        _emit("browse:usage_summary", BrowseProps(), now, sid);
        _emit("app:session_end", EndProps(now, reason), now, sid);
        // Cleared last so both events carry the ending session's id.
        Id = null;
    }

    /// <summary>当前会话状态（落盘用，设计 §10.1.3.3）；无会话返回 null。
    /// 快照记截至 now 的累计值：进程突然死时下次启动可据此还原用量。</summary>
    public JsonObject Snapshot()
    {
        var id = Id; if (id == null) return null;
        var now = Accumulate();
        // Same fields as a real end, marked unclean, without taking the dropped count.
        var o = EndProps(now, "unclean", false);
        o["session_id"] = id;
        // The round-trip "O" format matches Recover's RoundtripKind parse.
        o["at"] = now.ToString("O");
        o["browse"] = BrowseProps();
        return o;
    }

    /// <summary>启动恢复（§10.1.3.1 ②）：快照 JSON → unclean 的 session_end；
    /// 解析失败返回 false。</summary>
    public static bool Recover(string snapshotJson, Emit emit)
    {
        // Any malformed input returns false: invalid JSON, a non-string id or time, or an
        // unparsable time.
        try
        {
            if (JsonNode.Parse(snapshotJson) is not JsonObject o
                || (string)o["session_id"] is not { } id
                || (string)o["at"] is not { } atStr
                || !DateTime.TryParse(atStr, null, System.Globalization.DateTimeStyles.RoundtripKind, out var at))
                return false;
            // Snapshot-only fields are stripped so the rest matches the EndProps shape.
            o.Remove("session_id"); o.Remove("at");
            var br = o["browse"] as JsonObject; o.Remove("browse");
            o["end_reason"] = "unclean";
            // browse 汇总先发（与 End() 同）。
            if (br != null) emit("browse:usage_summary", br, at.ToUniversalTime(), id);
            emit("app:session_end", o, at.ToUniversalTime(), id);
            return true;
        }
        catch (System.Text.Json.JsonException) { return false; }
        catch (System.InvalidOperationException) { return false; }
        catch (System.FormatException) { return false; }
    }

    /// <summary>end 属性（设计 §6.4.9 采集字段）。</summary>
    JsonObject EndProps(DateTime at, string reason, bool takeDropped = true) => new()
    {
        ["duration_s"] = (int)Math.Max(0, (at - _start).TotalSeconds),
        ["visible_s"] = (int)Math.Round(_visibleS),
        ["active_s"] = (int)Math.Round(_activeS),
        ["xr_s"] = (int)Math.Round(_xrS),
        ["window_show_count"] = _shows,
        // 快照路径不取计数——否则被取走即丢（§10.3.10）
        ["telemetry_dropped_count"] = takeDropped ? _takeDropped() : 0L,
        ["end_reason"] = reason,
    };

    /// <summary>browse 汇总属性（§10.3.15）。</summary>
    JsonObject BrowseProps()
    {
        // Every whitelisted count is written, as 0 when unseen, so summaries have a fixed shape.
        var b = new JsonObject();
        foreach (var k in BrowseCounts) b[k] = _browseCounts.GetValueOrDefault(k);
        b["tabs_max"] = _tabsMax;
        b["browse_active_s"] = (int)Math.Round(_browseActiveS);
        // Ordinal order keeps output stable; sites that round to under one second are left out.
        foreach (var (site, s) in _siteActiveS.OrderBy(kv => kv.Key, StringComparer.Ordinal))
            if (Math.Round(s) >= 1) b["site_active_s_" + site] = (int)Math.Round(s);
        return b;
    }

    void StartSession(DateTime now, string trigger, string entry)
    {
        Id = Uuid7.NewString(new DateTimeOffset(now));
        _start = now;
        _visibleS = _activeS = _xrS = 0;
        // Starts at 1 when visible, because Window skips the show increment on the call that
        // starts the session.
        _shows = _visible ? 1 : 0;
        _browseCounts.Clear(); _siteActiveS.Clear(); _browseActiveS = 0;
        _tabsMax = _tabsNow;
        // Weekday maps Monday–Saturday to 1–6 and Sunday to 7.
        var lt = now.ToLocalTime();
        _emit("app:session_start", new JsonObject
        {
            ["trigger"] = trigger,
            ["entry"] = entry,
            // 本地时间分量（§4.7 跨时区）
            ["local_hour"] = lt.Hour,
            ["local_weekday"] = lt.DayOfWeek == DayOfWeek.Sunday ? 7 : (int)lt.DayOfWeek,
        }, now, Id);
    }

    void UpdateInactive(DateTime now)
    {
        if (_visible || _xr) _inactiveSince = null;
        else _inactiveSince ??= now;
    }

    /// <summary>推进时间轴并按当前状态累计活跃秒。</summary>
    DateTime Accumulate()
    {
        var now = _clock();
        // Clamped so a clock that steps backwards adds no negative time.
        var dt = Math.Max(0, (now - _last).TotalSeconds);
        _last = now;
        if (Id == null) return now;
        bool userActive = _sinceInput() < UserIdleAfter;
        if (_visible) _visibleS += dt;
        // Example: visible, focused, input a minute ago, 10 s elapsed, on "browse" with site
        // "news" adds 10 to active, screen, browse and news time; losing focus or going two
        // minutes without input stops all four, while visible time keeps growing.
        if (_visible && _focused && userActive) { _activeS += dt; _screenActiveS += dt; if (_screen == BrowseScreen) { _browseActiveS += dt; if (_browseSite != null) _siteActiveS[_browseSite] = _siteActiveS.GetValueOrDefault(_browseSite) + dt; } }
        // XR time counts whether or not the window is visible.
        if (_xr) _xrS += dt;
        return now;
    }
}
