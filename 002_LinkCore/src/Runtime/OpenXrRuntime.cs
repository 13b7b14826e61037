using System.IO;
using Microsoft.Win32;
using Link.Core.Hosts;
using Link.Core.Localization;

namespace Link.Core.Runtime;

// The OpenXR runtime registry: which runtimes are registered and which one is active, which of
// them is a DORVIVIA runtime, and switching the active runtime through an elevated helper.

/// <summary>One OpenXR runtime registered on this machine.</summary>
public sealed record RuntimeInfo(
    string ManifestPath, OpenXrManifest? Manifest, RuntimeVendor Vendor,
    string DisplayName, string? Version, bool IsActive, bool IsRegistered)
{
    /// <summary>The manifest could be loaded.</summary>
    public bool ManifestExists => Manifest is not null;
    public bool LibraryExists => Manifest?.LibraryPath is not null && File.Exists(Manifest.LibraryPath);

    /// <summary>
    /// Every service image a DORVIVIA runtime may ship, looked up in this order next to the runtime's
    /// library.
    /// </summary>
    public static readonly string[] ServiceExeNames = ["dorvivia-service.exe", "monado-service.exe"];

    /// <summary>
    /// The runtime's service image beside its library: the first of <see cref="ServiceExeNames"/>
    /// that exists, otherwise the path the first one would have.
    /// </summary>
    public string? ServiceExePath
    {
        get
        {
            // A null manifest or library path gives an empty string, so no directory and a null
            // result.
            string? directory = Path.GetDirectoryName(Manifest?.LibraryPath ?? "");
            if (string.IsNullOrEmpty(directory)) return null;
            foreach (string name in ServiceExeNames)
            {
                string candidate = Path.Combine(directory, name);
                if (File.Exists(candidate)) return candidate;
            }
            // When no candidate exists, the first name's path is still returned, so ServiceExists
            // is false but callers get a path to report.
            return Path.Combine(directory, ServiceExeNames[0]);
        }
    }

    public bool ServiceExists => ServiceExePath is { } path && File.Exists(path);

    /// <summary>How long to wait for a service to stop.</summary>
    public static readonly TimeSpan StopTimeout = TimeSpan.FromSeconds(20);

    /// <summary>The service's stop event.</summary>
    public const string StopEventName = "Local\\dorvivia-service-stop";

    /// <summary>The service's switch-to-2D event.</summary>
    public const string To2dEventName = "Local\\dorvivia-to-2d";

    /// <summary>The mutex that marks the glasses as lent to a running session.</summary>
    public const string GlassesLentMutexName = "Local\\dorvivia-glasses-lent";
}

public sealed record RuntimeSnapshot(
    string? ActiveManifestPath, string? PreviousActiveManifestPath, IReadOnlyList<RuntimeInfo> Runtimes)
{
    /// <summary>
    /// Read marks at most one runtime active, since the comparison is against the single
    /// ActiveRuntime value.
    /// </summary>
    public RuntimeInfo? Active => Runtimes.FirstOrDefault(r => r.IsActive);

    /// <summary>
    /// The DORVIVIA runtime to act on: runtimes whose library exists come first, then the highest
    /// version, then the active one.
    /// </summary>
    public RuntimeInfo? Dorvivia =>
        Runtimes.Where(r => r.Vendor == RuntimeVendor.Dorvivia)
            .OrderByDescending(r => r.LibraryExists)
            .ThenByDescending(r => RuntimeIdentity.SortableVersion(r.Version) ?? new Version(0, 0))
            .ThenByDescending(r => r.IsActive)
            .FirstOrDefault();

    /// <summary>Whether the active runtime is a DORVIVIA runtime.</summary>
    public bool DorviviaIsActive => Active?.Vendor == RuntimeVendor.Dorvivia;
}

public sealed class RuntimeRegistry
{
    public const string KhronosKey = @"SOFTWARE\Khronos\OpenXR\1";
    public const string AvailableRuntimesKey = KhronosKey + @"\AvailableRuntimes";
    public const string DorviviaKey = @"SOFTWARE\DORVIVIA\Liquid\Runtime";
    public const string PreviousActiveValue = "PreviousActiveRuntime";

    private readonly IDeviceHost _host;

