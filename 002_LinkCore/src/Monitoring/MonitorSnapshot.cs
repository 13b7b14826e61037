using System;
using System.Diagnostics;
using Link.Core.Localization;

namespace Link.Core.Monitoring;

/// <summary>Everything observable about one moment of a session. Must stay cheap to build.</summary>
public sealed record MonitorSnapshot(
    DateTime Utc,
    bool GlassesUsbPresent,
    string? GlassesModel,
    string? GlassesDriver,
    bool GlassesDisplayPresent,
    string? DisplayMode,          // what they are running at
    int? DisplayHz,
    string? DisplayAdapter,
    int? ServicePid,
    bool AppAlive,
    int? AppPid,
    string? AppName = null,
    int? AppExitCode = null)      // set once AppAlive goes false
{
    /// <summary>
    /// When the model is unknown, the generic glasses name takes its place.
    /// </summary>
    public string GlassesText => GlassesUsbPresent
        ? L.F("session.monitor.glassesConnected", GlassesModel ?? L.T("session.monitor.dorviviaGlasses"))
        : L.T("session.monitor.glassesDisconnected");

    public string DisplayText => GlassesDisplayPresent
        ? (DisplayHz is int hz ? L.F("session.monitor.displayMode", DisplayMode, hz) : L.F("session.monitor.displayModeDirect", DisplayMode))
        : L.T("session.monitor.displayMissing");

    public string ServiceText => ServicePid is null
        ? L.T("session.monitor.notRunning") : L.F("session.monitor.running", ServicePid);

    /// <summary>
    /// The text is chosen by AppPid first, so a snapshot with no pid reads as no app even when
    /// AppAlive is set.
    /// </summary>
    public string AppText => AppPid is null
        ? L.T("session.monitor.noApp")
        : AppAlive ? L.F("session.monitor.appRunning", AppName, AppPid)
                   : L.F("session.monitor.appExited", AppName);
}

/// <summary>Something spawned on the operator's behalf, tracked until it exits.</summary>
public sealed record AppProcess(Process Process, string Name, bool IsBenchmark);
