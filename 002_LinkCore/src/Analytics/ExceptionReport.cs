using System;
using System.Diagnostics;
using System.Linq;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Link.Core.Analytics;

/// <summary>
/// Turns an exception into the Sentry-shaped `$exception_list` the analytics
/// ingest groups into issues, and scrubs what leaves the machine.
///
/// Two sources:
/// <list type="bullet">
/// <item><description>.NET — <see cref="FromDotNet"/>. The type, message, and
/// frames come straight from the exception. This is the reliable path.</description></item>
/// <item><description>JavaScript — <see cref="FromV8"/>, fed from the renderer's
/// error relay. Only as good as the JS stack the engine hands back.</description></item>
/// </list>
///
/// <para>Privacy: frames are stack <i>location</i> and kept (that's the
/// diagnostic); their file paths are scrubbed of our install dir and user
/// profile. The exception <b>message</b> is third-party free text and ships only
/// when the throw is ours — its innermost frame is a Link frame
/// (<see cref="ThrownByUs"/>). A .NET BCL or native error is forwarded as
/// type + stack with the message redacted.</para>
/// </summary>
public static class ExceptionReport
{
    /// <summary>
    /// Matches both "at fn (file:12:5)" and a bare "at file:12:5"; the lazy file group leaves the
    /// last two numbers as line and column.
    /// </summary>
    private static readonly Regex V8Line = new(
        @"^\s*at (?:(?<fn>.+?) \()?(?<file>.+?):(?<line>\d+):(?<col>\d+)\)?\s*$",
        RegexOptions.Compiled);
    /// <summary>
    /// The URL ends at whitespace, a quote, a closing parenthesis or a bracket, so a URL inside a
    /// frame's parentheses keeps the frame syntax.
    /// </summary>
    private static readonly Regex Url = new(@"\b(https?)://[^\s'"")\]]+", RegexOptions.Compiled | RegexOptions.IgnoreCase);
    private static readonly Regex FileUrl = new(@"\bfile:///", RegexOptions.Compiled | RegexOptions.IgnoreCase);
    /// <summary>
    /// Any drive letter's Users\name or Users/name, which covers profiles other than the current
    /// one.
    /// </summary>
    private static readonly Regex OtherUser = new(@"[A-Za-z]:[\\/]Users[\\/][^\\/\s'""]+", RegexOptions.Compiled | RegexOptions.IgnoreCase);

    public static JsonObject FromDotNet(Exception e, bool handled, string source)
    {
        var list = new JsonArray();
        // Walks outward to inner: item 0 is the outermost exception, and the chain is capped at
        // five items.
        for (Exception? ex = e; ex is not null && list.Count < 5; ex = ex.InnerException)
            list.Add(Item(ex.GetType().FullName ?? ex.GetType().Name, ex.Message, handled, DotNetFrames(ex)));
        return Props(list, source);
    }

    public static JsonObject FromV8(string? type, string? message, string? stack, bool handled, string source)
    {
        var list = new JsonArray();
        list.Add(Item(string.IsNullOrWhiteSpace(type) ? "Error" : type!, message ?? "", handled, V8Frames(stack)));
        return Props(list, source);
    }

    /// <summary>
    /// Group the same failure together: exception type + the innermost frame
    /// that is ours (or the innermost frame at all when none is), by function
    /// and file.
    /// </summary>
    public static string Fingerprint(JsonObject props)
    {
        // Only the first item, the outermost exception, decides the group.
        var ex = props["$exception_list"]?[0];
        var typ = (string?)ex?["type"] ?? "?";
        var frames = ex?["stacktrace"]?["frames"] as JsonArray;
        // Frames run outermost first, so reversing finds the innermost in_app frame. For example,
        // frames [A in_app, B, C] give A.
        var top = frames?.Reverse().FirstOrDefault(f => (bool?)f?["in_app"] == true) ?? frames?.LastOrDefault();
        return $"{typ}|{(string?)top?["function"]}|{(string?)top?["filename"]}";
    }

    private static JsonObject Props(JsonArray list, string source) => new()
    {
        ["$exception_list"] = list,
        ["$exception_source"] = source,
    };

    private static JsonObject Item(string type, string message, bool handled, JsonArray frames)
    {
        // Frames are stack location (no user content) and ship regardless; the
        // exception *message* is third-party free text and ships only when the
        // throw is ours — i.e. its innermost frame is a Link frame.
        var ours = ThrownByUs(frames);
        return new JsonObject
        {
            ["type"] = Truncate(type, 200),
            ["value"] = ours ? Truncate(Scrub(message), 1000) : "",
            ["mechanism"] = new JsonObject { ["handled"] = handled, ["synthetic"] = false },
            ["stacktrace"] = new JsonObject { ["type"] = "raw", ["frames"] = frames },
        };
    }

    /// <summary>
    /// True when the exception thrown at or through this frame list originates ours.
    /// We can't inspect the message's source assembly directly without reflecting
    /// on a type we may not hold a reference to, so the thrown frame is the proxy:
    /// if the originating (innermost) frame is in our code, its message is ours to
    /// send. A .NET BCL, native, or WebView2 throw whose innermost frame is not
    /// ours keeps its type+stack but redacts the message — that's the path where
    /// PII can land uninvited.
    /// </summary>
    private static bool ThrownByUs(JsonArray frames)
    {
        // Frames are exception-buffer-order: innermost (thrown at) is LAST, the
        // outermost catch-site frame is FIRST. Ours is where the throw originated.
        if (frames.Count > 0) return (bool?)frames[^1]?["in_app"] == true;
        return false;
    }