    public RuntimeRegistry(IDeviceHost host) => _host = host;

    public RuntimeSnapshot Read()
    {
        string? active = Normalize(_host.GetRegistryString(KhronosKey, "ActiveRuntime"));
        string? previous = Normalize(_host.GetRegistryString(DorviviaKey, PreviousActiveValue));

        // Registered runtimes are the value names of AvailableRuntimes; empty or whitespace names
        // drop out after normalizing.
        var registered = _host.GetRegistryValueNames(AvailableRuntimesKey)
            .Select(Normalize).Where(p => !string.IsNullOrEmpty(p)).Cast<string>().ToList();

        var candidates = new List<string>(registered);
        // The active runtime is listed even when it is missing from AvailableRuntimes, so it is
        // still shown, with IsRegistered false.
        if (active is not null && !candidates.Contains(active, StringComparer.OrdinalIgnoreCase))
            candidates.Add(active);

        var runtimes = candidates.Select(path =>
        {
            OpenXrManifest? manifest = OpenXrManifest.TryLoad(path);
            RuntimeVendor vendor = RuntimeIdentity.Identify(manifest, path);
            string? version = null;
            // Only DORVIVIA runtimes get a version: the manifest's own field first, then the version
            // file beside it.
            if (manifest is not null && vendor == RuntimeVendor.Dorvivia)
                version = manifest.Dorvivia?.Version ?? RuntimeIdentity.ParseVersion(RuntimeIdentity.ReadVersionFile(manifest));

            return new RuntimeInfo(
                path, manifest, vendor,
                RuntimeIdentity.VendorDisplayName(vendor, manifest),
                version,
                IsActive: active is not null && string.Equals(active, path, StringComparison.OrdinalIgnoreCase),
                IsRegistered: registered.Contains(path, StringComparer.OrdinalIgnoreCase));
        }).ToList();

        return new RuntimeSnapshot(active, previous, runtimes);
    }

    /// <summary>
    /// Returns null for blank input; a path that GetFullPath rejects is kept trimmed but unresolved
    /// rather than failing the whole read.
    /// </summary>
    private static string? Normalize(string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) return null;
        try { return Path.GetFullPath(path.Trim()); }
        catch { return path.Trim(); }
    }
}

