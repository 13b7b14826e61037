namespace Link.Core.Monitoring;

/// <summary>
/// The session event vocabulary. <c>Code</c> is how a <see cref="SessionEvent"/>
/// identifies itself; <c>Message</c> is prose humans read — never branch on it.
/// </summary>
public static class EventCodes
{
    // Monitor-level.
    public const string MonitorStarted = "monitor.started";

    // Glasses device (USB).
    public const string GlassesUnplugged = "glasses.usb.unplugged";
    /// <summary>
    /// Only the problem flag tells unplug from replug; Infer maps a non-problem "glasses.usb" here.
    /// </summary>
    public const string GlassesReplugged = "glasses.usb.replugged";

    // Glasses display.
    public const string DisplayLost = "glasses.display.lost";
    /// <summary>
    /// Infer never yields this or a mode change: a non-problem "glasses.display" stays ambiguous
    /// and returns the kind.
    /// </summary>
    public const string DisplayAppeared = "glasses.display.appeared";
    public const string DisplayModeChanged = "glasses.display.modeChanged";

    // Services.
    public const string ServiceExited = "service.exited";
    public const string ServiceStarted = "service.started";
    /// <summary>
    /// Exited, restarted and stopped are not inferred; a problem "service" event returns its kind
    /// unchanged.
    /// </summary>
    public const string ServiceRestarted = "service.restarted";
    public const string ServiceStopped = "service.stopped";

    // Foveation benchmark.
    public const string BenchmarkQuit = "benchmark.quit";
    public const string BenchmarkCrashed = "benchmark.crashed";

    // A streaming session that ended abnormally.
    public const string SessionFailed = "session.failed";

    // Launched applications.
    public const string AppLaunched = "app.launched";
    /// <summary>
    /// The app codes are never inferred, so an old "app" event keeps "app" as its code.
    /// </summary>
    public const string AppClosed = "app.closed"; // you closed it
    public const string AppExited = "app.exited"; // it exited on its own
    public const string AppCrashed = "app.crashed"; // it died abnormally
    public const string AppLaunchFailed = "app.launchFailed";
    public const string AppFirstFrame = "app.firstFrame"; // it rendered into the headset
    public const string AppNoFrame = "app.noFrame"; // running but never reached the headset
    public const string AppRestarted = "app.restarted";

    // OpenXR runtime.
    public const string XrClientConnected = "xr.client.connected";
    /// <summary>
    /// The XR and runtime codes are never inferred either.
    /// </summary>
    public const string XrClientDisconnected = "xr.client.disconnected";
    public const string XrSessionStarted = "xr.session.started";
    public const string XrSessionStopped = "xr.session.stopped";
    public const string XrSessionFailed = "xr.session.failed";
    public const string RuntimeGpuUnsupported = "runtime.gpuUnsupported";

    // Frame pacing.
    public const string PerfFlag = "perf.flag";

    /// <summary>
    /// The code an event most plausibly means when none was recorded — used when
    /// replaying a session file written before codes existed. Where the kind alone
    /// is ambiguous, the kind itself is returned.
    /// </summary>
    public static string Infer(string kind, bool problem) => kind switch
    {
        "glasses.usb" when problem => GlassesUnplugged,
        "glasses.usb" => GlassesReplugged,
        "glasses.display" when problem => DisplayLost,
        "service" when !problem => ServiceStarted,
        "benchmark" when problem => BenchmarkCrashed,
        "benchmark" => BenchmarkQuit,
        "monitor" => MonitorStarted,
        "session" => SessionFailed,
        _ => kind,
    };
}
