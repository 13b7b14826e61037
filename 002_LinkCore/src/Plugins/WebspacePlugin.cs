using System.Diagnostics;
using System.IO.Compression;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Link.Core.Benchmark;
using Microsoft.Win32;

namespace Link.Core.Plugins;

/// <summary>
/// A locally bundled Webspace build zip. <see cref="Version"/> is read from
/// <c>extension/manifest.json</c> inside the zip, not from its filename.
/// </summary>
public sealed record PluginPackage(string ZipPath, string Version);

/// <summary>
/// Installation, registration and status of the Webspace (viturexr) browser plugin.
/// </summary>
[SupportedOSPlatform("windows")]
public static class WebspacePlugin
{
    public const string PackagePrefix = "dorvivia-webxr-browser-plugin";

    private const string ProtocolKey = @"Software\Classes\viturexr";

    /// <summary>
    /// Where the control handler and protocol launcher are installed. Falls back to
    /// ProgramData when the per-user location is not a plain path.
    /// </summary>
    public static string InstallDir
    {
        get
        {
            var preferred = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DORVIVIA", "Webspace");
            // Only the path is tested here; nothing is created. Callers get ProgramData when the
            // user profile path contains spaces or non-ASCII characters.
            return IsPlainPath(preferred) ? preferred : Path.Combine(LinkPaths.ProgramData, "DORVIVIA", "Webspace");
        }
    }

    public static string ExtensionDir => Path.Combine(InstallDir, "extension");
    public static string ProtocolHandler => Path.Combine(InstallDir, "scripts", "xr-protocol.ps1");

    /// <summary>
    /// True when <paramref name="path"/> is pure 7-bit ASCII with no spaces.
    /// </summary>
    public static bool IsPlainPath(string path) => path.All(c => c < 128 && c != ' ');

    /// <summary>
    /// Newest usable Webspace build among the bundled zips and the ones the updater
    /// downloaded into LinkData; the higher manifest version wins.
    /// </summary>
    public static PluginPackage? FindPackage() => FindPackage([.. BundledDirs(), DownloadDir]);

    /// <summary>
    /// A Webspace build shipped with Link.
    /// </summary>
    public static PluginPackage? BundledPackage() => FindPackage([.. BundledDirs()]);

    public static string DownloadDir => Path.Combine(LinkPaths.ComponentsDir, "webspace");

    private static List<string> BundledDirs()
    {
        var dirs = new List<string> { Path.Combine(AppContext.BaseDirectory, "plugins", "webspace") };
        var repo = OfficialApps.RepositoryRoot;
        if (repo is not null)
        {
            dirs.Add(Path.Combine(repo, "installer", "input", "webspace"));
        }
        return dirs;
    }

    /// <summary>
    /// Missing directories are skipped and unreadable zips are dropped. When versions tie,
    /// OrderByDescending is stable, so the zip found first wins, which favours BundledDirs ahead of
    /// DownloadDir.
    /// </summary>
    public static PluginPackage? FindPackage(IEnumerable<string> dirs) => dirs
        .Where(Directory.Exists)
        .SelectMany(d => Directory.EnumerateFiles(d, PackagePrefix + "*.zip"))
        .Select(ReadPackage)
        .Where(p => p is not null)
        .OrderByDescending(p => p!.Version, VersionComparer.Instance)
        .FirstOrDefault();

