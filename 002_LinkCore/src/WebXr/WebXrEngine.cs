using System.Diagnostics;
using System.Text;
using System.Text.Json;
using Link.Core.Localization;

namespace Link.Core.WebXr;

/// <summary>One candidate Electron engine, with its origin so the UI can say which is in use.</summary>
public sealed record WebXrEngineCandidate(WebXrEngineSource Source, string ExePath, string? AppDir)
{
    /// <summary>
    /// AppDir is only checked when set, so a packaged exe with no app dir counts as present on its
    /// exe alone.
    /// </summary>
    public bool Exists => File.Exists(ExePath) && (AppDir is null || Directory.Exists(AppDir));

    /// <summary>Electron's own version, read from the exe's version resource, e.g. "38.3.0".</summary>
    public string? Version
    {
        get
        {
            if (!File.Exists(ExePath)) return null;
            // Any failure reading the version resource yields null rather than an exception, so
            // the UI can show the candidate without a version.
            try { return FileVersionInfo.GetVersionInfo(ExePath).ProductVersion; }
            catch { return null; }
        }
    }
}

/// <summary>
/// Finds the Electron engine to use, in priority order:
///
///   1. Bundled — <c>electron.exe</c> in <c>LinkPaths.BundledEngineDir</c>, shipped in the installer.
///   2. Downloaded — <c>dorvivia-webxr.exe</c> in the newest version folder under
///      <c>LinkPaths.WebXrEngineDir</c>, with its app dir already baked in.
///   3. Custom — a path the user picked in settings.
/// </summary>
public static class WebXrEngineLocator
{
    public const string DevExeName = "electron.exe";
    public const string PackagedExeName = "dorvivia-webxr.exe";

    /// <summary>The host app dir Link ships in <c>webxr-host\</c>.</summary>
    public static string RepoHostAppDir => Path.Combine(AppContext.BaseDirectory, "webxr-host");

    /// <summary>
    /// The list order is the fallback priority used by Resolve: bundled, then downloaded, then
    /// custom. Missing bundled or downloaded engines are left out, but a custom path is added even
    /// if it does not exist.
    /// </summary>
    public static IReadOnlyList<WebXrEngineCandidate> Candidates(LinkSettings settings)
    {
        var list = new List<WebXrEngineCandidate>();

        var bundled = Path.Combine(LinkPaths.BundledEngineDir, DevExeName);
        if (File.Exists(bundled))
            list.Add(new WebXrEngineCandidate(WebXrEngineSource.Bundled, bundled, HostAppDir()));

        var downloaded = NewestDownloadedExe();
        if (downloaded is not null)
            list.Add(new WebXrEngineCandidate(WebXrEngineSource.Downloaded, downloaded, null));

        // Whitespace-only paths count as unset.
        if (!string.IsNullOrWhiteSpace(settings.WebXrEnginePath))
        {
            // A plain electron.exe needs the host app dir as its app-path argument;
            // a packaged exe carries its own.
            var isDevExe = settings.WebXrEnginePath.EndsWith(DevExeName, StringComparison.OrdinalIgnoreCase);
            list.Add(new WebXrEngineCandidate(
                WebXrEngineSource.Custom, settings.WebXrEnginePath, isDevExe ? HostAppDir() : null));
        }

        return list;
    }

    /// <summary>The candidate the settings ask for, falling back to the best one that exists.</summary>
    public static WebXrEngineCandidate? Resolve(LinkSettings settings)
    {
        var all = Candidates(settings);
        // An unknown or undefined source name skips the exact match and goes straight to the first
        // candidate that exists.
        if (TryParseSource(settings.WebXrEngineSource, out var wanted))
        {
            // The wanted source must also exist on disk. Otherwise the wanted engine is ignored
            // and the priority order decides.
            var exact = all.FirstOrDefault(c => c.Source == wanted && c.Exists);
            if (exact is not null) return exact;
        }
        return all.FirstOrDefault(c => c.Exists);
    }

    /// <summary>
    /// The host app directory (<c>webxr-host\</c>) paired with a plain electron.exe. It is passed to
    /// the engine as its app-path argument.
    /// </summary>
    public static string HostAppDir()
    {
        return RepoHostAppDir;
    }

    /// <summary>
    /// The newest packager output under <c>LinkPaths.WebXrEngineDir</c>. The version folders are
    /// ordered as dot versions, without assuming they all parse as <see cref="Version"/>.
    /// </summary>
    private static string? NewestDownloadedExe()
    {
        try
        {
            var root = LinkPaths.WebXrEngineDir;
            if (!Directory.Exists(root)) return null;

            // Numeric dot-version order, so "10.0.0" sorts above "9.0.0". A folder whose exe is
            // missing is skipped and the next one is tried.
            return Directory.GetDirectories(root)
                .OrderByDescending(Path.GetFileName, Plugins.WebspacePlugin.VersionComparer.Instance)
                .Select(d => Path.Combine(d, PackagedExeName))
                .FirstOrDefault(File.Exists);
        }
        catch { return null; }
    }

    /// <summary>
    /// Enum.TryParse also accepts numeric strings such as "7", so IsDefined is needed to reject
    /// values outside the enum.
    /// </summary>
    public static bool TryParseSource(string? value, out WebXrEngineSource source)
        => Enum.TryParse(value, ignoreCase: true, out source) && Enum.IsDefined(source);
}

