using System.Text.Json;
using Link.Core.Glasses;
using Link.Core.Localization;
using Link.Core.Runtime;

namespace Link.Core.Checks;

public static class StandardChecks
{
    public static IReadOnlyList<ICheck> Create() =>
        new ICheck[]
        {
            new GlassesUsbCheck(),
            new GlassesDisplayCheck(),
            new ServiceStaleCheck(),
            new RuntimeDefaultCheck(),
            new XrAppsCheck(),
            new LogWritableCheck(),
            new CommandPortCheck(),
            new BenchmarkInstalledCheck(),
            new PowerCheck(),
        };
}

/// <summary>
/// Which OpenXR runtime is the ACTIVE one — the value at
/// HKLM\SOFTWARE\Khronos\OpenXR\1\ActiveRuntime, which is what the loader and every
/// client read first. A second runtime manifest on disk changes nothing
/// until this points at it.
/// </summary>
public sealed class RuntimeDefaultCheck : CheckBase
{
    public override string Id => "runtime.default";
    public override string Title => L.T("check.runtimeDefault.title");

    public override Task<CheckResult> RunAsync(CheckContext context, CancellationToken cancellationToken)
    {
        var active = context.Runtime.Active;
        if (active is null)
            return Task.FromResult(CheckResult.Info(L.T("check.runtimeDefault.none"), L.T("check.runtimeDefault.perAppDetail")));

        return Task.FromResult(active.Vendor == RuntimeVendor.Dorvivia
            ? CheckResult.Info("DORVIVIA OpenXR Runtime", L.T("check.runtimeDefault.dorviviaDetail"))
            : CheckResult.Info(active.DisplayName, L.T("check.runtimeDefault.perAppDetail")));
    }
}

/// <summary>
/// Is the glasses' USB endpoint there, with a driver bound, and is it a
/// known and supported model? While the glasses are lent to the desktop
/// mirror, the fix takes them back.
/// </summary>
public sealed class GlassesUsbCheck : CheckBase
{
    public override string Id => "glasses.usb";
    public override string Title => L.T("check.glassesUsb.title");
    // Until the endpoint can be put back, offering "re-check" as the fix is a
    // lie — re-checking changes nothing and the glasses stay unusable.
    public override string? FixLabel => _lent ? L.T("check.glassesUsb.takeBack") : L.T("check.recheck");

    // Carried from RunAsync to DoFixAsync. The host's Run path calls the two
    // back to back, and a Fail outcome is exactly when the fix is offered.
    private volatile bool _lent;

    public override Task<CheckResult> RunAsync(CheckContext context, CancellationToken cancellationToken)
    {
        // Lending is checked first because a lent endpoint is not reachable, so the USB scan below
        // would mislead.
        _lent = context.GlassesLent();
        if (_lent)
        {
            return Task.FromResult(CheckResult.Fail(L.T("check.glassesUsb.lent"), L.T("check.glassesUsb.lentDetail")));
        }

        var all = context.Host.GetUsbDevices();

        // A glasses endpoint with no driver bound is not a health state — no
        // session can reach it. Reporting it through the glasses branch below
        // says "unknown model", which tells the user nothing.
        var driverless = GlassesCatalog.FindWithoutDriver(all);
        // Driverless endpoints are reported before the glasses lookup, so a present but unbound
        // device never reaches the unknown-model path.
        if (driverless.Count > 0)
        {
            return Task.FromResult(CheckResult.Fail(
                L.T("health.driver-missing.short"),
                L.F("health.driver-missing.msg", string.Join(", ", driverless.Select(d => d.Name)))
                    + "\n" + L.T("health.driver-missing.action")));
        }

        // What is there is not all DORVIVIA USB — a keyboard shares no driver
        // with the glasses and has no business in a catalogue of glasses.
        var device = GlassesCatalog.FindGlasses(all);

        if (device is null)
        {
            return Task.FromResult(CheckResult.Fail(
                L.T("check.glassesUsb.missing"),
                L.T("check.glassesUsb.missingDetail")));
        }

        // An unknown product id warns rather than fails, so a newer model does not block the run.
        var model = GlassesCatalog.Lookup(device.Pid);
        if (model is null)
        {
            return Task.FromResult(CheckResult.Warn(
                L.F("check.glassesUsb.unknownModel", device.Pid.ToString("X4", System.Globalization.CultureInfo.InvariantCulture)),
                device.Name));
        }

        if (!model.Supported)
        {
            return Task.FromResult(CheckResult.Fail(
                L.F("check.glassesUsb.unsupported", model.Name),
                model.Note));
        }

        // The driver name follows the model name, and only when there is one.
        var driver = string.IsNullOrEmpty(device.Driver) ? "" : L.F("check.glassesUsb.driver", device.Driver);
        return Task.FromResult(CheckResult.Pass(L.F("check.glassesUsb.connected", model.Name, driver), device.Name + "  " + device.InstanceId));
    }

    protected override async Task DoFixAsync(CheckContext context, CancellationToken cancellationToken)
    {
        // When the glasses are not lent the fix does nothing and only the re-check runs.
        if (_lent) await context.TakeGlassesBackAsync(cancellationToken).ConfigureAwait(false);
    }
}

/// <summary>
/// Is the device's display still there? Without it the runtime
/// has nothing to render to.
/// </summary>
public sealed class GlassesDisplayCheck : CheckBase
{
    public override string Id => "glasses.display";
    public override string Title => L.T("check.glassesDisplay.title");
    public override string FixLabel => L.T("check.recheck");
    public override bool ForEndUsers => true;

    public override Task<CheckResult> RunAsync(CheckContext context, CancellationToken cancellationToken)
    {
        var displays = context.Host.GetDisplays();
        // A display matches by name or by a 1200-pixel height with width 1920 or 3840, so an
        // unnamed display of those sizes is also taken as the glasses.
        var dorviviaDisplay = displays.FirstOrDefault(d =>
            d.FriendlyName.Contains("DORVIVIA", StringComparison.OrdinalIgnoreCase)
            || (d.Height == 1200 && (d.Width == 1920 || d.Width == 3840)));

        if (dorviviaDisplay is null)
        {
            // Direct mode: the glasses show up as a plain monitor that the
            // display list above does not match.
            if (context.Host.GetGlassesMonitor()?.Present == true)
                return Task.FromResult(CheckResult.Pass(L.T("check.glassesDisplay.directMode"), null));

            // The detail lists every display seen, for example "Generic 2560×1440", to show what
            // was found instead.
            var seen = string.Join(L.T("check.listSeparator"), displays.Select(d => $"{d.FriendlyName} {d.Width}×{d.Height}"));
            return Task.FromResult(CheckResult.Fail(
                L.T("check.glassesDisplay.missing"),
                L.F("check.glassesDisplay.missingDetail", seen)));
        }

        // A width of 3840 means side-by-side 3D; any other matched width is reported as 2D.
        var mode = dorviviaDisplay.Width == 3840 ? "3D" : "2D";
        return Task.FromResult(CheckResult.Pass(
            L.F("check.glassesDisplay.mode", dorviviaDisplay.Width, dorviviaDisplay.Height, dorviviaDisplay.RefreshHz, mode),
            L.F("check.glassesDisplay.adapter", dorviviaDisplay.FriendlyName, dorviviaDisplay.AdapterName)));
    }
}