    /// <summary>
    /// Reads the version from the zip's <c>extension/manifest.json</c> without unpacking it.
    /// Returns null if <paramref name="zipPath"/> is not a Webspace build.
    /// </summary>
    public static PluginPackage? ReadPackage(string zipPath)
    {
        try
        {
            // Any failure while opening or parsing, such as a corrupt zip, bad JSON or a
            // non-string version, is caught below and treated as "not a Webspace build", so one
            // bad file cannot stop the search.
            using var zip = ZipFile.OpenRead(zipPath);
            var entry = zip.Entries.FirstOrDefault(e => IsManifestEntry(e.FullName));
            if (entry is null)
            {
                return null;
            }
            using var s = entry.Open();
            var version = ReadManifestVersion(s);
            // A manifest without "version" also disqualifies the zip, because the version is what
            // FindPackage ranks packages by.
            return version is null ? null : new PluginPackage(zipPath, version);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Version recorded in the installed extension's manifest, or null if absent.</summary>
    public static string? InstalledVersion()
    {
        try
        {
            using var s = File.OpenRead(Path.Combine(ExtensionDir, "manifest.json"));
            return ReadManifestVersion(s);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// The zip nests the extension as <c>extension/manifest.json</c>; tolerate the files
    /// being at the zip root or under a single wrapping folder.
    /// </summary>
    private static bool IsManifestEntry(string name)
    {
        var norm = name.Replace('\\', '/');
        if (norm.Equals("extension/manifest.json", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }
        // Accepts "extension/manifest.json" either at the root or under exactly one wrapping
        // folder ("wrap/extension/manifest.json" has two slashes). Deeper nesting is rejected,
        // which matches the single-level unwrap InstallFiles depends on.
        return norm.EndsWith("/extension/manifest.json", StringComparison.OrdinalIgnoreCase)
            && norm.Count(c => c == '/') == 2;
    }

    private static string? ReadManifestVersion(Stream s)
    {
        using var doc = JsonDocument.Parse(s);
        return doc.RootElement.TryGetProperty("version", out var v) ? v.GetString() : null;
    }

    /// <summary>
    /// Unpacks the extension over <see cref="InstallDir"/> and registers the protocol.
    /// </summary>
    public static void Install(PluginPackage package)
    {
        InstallFiles(package, InstallDir);
        RegisterProtocol();
    }

    /// <summary>
    /// Unpacks <paramref name="package"/> over <paramref name="dest"/>. Testable: touches no
    /// registry and no browser, and <paramref name="dest"/> need not be
    /// <see cref="InstallDir"/>.
    /// </summary>
    public static void InstallFiles(PluginPackage package, string dest)
    {
        Directory.CreateDirectory(dest);
        // The staging folder is a sibling of dest, which keeps the later moves within one volume.
        // A leftover from an earlier failed run is removed first, because ExtractToDirectory
        // throws when the files already exist.
        var stage = Path.Combine(Path.GetDirectoryName(dest)!, "Webspace.new");
        if (Directory.Exists(stage))
        {
            Directory.Delete(stage, recursive: true);
        }
        ZipFile.ExtractToDirectory(package.ZipPath, stage);
        try
        {
            // Tolerate a single wrapping folder.
            var root = stage;
            // Descends only while a level holds exactly one folder and no files. The loop ends at
            // the first level that has an "extension" folder, or at one that cannot be unwrapped.
            // The manifest check below then rejects a zip with no usable layout.
            while (!Directory.Exists(Path.Combine(root, "extension")))
            {
                var sub = Directory.GetDirectories(root);
                if (sub.Length != 1 || Directory.GetFiles(root).Length != 0)
                {
                    break;
                }
                root = sub[0];
            }
            if (!File.Exists(Path.Combine(root, "extension", "manifest.json")))
            {
                throw new InvalidDataException($"extension/manifest.json not found in {Path.GetFileName(package.ZipPath)}");
            }

            // Clearing dest only starts after the package is validated, so a bad zip leaves the
            // existing install untouched. "logs" is kept across reinstalls.
            foreach (var entry in Directory.EnumerateFileSystemEntries(dest))
            {
                if (Path.GetFileName(entry).Equals("logs", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                if (Directory.Exists(entry))
                {
                    Directory.Delete(entry, recursive: true);
                }
                else
                {
                    File.Delete(entry);
                }
            }

            foreach (var entry in Directory.EnumerateFileSystemEntries(root))
            {
                var dst = Path.Combine(dest, Path.GetFileName(entry));
                if (Directory.Exists(entry))
                {
                    Directory.Move(entry, dst);
                }
                else
                {
                    File.Move(entry, dst);
                }
            }
        }
        finally
        {
            // Cleanup is best effort so that a locked staging file cannot hide the real exception
            // from the try block. After a successful move the staging folder holds little or
            // nothing.
            try { Directory.Delete(stage, recursive: true); } catch { }
        }
    }

    /// <summary>
    /// Registers <c>viturexr://</c> for the current user. Uses the .NET registry API (not
    /// <c>reg.exe</c>) so the <c>%1</c> is stored literally. The command launches through
    /// <c>powershell.exe</c>.
    /// </summary>
    public static void RegisterProtocol()
    {
        using (var key = Registry.CurrentUser.CreateSubKey(ProtocolKey)!)
        {
            key.SetValue("", "URL:DORVIVIA XR Launcher");
            key.SetValue("URL Protocol", "");
            using var cmd = Registry.CurrentUser.CreateSubKey(ProtocolKey + @"\shell\open\command")!;
            cmd.SetValue("", ProtocolCommand(ProtocolHandler));
        }
    }

    /// <summary>The registered protocol command, exactly as the browser runs it.</summary>
    public static string ProtocolCommand(string handler) =>
        $"powershell.exe -NoProfile -WindowStyle Hidden -ExecutionPolicy Bypass -File \"{handler}\" \"%1\"";

    /// <summary>The handler path currently registered, or null if unregistered.</summary>
    public static string? RegisteredHandler()
    {
        using var cmd = Registry.CurrentUser.OpenSubKey(ProtocolKey + @"\shell\open\command");
        return cmd?.GetValue("") is string s ? HandlerFromCommand(s) : null;
    }

    public static string? HandlerFromCommand(string command)
    {
        // Pulls the quoted path that follows -File out of a command in the ProtocolCommand format.
        // Null for any other shape.
        var m = System.Text.RegularExpressions.Regex.Match(command, @"-File\s+""([^""]+)""");
        return m.Success ? m.Groups[1].Value : null;
    }

    // ---------------------------------------------------------------- shortcut / start

    /// <summary>
    /// Desktop shortcut: a .url file, no COM, that runs the viturexr:// protocol.
    /// </summary>
    public static string DesktopShortcutPath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "DORVIVIA XR Browser.url");

    public static string ShortcutIconPath =>
        Path.Combine(Path.GetDirectoryName(InstallDir)!, "webspace-xr-browser.ico");

    /// <summary>
    /// The start page for the given time zone: Bing in China time zones, Google elsewhere.
    /// </summary>
    public static string StartPageUrl(string timeZoneId) =>
        timeZoneId is "China Standard Time" or "Asia/Shanghai" or "Asia/Urumqi"
            ? "https://www.bing.com/"
            : "https://www.google.com/";

    /// <summary>
    /// The protocol URI for a launch. <paramref name="then"/> is an optional follow-up page.
    /// </summary>
    public static string LaunchUri(string url, BrowserInfo browser, string language, string? then = null) =>
        "viturexr://open?url=" + Uri.EscapeDataString(url)
        + (then != null ? "&then=" + Uri.EscapeDataString(then) : "")
        + "&browser=" + browser.Scheme
        + "&lang=" + (language.StartsWith("zh", StringComparison.OrdinalIgnoreCase) ? "zh" : "en");

    /// <summary>
    /// The .url file content, with an icon when <paramref name="iconPath"/> is given.
    /// </summary>
    public static string ShortcutContent(string uri, string? iconPath)
    {
        var sb = new System.Text.StringBuilder();
        sb.Append("[InternetShortcut]\r\n").Append("URL=").Append(uri).Append("\r\n");
        if (iconPath != null)
        {
            sb.Append("IconFile=").Append(iconPath).Append("\r\nIconIndex=0\r\n");
        }
        return sb.ToString();
    }

    public static bool HasDesktopShortcut() => File.Exists(DesktopShortcutPath);

    /// <summary>
    /// Rewrites an existing shortcut only when its URL line differs from the current one.
    /// </summary>
    public static void UpdateDesktopShortcutIfStale(BrowserInfo browser, string language)
    {
        if (!HasDesktopShortcut())
        {
            return;
        }
        var want = "URL=" + LaunchUri(HubUrl(language), browser, language, StartPageUrl(TimeZoneInfo.Local.Id));
        // Compares whole lines, so any change in browser, language, time zone or hub URL rewrites
        // the shortcut. An unchanged file is left alone.
        if (!File.ReadLines(DesktopShortcutPath).Contains(want))
        {
            CreateDesktopShortcut(browser, language);
        }
    }

    /// <summary>
    /// Writes the .url shortcut and the XR-glasses icon next to the install. The icon is
    /// optional: if it cannot be written, the shortcut goes without it.
    /// </summary>
    public static void CreateDesktopShortcut(BrowserInfo browser, string language)
    {
        string? icon = null;
        try
        {
            WriteIcon(Path.Combine(ExtensionDir, "icons"), ShortcutIconPath);
            icon = ShortcutIconPath;
        }
        catch { }
        var uri = LaunchUri(HubUrl(language), browser, language, StartPageUrl(TimeZoneInfo.Local.Id));
        // Written as ASCII. LaunchUri escapes its parameters, but a non-ASCII icon path would be
        // mangled. That case arises only when InstallDir is not a plain path, and InstallDir
        // avoids that where it can.
        File.WriteAllText(DesktopShortcutPath, ShortcutContent(uri, icon), Encoding.ASCII);
    }

    /// <summary>
    /// Packs the extension's icon PNGs (16/32/48/128 px) into a single .ico image.
    /// </summary>
    public static void WriteIcon(string iconsDir, string icoPath)
    {
        // (size, png-bytes) for each size that exists.
        var images = new[] { 16, 32, 48, 128 }
            .Select(n => (n, file: Path.Combine(iconsDir, n + ".png")))
            .Where(x => File.Exists(x.file))
            .Select(x => (x.n, data: File.ReadAllBytes(x.file)))
            .ToList();
        if (images.Count == 0)
        {
            throw new FileNotFoundException($"no icon png in {iconsDir}");
        }

        using var fs = File.Create(icoPath);
        using var w = new BinaryWriter(fs);
        w.Write((ushort)0);                // reserved
        w.Write((ushort)1);                // icon, not cursor
        w.Write((ushort)images.Count);
        // Every image's data offset comes after the 6-byte header and all directory entries. With
        // four images the first PNG starts at 6 + 64 = 70, and each later one follows the end of
        // the previous one.
        var offset = 6 + 16 * images.Count; // header + one 16-byte entry per image
        foreach (var (n, data) in images)
        {
            // Icon directory width and height are single bytes, and 0 stands for 256. The sizes
            // used here are all below 256, so each is written as it is.
            w.Write((byte)(n >= 256 ? 0 : n)); // width  (0 means 256)
            w.Write((byte)(n >= 256 ? 0 : n)); // height
            w.Write((byte)0);                  // colours, none
            w.Write((byte)0);                  // reserved
            w.Write((ushort)1);                // planes
            w.Write((ushort)32);               // bits per pixel
            // Each PNG is embedded whole, so the entry's size is the file length and the offset
            // points to where its bytes are written in the second loop. Both loops must go in the
            // same order.
            w.Write(data.Length);
            w.Write(offset);
            offset += data.Length;
        }
        foreach (var (_, data) in images)
        {
            w.Write(data);
        }
    }

    /// <summary>
    /// The unpacked extension's id derived from the install path: the first 32 hex chars of
    /// SHA-256 over the UTF-16LE path, each nibble added to 'a'. Drive letter uppercased,
    /// no trailing backslash.
    /// </summary>
    public static string ExtensionId(string path)
    {
        // Canonicalizes the path before hashing, so the id is stable however the caller spells it:
        // relative parts are resolved, a trailing backslash is dropped and the drive letter is
        // uppercased. "c:\X\" and "C:\X" hash alike.
        var p = Path.GetFullPath(path).TrimEnd('\\');
        if (p.Length >= 2 && p[1] == ':')
        {
            p = char.ToUpperInvariant(p[0]) + p[1..];
        }
        var hash = SHA256.HashData(Encoding.Unicode.GetBytes(p));
        var sb = new StringBuilder(32);
        // Only the first 16 bytes of the 32-byte digest are used, and each byte yields two
        // letters, so the id is always 32 characters in 'a'..'p'. A first byte of 0x3F becomes
        // "dp" (3 -> 'd', 15 -> 'p').
        foreach (var b in hash.Take(16))
        {
            sb.Append((char)('a' + (b >> 4)));
            sb.Append((char)('a' + (b & 0xF)));
        }
        return sb.ToString();
    }

    // ---------------------------------------------------------------- browser handling

    /// <summary>
    /// Installed Edge and Chrome, Edge first.
    /// </summary>
    public static IReadOnlyList<BrowserInfo> DetectBrowsers()
    {
        var list = new List<BrowserInfo>();
        var localApp = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var pf = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        var pfx86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);

        var edge = FirstExisting(
            Path.Combine(pfx86, @"Microsoft\Edge\Application\msedge.exe"),
            Path.Combine(pf, @"Microsoft\Edge\Application\msedge.exe"));
        if (edge != null)
        {
            list.Add(new BrowserInfo(BrowserKind.Edge, edge,
                Path.Combine(localApp, @"Microsoft\Edge\User Data"), "edge"));
        }

        var chrome = FirstExisting(
            Path.Combine(pf, @"Google\Chrome\Application\chrome.exe"),
            Path.Combine(pfx86, @"Google\Chrome\Application\chrome.exe"),
            Path.Combine(localApp, @"Google\Chrome\Application\chrome.exe"));
        if (chrome != null)
        {
            list.Add(new BrowserInfo(BrowserKind.Chrome, chrome,
                Path.Combine(localApp, @"Google\Chrome\User Data"), "chrome"));
        }
        return list;
    }

    private static string? FirstExisting(params string[] paths) => paths.FirstOrDefault(File.Exists);

    /// <summary>
    /// The user's HTTP default browser, or null when it is neither Edge nor Chrome (or unknown).
    /// </summary>
    public static BrowserKind? DefaultBrowser()
    {
        using var k = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\Shell\Associations\UrlAssociations\http\UserChoice");
        var prog = k?.GetValue("ProgId") as string ?? "";
        // Matches on the ProgId text, so any Edge or Chrome channel counts. Edge is checked first.
        // A missing key gives "", which returns null.
        if (prog.Contains("Edge", StringComparison.OrdinalIgnoreCase) || prog.StartsWith("MSEdge", StringComparison.OrdinalIgnoreCase))
        {
            return BrowserKind.Edge;
        }
        if (prog.Contains("Chrome", StringComparison.OrdinalIgnoreCase))
        {
            return BrowserKind.Chrome;
        }
        return null;
    }

    /// <summary>The Extensions page of <paramref name="browser"/>, where users load the unpacked plugin.</summary>
    public static string ExtensionsUrl(BrowserInfo browser) => browser.Scheme + "://extensions";

    /// <summary>
    /// Opens the browser's Extensions page in a new window.
    /// </summary>
    public static bool OpenExtensionsPage(BrowserInfo browser) =>
        BrowserAddressBar.OpenInNewWindow(browser.Exe, ExtensionsUrl(browser));

    public static string HubUrl(string language) =>
        "https://hub.webspace.example/" + (language.StartsWith("zh", StringComparison.OrdinalIgnoreCase) ? "zh" : "en");

    /// <summary>Opens a page normally in <paramref name="browser"/>.</summary>
    public static void OpenPage(BrowserInfo browser, string url)
    {
        // Runs the browser executable directly instead of using shell execution, so the page opens
        // in that browser rather than the default one.
        var psi = new ProcessStartInfo(browser.Exe, url) { UseShellExecute = false };
        Process.Start(psi)?.Dispose();
    }

    /// <summary>
    /// Reads whether the plugin is loaded into <paramref name="browser"/>, from the last used
    /// profile's <c>Secure Preferences</c> and <c>Preferences</c>.
    /// </summary>
    public static BrowserPluginState ReadState(BrowserInfo browser, string extensionDir)
    {
        // Falls back to "Default" when Local State is missing or records no last-used profile.
        // Other profiles are never inspected.
        var profile = LastUsedProfile(browser.UserDataDir) ?? "Default";
        var profileDir = Path.Combine(browser.UserDataDir, profile);
        var secure = TryReadJson(Path.Combine(profileDir, "Secure Preferences"));
        var prefs = TryReadJson(Path.Combine(profileDir, "Preferences"));
        try
        {
            // Neither preference file is readable, so the result is reported with its fourth field
            // set to false. Evaluate always passes true.
            if (secure == null && prefs == null)
            {
                return new BrowserPluginState(false, PluginLoad.NotLoaded, Array.Empty<string>(), false, null);
            }
            return Evaluate(extensionDir, secure?.RootElement, prefs?.RootElement);
        }
        finally
        {
            secure?.Dispose();
            prefs?.Dispose();
        }
    }

    /// <summary>Pure reading of a profile's preference documents; the seam tests drive.</summary>
    public static BrowserPluginState Evaluate(string extensionDir, JsonElement? secure, JsonElement? prefs)
    {
        var devMode = (secure is { } s && DevMode(s)) || (prefs is { } p && DevMode(p));
        var id = ExtensionId(extensionDir);

        var load = PluginLoad.NotLoaded;
        string? loadedVersion = null;
        var otherPaths = new List<string>();
        // Secure Preferences is read before Preferences. Once any entry for the id is enabled it
        // stays Loaded, and the first recorded service-worker version is kept.
        foreach (var root in new[] { secure, prefs })
        {
            if (root is not { } r)
            {
                continue;
            }
            if (!r.TryGetProperty("extensions", out var ext) || !ext.TryGetProperty("settings", out var settings) || settings.ValueKind != JsonValueKind.Object)
            {
                continue;
            }
            foreach (var e in settings.EnumerateObject())
            {
                if (e.Value.ValueKind != JsonValueKind.Object)
                {
                    continue;
                }
                var path = e.Value.TryGetProperty("path", out var pp) && pp.ValueKind == JsonValueKind.String ? pp.GetString() : null;
                if (e.Name == id)
                {
                    // A non-empty disable_reasons (array or non-zero number) marks the extension disabled.
                    var disabled = e.Value.TryGetProperty("disable_reasons", out var dr) && (
                        (dr.ValueKind == JsonValueKind.Array && dr.GetArrayLength() > 0)
                        || (dr.ValueKind == JsonValueKind.Number && dr.GetInt32() != 0));
                    if (load != PluginLoad.Loaded)
                    {
                        load = disabled ? PluginLoad.Disabled : PluginLoad.Loaded;
                    }
                    loadedVersion ??= RunningVersion(e.Value);
                    continue;
                }
                // Collects other unpacked copies that look like Webspace but sit at a different
                // path, and so carry a different id. Paths are de-duplicated case-insensitively
                // across both files.
                if (path is not null && IsUnpacked(e.Value) && LooksLikeWebspace(path) && !otherPaths.Contains(path, StringComparer.OrdinalIgnoreCase))
                {
                    otherPaths.Add(path);
                }
            }
        }
        return new BrowserPluginState(devMode, load, otherPaths, true, loadedVersion);
    }

    /// <summary>
    /// The version of the extension's registered service worker, or null when none is recorded.
    /// </summary>
    private static string? RunningVersion(JsonElement e)
    {
        if (e.TryGetProperty("service_worker_registration_info", out var swi)
            && swi.ValueKind == JsonValueKind.Object
            && swi.TryGetProperty("version", out var sv)
            && sv.ValueKind == JsonValueKind.String)
        {
            return sv.GetString();
        }
        return null;
    }

    private static bool DevMode(JsonElement root) =>
        root.TryGetProperty("extensions", out var e)
        && e.TryGetProperty("ui", out var ui)
        && ui.TryGetProperty("developer_mode", out var dm)
        && dm.ValueKind == JsonValueKind.True;

    /// <summary>
    /// Chromium's <c>Manifest::Location::kUnpacked</c>.
    /// </summary>
    private static bool IsUnpacked(JsonElement e) =>
        e.TryGetProperty("location", out var l) && l.ValueKind == JsonValueKind.Number && l.GetInt32() == 4;

    private static bool LooksLikeWebspace(string path) =>
        File.Exists(Path.Combine(path, "xr", "spread.js")) && File.Exists(Path.Combine(path, "xr", "sphere.js"));

    private static string? LastUsedProfile(string userDataDir)
    {
        using var local = TryReadJson(Path.Combine(userDataDir, "Local State"));
        return local is { } l && l.RootElement.TryGetProperty("profile", out var p)
            && p.TryGetProperty("last_used", out var lu) && lu.ValueKind == JsonValueKind.String
            ? lu.GetString()
            : null;
    }

    // The browser may hold these files open while it runs, so share read, write and delete.
    private static JsonDocument? TryReadJson(string path)
    {
        try
        {
            // Parsing goes straight from the stream while sharing is allowed. A file mid-write
            // then fails to parse and becomes null rather than an exception.
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            return JsonDocument.Parse(fs);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Numeric dot-version comparison: 1.10.0 &gt; 1.9.0.</summary>
    public sealed class VersionComparer : IComparer<string>
    {
        public static readonly VersionComparer Instance = new();

        public int Compare(string? a, string? b)
        {
            // Missing or non-numeric parts count as 0, so "1.2" equals "1.2.0" and "1.x" equals
            // "1.0". A null version compares like "".
            var pa = (a ?? "").Split('.');
            var pb = (b ?? "").Split('.');
            for (var i = 0; i < Math.Max(pa.Length, pb.Length); i++)
            {
                var va = i < pa.Length && int.TryParse(pa[i], out var x) ? x : 0;
                var vb = i < pb.Length && int.TryParse(pb[i], out var y) ? y : 0;
                if (va != vb)
                {
                    return va.CompareTo(vb);
                }
            }
            return 0;
        }
    }
}