    private static JsonArray DotNetFrames(Exception e)
    {
        var frames = new JsonArray();
        var st = new StackTrace(e, true);
        // GetFrames lists the innermost frame first; reversing puts it last, which is the order
        // ThrownByUs and Fingerprint read.
        foreach (var f in st.GetFrames().Reverse())
        {
            var m = f.GetMethod();
            // The declaring type's namespace decides, not the assembly. A
            // System.* BCL method throwing *through* Link code must not read
            // as ours, or its inner .NET exceptions would ship messages.
            var ns = m?.DeclaringType?.Namespace ?? "";
            var jsonFrame = new JsonObject
            {
                ["platform"] = "custom",
                ["lang"] = "dotnet",
                ["function"] = m is null ? "?" : (m.DeclaringType?.FullName + "." + m.Name),
                ["in_app"] = ns.StartsWith("Link.", StringComparison.Ordinal),
            };
            var file = f.GetFileName();
            if (file is not null) { jsonFrame["filename"] = Scrub(file); jsonFrame["lineno"] = f.GetFileLineNumber(); }
            else if (m?.DeclaringType?.Assembly.GetName().Name is { } asm) jsonFrame["filename"] = asm;
            frames.Add(jsonFrame);
            // Stops after 60 frames.
            if (frames.Count >= 60) break;
        }
        return frames;
    }

    private static JsonArray V8Frames(string? stack)
    {
        var frames = new System.Collections.Generic.List<JsonObject>();
        // V8 lists the innermost frame first; lines that are not frames, such as the leading
        // message line, are skipped.
        foreach (var raw in (stack ?? "").Split('\n'))
        {
            var m = V8Line.Match(raw.TrimEnd('\r'));
            if (!m.Success) continue;
            var file = Scrub(m.Groups["file"].Value);
            frames.Add(new JsonObject
            {
                ["platform"] = "web:javascript",
                ["lang"] = "javascript",
                ["function"] = m.Groups["fn"].Success ? m.Groups["fn"].Value : "<anonymous>",
                ["filename"] = file,
                ["lineno"] = int.Parse(m.Groups["line"].Value),
                ["colno"] = int.Parse(m.Groups["col"].Value),
                // Anything outside node internals and node_modules counts as ours.
                ["in_app"] = !file.StartsWith("node:", StringComparison.Ordinal) && !file.Contains("node_modules", StringComparison.Ordinal),
            });
            if (frames.Count >= 60) break;
        }
        // Reversed so the innermost frame is last, matching the .NET frame order.
        frames.Reverse();
        return new JsonArray(frames.ToArray());
    }

    /// <summary>
    /// Strip user/install paths and other users' profiles, and reduce any URL
    /// other than localhost to its site bucket.
    /// </summary>
    public static string Scrub(string? s)
    {
        if (string.IsNullOrEmpty(s)) return "";
        s = FileUrl.Replace(s, "");
        foreach (var (raw, name) in Roots)
            if (raw.Length > 3) s = ReplaceDir(s, raw, name);
        // Runs after the current profile has become %USERPROFILE%, so this catches only other
        // users' profile paths.
        s = OtherUser.Replace(s, "%USERPROFILE%");
        return Url.Replace(s, m => m.Value.Contains("://localhost", StringComparison.OrdinalIgnoreCase) || m.Value.Contains("://127.0.0.1", StringComparison.Ordinal)
            ? m.Value
            : m.Groups[1].Value.ToLowerInvariant() + "://" + SiteOf(m.Value));
    }

    private static System.Collections.Generic.IEnumerable<(string, string)> Roots
    {
        get
        {
            // The trailing separator is trimmed so the path with and without it is replaced.
            yield return (AppContext.BaseDirectory.TrimEnd('\\', '/'), "%APP%");
            yield return (Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "%USERPROFILE%");
        }
    }

    private static string ReplaceDir(string s, string dir, string name)
    {
        s = s.Replace(dir, name, StringComparison.OrdinalIgnoreCase);
        // Stack paths may use forward slashes, so the slash-converted form is replaced as well.
        return s.Replace(dir.Replace('\\', '/'), name, StringComparison.OrdinalIgnoreCase);
    }

    // Kept in step with the in-page scrubber so a URL in a .NET frame reports
    // under the same site bucket.
    private static readonly (string, string[])[] Sites =
    {
        ("jalvinor", new[] { "jalvinor.io" }),
        ("dorvivia_demo", new[] { "dorvivia.com", "dorvivia-vitrine.pages.dev", "vitureplayground.space" }),
        ("youtube", new[] { "youtube.com", "youtu.be" }),
        ("bilibili", new[] { "bilibili.com" }),
        ("vimeo", new[] { "vimeo.com" }),
        ("meshy", new[] { "meshy.ai" }),
        ("tripo", new[] { "tripo3d.ai" }),
        ("hyper3d", new[] { "hyper3d.ai" }),
        ("sketchfab", new[] { "sketchfab.com" }),
        ("polyhaven", new[] { "polyhaven.com" }),
        ("threejs_examples", new[] { "threejs.org" }),
        ("webxr_samples", new[] { "immersive-web.github.io" }),
        ("moonrider", new[] { "moonrider.xyz" }),
    };

    private static string SiteOf(string url)
    {
        string host;
        // A string the URL pattern matched but Uri rejects is reported as other.
        try { host = new Uri(url).Host.ToLowerInvariant(); }
        catch (UriFormatException) { return "other"; }
        foreach (var (name, domains) in Sites)
            if (domains.Any(h => host == h || host.EndsWith("." + h, StringComparison.Ordinal)))
                return name;
        return "other";
    }

    /// <summary>
    /// Cuts by UTF-16 code unit, so a surrogate pair at the limit can be split.
    /// </summary>
    private static string Truncate(string s, int n) => s.Length <= n ? s : s[..n];
}
