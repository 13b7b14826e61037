using System.Diagnostics;

namespace Link.Core.Hosts;

/// <summary>
/// The operating system's side of diagnostics and device handling: registry, processes, USB devices,
/// displays, power and event logs. Members with a default body are optional for a host.
/// </summary>
public interface IDeviceHost
{
    /// <summary>A value under HKEY_LOCAL_MACHINE, or null when absent.</summary>
    string? GetRegistryString( string hklmSubKey, string valueName );

    /// <summary>The value names under an HKEY_LOCAL_MACHINE key (empty when the key is absent).</summary>
    IReadOnlyList<string> GetRegistryValueNames( string hklmSubKey );

    /// <summary>A value under HKEY_CURRENT_USER, or null when absent.</summary>
    string? GetUserRegistryString( string hkcuSubKey, string valueName );

    /// <summary>Every process with this image name.</summary>
    IReadOnlyList<ProcessInfo> GetProcessesByName( string imageNameWithoutExtension );

    /// <summary>The process with this id, null when none has it; the default knows none.</summary>
    ProcessInfo? GetProcess( int pid ) => null;

    /// <summary>Ids of processes running this exe with the fragment in their command line; the default finds none.</summary>
    IReadOnlyList<int> FindProcessesByCommandLine( string exeName, string fragment ) => Array.Empty<int>();

    /// <summary>Whether something is listening on a TCP port, and which process owns it.</summary>
    bool IsTcpPortListening( int port, out int ownerPid );

    /// <summary>Starts a process with extra variables added to this process's own environment.</summary>
    Process StartProcess( string exePath, IReadOnlyDictionary<string, string> extraEnvironment, string workingDirectory );

    /// <summary>Kills a process; false when there was nothing to kill.</summary>
    bool KillProcess( int pid );

    /// <summary>Signals a named event by name; false when it could not.</summary>
    bool SetNamedEvent( string name );

    /// <summary>The USB devices in one snapshot.</summary>
    IReadOnlyList<UsbDeviceInfo> GetUsbDevices();

    /// <summary>The displays the system shows.</summary>
    IReadOnlyList<DisplayInfo> GetDisplays();

    /// <summary>The machine's power supply state.</summary>
    PowerInfo GetPowerInfo();

    /// <summary>Free space on the volume holding the path, in bytes.</summary>
    long GetFreeDiskBytes( string anyPathOnTheVolume );

    /// <summary>The machine's identity.</summary>
    DeviceInfo GetDeviceInfo();

    /// <summary>Opens an address the way the system would if someone typed it.</summary>
    void OpenUrl( string url );

    /// <summary>The glasses' monitor, or null; the default has none.</summary>
    GlassesMonitorInfo? GetGlassesMonitor() => null;

    /// <summary>Keeps the computer awake while the returned object lives; the default does nothing.</summary>
    IDisposable KeepAwake( string reason ) => NoKeepAwake.Instance;

    /// <summary>Reports USB arrivals and removals while the returned object lives; the default reports none.</summary>
    IDisposable WatchUsb( Action<UsbChange> onChange ) => NoKeepAwake.Instance;

    /// <summary>Events from an event log matching the query, or null where the host has none.</summary>
    string? QueryEventLog( string logName, string xpath, int maxEvents ) => null;

    /// <summary>Events from an event log matching the query as XML, or null where the host has none.</summary>
    string? QueryEventLogXml( string logName, string xpath, int maxEvents ) => null;
}

/// <summary>The disposable that does nothing, handed out where a host has no such feature.</summary>
internal sealed class NoKeepAwake : IDisposable
{
    /// <summary>
    /// One shared instance is enough because Dispose keeps no state and can run any number of
    /// times.
    /// </summary>
    public static readonly NoKeepAwake Instance = new NoKeepAwake();

    public void Dispose()
    {
    }
}
