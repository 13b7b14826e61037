namespace Link.Core;

/// <summary>
/// Where Link and the Liquid runtime keep their files: Link's own data directory (%localappdata%\DORVIVIA\Link) with its log,
/// sessions, downloaded components and WebXR content, and the Liquid user runtime directory (%localappdata%\DORVIVIA\Liquid\Runtime)
/// with the service log, marker files, telemetry and reports.
/// </summary>
public static class LinkPaths
{
    static string LocalAppData => Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
    public static string ProgramData => Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);

    public static string LinkDataDir => Path.Combine(LocalAppData, "DORVIVIA", "Link");
    /// <summary>The hub's own app log.</summary>
    public static string LinkLog => Path.Combine(LinkDataDir, "link.log");
    public static string SessionsDir => Path.Combine(LinkDataDir, "Sessions");
    /// <summary>What the updater downloads, one folder per component.</summary>
    public static string ComponentsDir => Path.Combine(LinkDataDir, "Components");
    public static string WebXrContentDir => Path.Combine(LinkDataDir, "WebXr", "content");
    /// <summary>Downloaded engine builds, one folder per version.</summary>
    public static string WebXrEngineDir => Path.Combine(ComponentsDir, "webxr");
    /// <summary>The engine shipped in the installer.</summary>
    public static string BundledEngineDir => Path.Combine(AppContext.BaseDirectory, "webxr-engine");

    public static string XrRuntimeDataDir => Path.Combine(LocalAppData, "DORVIVIA", "Liquid", "Runtime");
    public static string ServiceLog => Path.Combine(XrRuntimeDataDir, "dorvivia.log");
    public static string ServiceLogPrevious => Path.Combine(XrRuntimeDataDir, "dorvivia.prev.log");
    public static string BenchmarkReportsDir => Path.Combine(XrRuntimeDataDir, "reports");
    public static string SpaceWalkerExe => Path.Combine(XrRuntimeDataDir, "SpaceWalker", "SpaceWalker.exe");
}
