using System.Runtime.InteropServices;

namespace Link.Core.Hosts;

/// <summary>
/// Snapshot of one attached display. <c>RefreshHz</c> is 0 when the device did not report the refresh (fixed-refresh panels
/// / certain GPUs). <c>AdapterName</c> is the GPU driving this head (e.g. <c>\\.\DISPLAY1</c> -> <c>NVIDIA GeForce …</c>)
/// and is empty when the device did not report the parent adapter.
/// </summary>
public sealed record DisplayInfo(
    string DeviceName, // \\.\DISPLAY1
    string FriendlyName, // GDI-provided monitor description (OEM string e.g. "LG FULL HD") or empty
    int Width,
    int Height,
    int RefreshHz,
    bool IsPrimary,
    string AdapterName);

/// <summary>
/// Host power state: whether this device runs on battery or is plugged in, the remaining charge, and which power plan is
/// active. The fields are nullable because not every host reports all of them; a desktop/server with no battery leaves the
/// battery fields null, which means "not applicable".
/// </summary>
public sealed record PowerInfo(
    bool HasBattery,          // true when a battery is present
    bool OnAcPower,           // true when plugged in
    int? BatteryPercent,      // remaining charge; null when no battery present
    string? PowerPlanName,    // scheme name as reported by the system
    PowerPlanKind? PowerPlan)
{
    /// <summary>
    /// Localized display name of a well-known power plan, or <c>null</c> when the plan is not one of the known kinds.
    /// </summary>
    public static string? NameOf(PowerPlanKind kind) => kind switch
    {
        PowerPlanKind.Balanced => Link.Core.Localization.L.T("core.power.balanced"),
        PowerPlanKind.HighPerformance => Link.Core.Localization.L.T("core.power.highPerformance"),
        PowerPlanKind.UltimatePerformance => Link.Core.Localization.L.T("core.power.ultimatePerformance"),
        PowerPlanKind.PowerSaver => Link.Core.Localization.L.T("core.power.powerSaver"),
        _ => null,
    };
}

/// <summary>Host hardware/OS snapshot, reported in the host hello so the controller can fingerprint and show the device.</summary>
public sealed record DeviceInfo(
    string OsVersion,
    string OsBuild,
    string Cpu,
    int LogicalCores,
    IReadOnlyList<GpuInfo> Gpus,
    long TotalMemoryBytes,
    string MachineArchitecture,
    IReadOnlyList<string> UsbControllers,
    // ComputerModel — the raw OEM model string (e.g. "Surface Laptop (1st Edition)", "Dell XPS 13 9360"); null when the
    // OEM doesn't expose it.
    //
    // ComputerFamily — the model-family bucket (e.g. "Surface" / "ThinkPad"); null when unknown.
    string? ComputerModel = null,
    string? ComputerFamily = null);

/// <summary>One GPU adapter's name + driver details. <c>DedicatedMemoryBytes</c> is null when the driver reports none (0 / not applicable).</summary>
public sealed record GpuInfo(
    string Name,
    string DriverVersion,
    string DriverDate,
    long? DedicatedMemoryBytes);
