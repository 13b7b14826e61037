/*
 * Reduces a fixed whitelist of settings to short, normalized text before and after an edit, so
 * that only keys whose values changed get reported. Snapshot reads each listed property by
 * reflection; log_export_range goes through its own lookup, and every other value goes through
 * Value, which turns booleans and ints into invariant text and squeezes strings through Norm. Diff
 * walks the whitelist in order and keeps the keys whose after-value is new or differs from before.
 */
namespace Link.Core.Analytics;

/// <summary>
/// setting_changed 的"采集前脱敏"（设计 §6.4，§4.7）：前后各抓一次白名单安全视图，
/// 只报变化的项。值归一用 <see cref="Value"/>（自由文本压为 "other"）。
/// </summary>
public static class SettingChanges
{
    /// <summary>白名单（设置属性名 → setting_key）。</summary>
    static readonly (string Prop, string Key)[] Allowed =
    {
        ("Language", "language"),
        ("ThemeMode", "theme_mode"),
        ("Glass", "glass"),
        ("BackgroundAnimation", "background_animation"),
        ("WebXrTabs", "webxr_tabs"),
        // 开发者&实验功能（§10.3.18）
        ("DeveloperMode", "developer_mode"),
        ("ExperimentalFeatures", "experimental_features"),
        ("RecordMicrophone", "record_microphone"),
        ("RecordPcSound", "record_pc_sound"),
        ("UseCamera", "use_camera"),
        ("GlassesViewScale", "glasses_view_scale"),
        ("LogExportRange", "log_export_range"),
        ("DefaultPlan", "default_plan"),
    };

    /// <summary>对白名单属性取快照（Key → 归一后的值文本）。</summary>
    public static Dictionary<string, string> Snapshot(LinkSettings s)
    {
        // Ordinal keys, matching the exact setting_key strings Diff looks up.
        var snap = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var (prop, key) in Allowed)
        {
            // A property that cannot be found yields null, which Value maps to "other".
            var v = typeof(LinkSettings).GetProperty(prop)?.GetValue(s);
            // log_export_range 取 LogExportRange 的统计名
            snap[key] = key == "log_export_range"
                ? Bundle.LogExportRange.FromKey(v as string).AnalyticsName
                : Value(v);
        }
        return snap;
    }

    /// <summary>取变化的项：after 中与 before 不同者。</summary>
    public static IReadOnlyList<(string Key, string Value)> Diff(
        IReadOnlyDictionary<string, string> before, IReadOnlyDictionary<string, string> after)
        => Allowed.Select(a => a.Key)
           .Where(k => after.TryGetValue(k, out var v) && (!before.TryGetValue(k, out var b) || b != v))
           .Select(k => (k, after[k]))
           .ToList();

    /// <summary>值归一（Custom 字段恒 ≤32 字符 [a-z0-9_]，自由文本映射为 "other"）。</summary>
    public static string Value(object v) => v switch
    {
        bool b => b ? "true" : "false",
        int i => i.ToString(System.Globalization.CultureInfo.InvariantCulture),
        string s => Norm(s),
        _ => "other",
    };

    /// <summary>
    /// Example: " Dark Mode! " becomes "dark_mode_" and then "dark_mode"; a result that is empty or
    /// longer than 32 characters becomes "other".
    /// </summary>
    static string Norm(string s)
    {
        var sb = new System.Text.StringBuilder();
        // Any character outside a–z and 0–9 after lowercasing becomes an underscore.
        foreach (var c in s.Trim().ToLowerInvariant())
            sb.Append(c is (>= 'a' and <= 'z') or (>= '0' and <= '9') ? c : '_');
        var t = sb.ToString().Trim('_');
        return t is { Length: > 0 and <= 32 } ? t : "other";
    }
}
