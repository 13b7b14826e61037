using System.Diagnostics;
using Link.Core.Hosts;

namespace LinkCore.Tests.Hosts;

/// <summary>The caller's side of the library, as the tests hand it in: what the machine shows is set by the test.</summary>
sealed class TestDeviceHost : IDeviceHost
{
    public List<UsbDeviceInfo> Usb { get; } = [];
    public List<DisplayInfo> Displays { get; } = [];
    public List<ProcessInfo> Processes { get; } = [];
    public GlassesMonitorInfo? Monitor { get; set; }
    public bool NamedEventWorks { get; set; }
    public List<string> NamedEvents { get; } = [];
    public List<int> Killed { get; } = [];
    /// <summary>(log name, xpath) to the events' XML; null where there is no such log.</summary>
    public Func<string, string, string?> EventLog { get; set; } = (_, _) => null;

    /// <summary>HKEY_LOCAL_MACHINE: key to its values by name.</summary>
    public Dictionary<string, Dictionary<string, string>> Registry { get; } = new(StringComparer.OrdinalIgnoreCase);

    public string? GetRegistryString(string hklmSubKey, string valueName) => Registry.GetValueOrDefault(hklmSubKey)?.GetValueOrDefault(valueName);
    public IReadOnlyList<string> GetRegistryValueNames(string hklmSubKey) => Registry.GetValueOrDefault(hklmSubKey)?.Keys.ToList() ?? [];
    public string? GetUserRegistryString(string hkcuSubKey, string valueName) => null;
    public IReadOnlyList<ProcessInfo> GetProcessesByName(string imageNameWithoutExtension)
    { lock (Processes) return Processes.Where(p => string.Equals(p.Name, imageNameWithoutExtension, StringComparison.OrdinalIgnoreCase)).ToList(); }
    public bool IsTcpPortListening(int port, out int ownerPid) { ownerPid = 0; return false; }
    /// <summary>Variables the test adds to every started process, beside the ones the library asks for.</summary>
    public Dictionary<string, string> StartEnvironment { get; } = [];
    /// <summary>The processes this host started, the only ones its KillProcess ends.</summary>
    public Dictionary<int, Process> Started { get; } = [];
    public Process StartProcess(string exePath, IReadOnlyDictionary<string, string> extraEnvironment, string workingDirectory)
    {
        var start = new ProcessStartInfo(exePath) { UseShellExecute = false, WorkingDirectory = workingDirectory ?? "" };
        foreach (var (k, v) in extraEnvironment.Concat(StartEnvironment)) start.Environment[k] = v;
        var process = Process.Start(start)!;
        lock (Processes) { Processes.Add(new(process.Id, Path.GetFileNameWithoutExtension(exePath), DateTime.Now)); Started[process.Id] = process; }
        return process;
    }
    public bool KillProcess(int pid) { lock (Processes) { if (Started.Remove(pid, out var started)) try { started.Kill(); } catch (InvalidOperationException) { } Killed.Add(pid); return Processes.RemoveAll(p => p.Pid == pid) > 0; } }
    public Action<string>? OnNamedEvent { get; set; }
    public bool SetNamedEvent(string name) { NamedEvents.Add(name); if (NamedEventWorks) OnNamedEvent?.Invoke(name); return NamedEventWorks; }
    public IReadOnlyList<UsbDeviceInfo> GetUsbDevices() => [.. Usb];
    public IReadOnlyList<DisplayInfo> GetDisplays() => [.. Displays];
    public PowerInfo Power { get; set; } = new(false, true, null, null, null);
    public PowerInfo GetPowerInfo() => Power;
    public long GetFreeDiskBytes(string anyPathOnTheVolume) => new DriveInfo(Path.GetPathRoot(Path.GetFullPath(anyPathOnTheVolume))!).AvailableFreeSpace;
    public DeviceInfo GetDeviceInfo() => new("test", "0", "cpu", Environment.ProcessorCount, [], 0, "x64", []);
    public void OpenUrl(string url) { }
    public GlassesMonitorInfo? GetGlassesMonitor() => Monitor;
    public string? QueryEventLogXml(string logName, string xpath, int maxEvents) => EventLog(logName, xpath);

    /// <summary>A pair of Luma Ultra glasses (VID 0x35CA, PID 0x1101) bound to WinUSB.</summary>
    public static UsbDeviceInfo LumaUltra(bool present = true) => new(@"USB\VID_35CA&PID_1101\0001", "DORVIVIA Luma Ultra", 0x35CA, 0x1101, present, "WinUSB");
    public static ProcessInfo Service(int pid) => new(pid, "dorvivia-service", DateTime.Now, Threads: 8);
}
