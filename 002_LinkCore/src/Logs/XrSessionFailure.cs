namespace Link.Core.Logs;
/// <summary>A GPU the runtime rejected, with the extension it lacked; either is null when the log did not give it.</summary>
public sealed record XrGpuUnsupported(string? Adapter, string? MissingExtension);
/// <summary>
/// The logs' evidence when OpenXR session creation fails: the returned code, whether a firmware warning, the window path or
/// compositor initialization was involved, and the evidence lines.
/// </summary>
public sealed record XrSessionFailure(int? Code, bool FirmwareWarning, bool WindowPath, bool CompositorInit, IReadOnlyList<string> Evidence);
/// <summary>
/// Why the last service run ended, as the logs tell it; `idle` carries the idle time the log gave, in seconds.
/// </summary>
public sealed record ServiceExit(string Reason, int? IdleSeconds);