/// <summary>
/// Rewrites the machine-wide OpenXR registry. That needs admin rights, so the program re-runs
/// itself elevated with the helper arguments below.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public static class RuntimeSwitcher
{
    public const string SetArg = "--set-active-runtime";
    public const string RestoreArg = "--restore-active-runtime";

    /// <summary>
    /// Only the first argument decides; the helper flags are not recognized anywhere later in the
    /// list.
    /// </summary>
    public static bool IsSwitcherInvocation(string[] args) =>
        args.Length > 0 && (args[0] == SetArg || args[0] == RestoreArg);

    /// <summary>Exit codes: 0 ok, 1 failed, 2 internal (the helper was launched wrongly), 5 access denied.</summary>
    public static int Execute(string[] args)
    {
        try
        {
            // A set without a manifest path falls through to exit code 2, as does any unknown
            // first argument.
            if (args[0] == SetArg && args.Length >= 2) { SetActive(args[1]); return 0; }
            if (args[0] == RestoreArg) { Restore(); return 0; }
            return 2;
        }
        // The elevated helper could not get write access (a group policy or an ACL deny).
        catch (UnauthorizedAccessException) { return 5; }
        catch { return 1; }
    }

    private static void SetActive(string manifestPath)
    {
        // Resolve the path first so the stored value and the comparison with the current
        // ActiveRuntime use the same absolute form as the path Read normalizes.
        manifestPath = Path.GetFullPath(manifestPath);
        if (!File.Exists(manifestPath)) throw new FileNotFoundException(manifestPath);

        using var khr = Registry.LocalMachine.CreateSubKey(RuntimeRegistry.KhronosKey, true)
            ?? throw new UnauthorizedAccessException();
        string? current = khr.GetValue("ActiveRuntime") as string;

        // Remember who to put back, but never overwrite a value we wrote earlier and haven't
        // restored: re-running --set-active from a CLI session would otherwise forget it.
        if (!string.Equals(current, manifestPath, StringComparison.OrdinalIgnoreCase))
        {
            using var vendorKey = Registry.LocalMachine.CreateSubKey(RuntimeRegistry.DorviviaKey, true)
                ?? throw new UnauthorizedAccessException();
            // Only an absent value counts as free; an empty current ActiveRuntime is never saved,
            // so a later restore deletes ActiveRuntime rather than writing an empty path.
            if (vendorKey.GetValue(RuntimeRegistry.PreviousActiveValue) is null && !string.IsNullOrEmpty(current))
                vendorKey.SetValue(RuntimeRegistry.PreviousActiveValue, current!, RegistryValueKind.String);
        }

        khr.SetValue("ActiveRuntime", manifestPath, RegistryValueKind.String);

        // Keep the manifest registered in AvailableRuntimes as well.
        using var available = Registry.LocalMachine.CreateSubKey(RuntimeRegistry.AvailableRuntimesKey, true);
        // An existing entry keeps its data; only a missing one is added, with 0.
        if (available is not null && available.GetValue(manifestPath) is null)
            available.SetValue(manifestPath, 0, RegistryValueKind.DWord);
    }

    private static void Restore()
    {
        using var vendorKey = Registry.LocalMachine.OpenSubKey(RuntimeRegistry.DorviviaKey, true);
        string? previous = vendorKey?.GetValue(RuntimeRegistry.PreviousActiveValue) as string;

        using var khr = Registry.LocalMachine.CreateSubKey(RuntimeRegistry.KhronosKey, true)
            ?? throw new UnauthorizedAccessException();
        // A saved runtime whose manifest no longer exists is not written back; ActiveRuntime is
        // removed instead, leaving no runtime active.
        if (!string.IsNullOrEmpty(previous) && File.Exists(previous))
            khr.SetValue("ActiveRuntime", previous, RegistryValueKind.String);
        else
            khr.DeleteValue("ActiveRuntime", false);

        // The value is either restored (then there is nothing to restore) or pointed at a runtime
        // that no longer exists (then keeping it would make every later Set decline to save the new
        // one). Either way it must go after a restore.
        if (vendorKey is not null)
            vendorKey.DeleteValue(RuntimeRegistry.PreviousActiveValue, false);
    }

    /// <summary>
    /// Runs this executable elevated with <c>--set-active-runtime</c> / <c>--restore-active-runtime</c>
    /// and maps the helper's exit code to (success, notice). A declined consent prompt is reported
    /// as a notice, not thrown.
    /// </summary>
    public static async Task<(bool Success, string Notice)> RequestAsync(string[] args, CancellationToken cancellationToken)
    {
        string? exe = Environment.ProcessPath;
        if (string.IsNullOrEmpty(exe)) return (false, L.T("core.switcher.noExePath"));

        // Verb "runas" only works with UseShellExecute true; it makes the shell show the elevation
        // consent prompt.
        var psi = new System.Diagnostics.ProcessStartInfo(exe) { UseShellExecute = true, Verb = "runas" };
        foreach (string arg in args) psi.ArgumentList.Add(arg);

        try
        {
            using var process = System.Diagnostics.Process.Start(psi);
            if (process is null) return (false, L.T("core.switcher.elevateFailed"));
            // Cancelling stops the wait only, throwing OperationCanceledException that the last
            // catch returns as its message; the elevated helper keeps running.
            await process.WaitForExitAsync(cancellationToken).ConfigureAwait(false);
            return process.ExitCode switch
            {
                0 => (true, ""),
                5 => (false, L.T("core.switcher.noPermission")),
                2 => (false, L.T("core.switcher.badArguments")),
                _ => (false, L.F("core.switcher.failedWithCode", process.ExitCode)),
            };
        }
        catch (System.ComponentModel.Win32Exception e) when (e.NativeErrorCode == 1223) // ERROR_CANCELLED
        { return (false, L.T("core.switcher.cancelled")); }
        catch (Exception e) { return (false, e.Message); }
    }

    // Named entry points, so callers always pass the complete argument set.
    public static Task<(bool Success, string Notice)> SetActiveAsync(string manifestPath, CancellationToken ct)
        => RequestAsync([SetArg, manifestPath], ct);
    public static Task<(bool Success, string Notice)> RestoreAsync(CancellationToken ct)
        => RequestAsync([RestoreArg], ct);
}