/// <summary>
/// Launches a WebXR page with the chosen engine. The XR runtime manifest is handed over in
/// <c>XR_RUNTIME_JSON</c>; stopping a preview kills the whole process tree.
/// </summary>
public static class WebXrHost
{
    /// <summary>Start windowed on the headset. The process lives until <see cref="WebXrPreview.Stop"/> or exit.</summary>
    public static WebXrPreview Start(WebXrEngineCandidate engine, string xrRuntimeManifestPath, WebXrContent content)
        => Launch(engine, xrRuntimeManifestPath, content.Target);

    /// <summary>Start plain Chromium on the desktop (WEBXR_CONTENT set to the target URL).</summary>
    public static WebXrPreview StartBrowser(
        WebXrEngineCandidate engine, string xrRuntimeManifestPath, string? url = null)
        => Launch(engine, xrRuntimeManifestPath, url);

    private static WebXrPreview Launch(WebXrEngineCandidate engine, string xrRuntimeManifestPath, string? content)
    {
        var psi = BaseStartInfo(engine, xrRuntimeManifestPath);
        // WEBXR_CONTENT is set only for a non-blank target. With none, the engine is left to its
        // own default page.
        if (!string.IsNullOrWhiteSpace(content))
            psi.Environment["WEBXR_CONTENT"] = content;

        // App path → passed to the engine as its argument; a packaged exe has none.
        if (engine.AppDir is not null)
            psi.ArgumentList.Add(engine.AppDir);

        // Process.Start can return null; treat that as a failed launch instead of returning a
        // preview with no process.
        var proc = Process.Start(psi) ?? throw new InvalidOperationException(L.T("core.webxr.engineStartFailed"));
        return new WebXrPreview(proc);
    }

    /// <summary>
    /// Runs the engine in probe mode (<c>WEBXR_PROBE=1</c>, with <c>probe-main.js</c> when present)
    /// and reads its stdout. Output is captured, never shown.
    /// Returns the text after the <c>PROBE_RESULT_JSON=</c> marker, or null if the process ends,
    /// the timeout elapses or the call is cancelled first.
    /// </summary>
    public static async Task<string?> ProbeAsync(
        WebXrEngineCandidate engine, string xrRuntimeManifestPath, TimeSpan timeout, CancellationToken ct = default)
    {
        var psi = BaseStartInfo(engine, xrRuntimeManifestPath);
        psi.Environment["WEBXR_PROBE"] = "1";
        psi.RedirectStandardOutput = true;
        psi.StandardOutputEncoding = Encoding.UTF8;

        if (engine.AppDir is not null)
        {
            var main = Path.Combine(engine.AppDir, "probe-main.js");
            // A probe-main.js in the app dir replaces the whole app path, so the engine runs the
            // probe script instead of the normal host.
            psi.ArgumentList.Add(File.Exists(main) ? main : engine.AppDir);
        }

        using var p = Process.Start(psi) ?? throw new InvalidOperationException(L.T("core.webxr.probeStartFailed"));
        try
        {
            string? result = null;
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // One linked token covers both the caller's cancellation and the timeout, so each ends
            // the read loop the same way.
            cts.CancelAfter(timeout);

            // Lines before the marker are discarded. Only the first marker line counts, and the
            // rest of that line after the marker, trimmed, is the result.
            while (true)
            {
                var line = await p.StandardOutput.ReadLineAsync(cts.Token).ConfigureAwait(false);
                if (line is null) break;

                var i = line.IndexOf(ProbeResultMarker, StringComparison.Ordinal);
                if (i >= 0)
                {
                    result = line[(i + ProbeResultMarker.Length)..].Trim();
                    break;
                }
            }
            return result; // timeout or exit → null
        }
        catch (OperationCanceledException) { return null; }
        finally
        {
            // The probe is always torn down, including its children, even after a result was read.
            // Kill errors from a process that has just exited are swallowed.
            try { if (!p.HasExited) p.Kill(entireProcessTree: true); } catch { }
        }
    }

    private static ProcessStartInfo BaseStartInfo(WebXrEngineCandidate engine, string xrRuntimeManifestPath)
        => new()
        {
            FileName = engine.ExePath,
            UseShellExecute = false,
            WorkingDirectory = engine.AppDir ?? Path.GetDirectoryName(engine.ExePath)!,
            Environment =
            {
                ["XR_RUNTIME_JSON"] = xrRuntimeManifestPath,
            },
        };

    private const string ProbeResultMarker = "PROBE_RESULT_JSON=";
}

/// <summary>A running browser/WebXR window. Disposing or <see cref="Stop"/>-ing kills the whole tree.</summary>
public sealed class WebXrPreview : IDisposable
{
    private readonly Process _process;

    internal WebXrPreview(Process process)
    {
        _process = process;
        // Without EnableRaisingEvents the Exited event never fires, so Exited subscribers would
        // not hear when the window closes.
        _process.EnableRaisingEvents = true;
        _process.Exited += (_, _) => Exited?.Invoke(_process.ExitCode);
    }

    public int Pid => _process.Id;
    /// <summary>
    /// HasExited throws once the process object is unusable, for example after Dispose; that is
    /// reported as not running.
    /// </summary>
    public bool IsRunning { get { try { return !_process.HasExited; } catch { return false; } } }

    /// <summary>Fires with the exit code when the window is closed (by the user or by Stop).</summary>
    public event Action<int>? Exited;

    public void Stop()
    {
        // Kill on a process that exits between the check and the call throws; that race is
        // ignored.
        try { if (!_process.HasExited) _process.Kill(entireProcessTree: true); } catch { }
    }

    public void Dispose() { Stop(); _process.Dispose(); }
}
