/*
 * Runs an AmneziaWG tunnel as a separate Windows service for each session. In the app process,
 * Start copies the application binaries and the native core into the session's host folder. It
 * then registers a demand-start service whose command line runs that copy with --amnezia-service,
 * the config path, the service name and the caller's process id and start time, and polls until
 * the service is running. Inside the service process, RunServiceHost checks those arguments and
 * the config location, loads amnezia-tunnel.dll and passes it the parsed config. Dispose stops and
 * deletes the service, and the host also deletes the service and the config when the tunnel
 * returns.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using Link.Core;

namespace Link.Windows;

internal sealed class AmneziaService : IDisposable
{
    [StructLayout(LayoutKind.Sequential)]
    struct ServiceStatus { public uint Type, State, Controls, Win32Exit, ServiceExit, Checkpoint, WaitHint, ProcessId, Flags; }
    /// <summary>
    /// Start sets these handles, and Dispose releases them and zeroes them, so calling Dispose
    /// again, or after a failed Start, does nothing more.
    /// </summary>
    nint manager, service;
    string name = "";
    /// <summary>
    /// Stays true until Dispose stores StopService's result; false means the stop could not be
    /// confirmed.
    /// </summary>
    public bool StopCompleted { get; private set; } = true;
    /// <summary>
    /// State 4 is SERVICE_RUNNING; the result is false when no service was created or the status
    /// query fails.
    /// </summary>
    public bool IsRunning => service != 0 && QueryServiceStatusEx(service, 0, out var status, Marshal.SizeOf<ServiceStatus>(), out _) && status.State == 4;

    public async Task Start(string configPath, CancellationToken cancel)
    {
        if (!File.Exists(Path.Combine(AppContext.BaseDirectory, "core", "amnezia-tunnel.dll"))) throw new IOException("Ядро AmneziaWG отсутствует. Установите полный пакет Link 0.2.0 или новее.");
        var directory = Path.GetDirectoryName(configPath)!;
        // For a config in ...\session-abc\amnezia.conf the name is "LinkAWG-abc"; the 8 characters
        // of "session-" are dropped.
        name = "LinkAWG-" + Path.GetFileName(directory)["session-".Length..];
        var host = Path.Combine(directory, "host"); Vault.ServiceDirectory(host);
        // Copies only top-level .dll, .exe and .json files, and File.Copy without overwrite throws
        // if host already holds one, so each session needs a fresh folder.
        foreach (var file in Directory.EnumerateFiles(AppContext.BaseDirectory).Where(p => new[] { ".dll", ".exe", ".json" }.Contains(Path.GetExtension(p), StringComparer.OrdinalIgnoreCase))) File.Copy(file, Path.Combine(host, Path.GetFileName(file)));
        var core = Path.Combine(host, "core"); Vault.ServiceDirectory(core);
        foreach (var file in new[] { "amnezia-tunnel.dll", "wintun.dll" }) File.Copy(Path.Combine(AppContext.BaseDirectory, "core", file), Path.Combine(core, file));
        // 0x3 asks for connect and create-service rights, which normally need administrator
        // rights.
        manager = OpenSCManager(null, null, 0x3);
        if (manager == 0) throw new IOException("Windows не разрешила открыть службы. Запустите Link с правами администратора.");
        using var owner = System.Diagnostics.Process.GetCurrentProcess();
        // The owner's process id and start time let the host tell this process apart from a later
        // one that reuses the same id.
        var command = $"\"{Path.Combine(host, "Link.exe")}\" --amnezia-service \"{configPath}\" {name} {owner.Id} {owner.StartTime.ToUniversalTime().Ticks}";
        // Requests full access and registers an own-process, demand-start service with normal
        // error control; the display name uses the part after "LinkAWG-".
        service = CreateService(manager, name, "Link · AmneziaWG · " + name[8..], 0xf01ff, 0x10, 0x3, 0x1, command, null, 0, null, null, null);
        if (service == 0) throw new IOException("Не удалось создать службу AmneziaWG. Проверьте права администратора.");
        if (!StartService(service, 0, 0)) throw new IOException("Не удалось запустить службу AmneziaWG.");
        // 150 polls of 200 ms give the 30 seconds in the message below; state 1 (stopped) means
        // the host quit before running, and a failed query breaks out to the timeout error.
        for (var attempt = 0; attempt < 150; attempt++) { cancel.ThrowIfCancellationRequested(); if (!QueryServiceStatusEx(service, 0, out var status, Marshal.SizeOf<ServiceStatus>(), out _)) break; if (status.State == 4) return; if (status.State == 1) throw new IOException("AmneziaWG не принял конфигурацию или не создал сетевой интерфейс. Проверьте .conf и отсутствие другого VPN."); await Task.Delay(200, cancel); }
        throw new IOException("AmneziaWG не запустился за 30 секунд.");
    }

    public void Dispose()
    {
        // Deleting and closing sit in finally, so the service is still removed and its handles
        // released when stopping throws.
        try { if (service != 0) StopCompleted = StopService(service); }
        finally { if (service != 0) { DeleteService(service); CloseServiceHandle(service); service = 0; } if (manager != 0) { CloseServiceHandle(manager); manager = 0; } }
    }

    /// <summary>
    /// Sends a stop control and returns true once the hosting process has exited. Otherwise it
    /// waits up to 15 s for the stop, then 3 s for the process, then kills that process and waits
    /// another 3 s.
    /// </summary>
    static bool StopService(nint handle)
    {
        // Защитная граница: не завершать по числу, которое могло быть переиспользовано другой программой.
        System.Diagnostics.Process? owner = null;
        try
        {
            if (QueryServiceStatusEx(handle, 0, out var status, Marshal.SizeOf<ServiceStatus>(), out _) && status.ProcessId != 0)
            {
                // Reading Handle opens the process now, while ProcessId still names the service
                // host; ArgumentException means it has already gone.
                try { owner = System.Diagnostics.Process.GetProcessById((int)status.ProcessId); _ = owner.Handle; }
                catch (ArgumentException) { owner = null; }
            }

            ControlService(handle, 1, out _);
            var watch = System.Diagnostics.Stopwatch.StartNew();
            var serviceReportedStopped = false;
            while (watch.Elapsed < TimeSpan.FromSeconds(15))
            {
                // Exit of the host process counts as success even before the service manager
                // reports the stop.
                if (owner?.HasExited == true) return true;
                if (QueryServiceStatusEx(handle, 0, out var current, Marshal.SizeOf<ServiceStatus>(), out _) && current.State == 1) { serviceReportedStopped = true; break; }
                Thread.Sleep(100);
            }

            // Without an opened process, the result rests only on whether the stopped state was
            // seen within 15 s.
            if (owner is null) return serviceReportedStopped;
            if (owner.WaitForExit(3000)) return true;
            owner.Kill();
            return owner.WaitForExit(3000);
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or Win32Exception) { return false; }
        finally { owner?.Dispose(); }
    }

    /// <summary>
    /// Accepts only ServiceRoot\session-&lt;32 hex digits&gt;\amnezia.conf whose service name
    /// carries the same digits, with no reparse point at the file, the session folder, the root or
    /// its parent; any exception rejects.
    /// </summary>
    static bool OwnedSession(string path, string name)
    {
        try
        {
            var full = Path.GetFullPath(path);
            var directory = Path.GetDirectoryName(full)!;
            var session = Path.GetFileName(directory);
            if (!session.StartsWith("session-", StringComparison.Ordinal) || !Guid.TryParseExact(session[8..], "N", out _) || name != "LinkAWG-" + session[8..]) return false;
            if (!full.Equals(Path.Combine(Vault.ServiceRoot, session, "amnezia.conf"), StringComparison.OrdinalIgnoreCase)) return false;
            foreach (var item in new[] { full, directory, Vault.ServiceRoot, Path.GetDirectoryName(Vault.ServiceRoot)! })
                if ((File.GetAttributes(item) & FileAttributes.ReparsePoint) != 0) return false;
            return true;
        }
        catch { return false; }
    }

    /// <summary>
    /// Matches the native WireGuardTunnelService export: two wide strings in, a one-byte bool out.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
    [return: MarshalAs(UnmanagedType.I1)]
    delegate bool NativeTunnel([MarshalAs(UnmanagedType.LPWStr)] string config, [MarshalAs(UnmanagedType.LPWStr)] string name);

    /// <summary>
    /// Returns false only when the first argument is not --amnezia-service; in service mode it
    /// returns true even when it refuses to run.
    /// </summary>
    internal static bool RunServiceHost(string[] args)
    {
        if (args.Length == 0 || args[0] != "--amnezia-service") return false;
        // Malformed arguments end service mode at once, without deleting the service or the
        // config.
        if (args.Length != 5 || !int.TryParse(args[3], out var ownerPid) || !long.TryParse(args[4], out var ownerTicks)) return true;
        var configPath = args[1]; var serviceName = args[2];
        if (!OwnedSession(configPath, serviceName)) return true;
        var ownerVerified = false;
        nint dllDirectory = 0;
        try
        {
            using var owner = System.Diagnostics.Process.GetProcessById(ownerPid);
            // A different start time means the id now belongs to another process, so nothing is
            // deleted.
            if (owner.StartTime.ToUniversalTime().Ticks != ownerTicks) return true;
            ownerVerified = true;
            // Caps the config at 4 MiB (4,194,304 bytes); the strict UTF-8 decoder throws on
            // invalid bytes, and the empty catch below swallows that.
            if (new FileInfo(configPath).Length > 4 * 1024 * 1024) return true;
            var config = AmneziaConfig.Parse(File.ReadAllText(configPath, new System.Text.UTF8Encoding(false, true))).Text;
            var core = Path.Combine(AppContext.BaseDirectory, "core");
            // 0x1000 limits later DLL loads to the default search folders, to which
            // AddDllDirectory adds the core folder until finally removes it.
            SetDefaultDllDirectories(0x1000);
            dllDirectory = AddDllDirectory(core);
            var library = LoadLibrary(Path.Combine(core, "amnezia-tunnel.dll"));
            var export = GetProcAddress(library, "WireGuardTunnelService");
            var tunnel = Marshal.GetDelegateForFunctionPointer<NativeTunnel>(export);
            // When the owner exits, the watcher sends a stop control to this same service, ending
            // the tunnel call below.
            _ = Task.Run(() => { owner.WaitForExit(); using var managed = new ServiceHandle(serviceName); if (managed.Handle != 0) ControlService(managed.Handle, 1, out _); });
            // Runs synchronously, so the cleanup in finally waits until the tunnel call returns.
            tunnel(config, serviceName);
        }
        catch { }
        finally
        {
            if (dllDirectory != 0) RemoveDllDirectory(dllDirectory);
            // Cleanup runs only once the owner was verified, so a rejected launch leaves the
            // service and config in place.
            if (ownerVerified) { using var service = new ServiceHandle(serviceName); if (service.Handle != 0) DeleteService(service.Handle); }
            if (ownerVerified) try { File.Delete(configPath); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
        return true;
    }

    /// <summary>
    /// Opens the service manager with connect rights and the service by name; Handle stays 0 if
    /// either open fails, and Dispose closes whichever handles were opened.
    /// </summary>
    sealed class ServiceHandle : IDisposable
    {
        readonly nint manager = OpenSCManager(null, null, 0x0001);
        public nint Handle { get; }
        public ServiceHandle(string name) { if (manager != 0) Handle = OpenService(manager, name, 0xf01ff); }
        public void Dispose() { if (Handle != 0) CloseServiceHandle(Handle); if (manager != 0) CloseServiceHandle(manager); }
    }

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern nint OpenSCManager(string? machine, string? database, uint access);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern nint CreateService(nint manager, string name, string displayName, uint access, uint type, uint start, uint error, string binary, string? group, nint tag, string? dependencies, string? account, string? password);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
    static extern nint OpenService(nint manager, string name, uint access);

    [DllImport("advapi32.dll")]
    static extern bool StartService(nint service, int count, nint args);

    [DllImport("advapi32.dll")]
    static extern bool QueryServiceStatusEx(nint service, int level, out ServiceStatus status, int size, out int required);

    [DllImport("advapi32.dll")]
    static extern bool ControlService(nint service, uint control, out ServiceStatus status);

    [DllImport("advapi32.dll")]
    static extern bool DeleteService(nint service);

    [DllImport("advapi32.dll")]
    static extern bool CloseServiceHandle(nint service);

    [DllImport("kernel32.dll")]
    static extern bool SetDefaultDllDirectories(uint flags);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    static extern nint AddDllDirectory(string path);

    [DllImport("kernel32.dll")]
    static extern bool RemoveDllDirectory(nint cookie);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern nint LoadLibrary(string path);

    [DllImport("kernel32.dll", CharSet = CharSet.Ansi)]
    static extern nint GetProcAddress(nint library, string name);
}
