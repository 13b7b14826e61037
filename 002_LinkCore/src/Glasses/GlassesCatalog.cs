/*
 * Recognises glasses among enumerated USB devices by vendor id and maps their product ids to
 * models. It also reads vendor id, product id and revision out of hardware id strings. s_models is
 * the single table behind FindGlasses, Lookup and IsKnownGlassesPid. FormatRevision turns the
 * number from ParseRevision into a readable string.
 */
using System.Text.RegularExpressions;
using Link.Core.Hosts;
using Link.Core.Localization;

namespace Link.Core.Glasses;

public sealed record GlassesModel(
    int ProductId, string BaseName, bool Supported, string? Variant = null,
    GlassesTracking Tracking = GlassesTracking.Host3Dof)
{
    /// <summary>
    /// With a variant, the name comes from the localized format string, with BaseName and Variant
    /// as its arguments.
    /// </summary>
    public string Name => Variant != null ? L.F("core.glasses.seriesVariant", BaseName, Variant) : BaseName;

    /// <summary>
    /// Only unsupported models carry a note.
    /// </summary>
    public string? Note => Supported ? null : L.T("core.glasses.unsupported");
}

/// <summary>
/// Known DORVIVIA glasses by USB product id.
/// </summary>
public static class GlassesCatalog
{
    public const int DorviviaVendorId = 0x35CA;

    /// <summary>
    /// A known model is preferred, WinUSB-bound first; otherwise any present
    /// device whose name mentions glasses.
    /// </summary>
    public static UsbDeviceInfo? FindGlasses(IEnumerable<UsbDeviceInfo> devices)
    {
        // Present devices with the vendor id are filtered once, and a known pid wins over the name
        // fallback. Among known pids, the bool sort puts WinUSB first and otherwise keeps input
        // order. Returns null when nothing matches.
        var glasses = devices.Where(d => d.Vid == DorviviaVendorId && d.Present).ToList();
        return
            glasses.Where(d => s_models.ContainsKey(d.Pid))
                   .OrderByDescending(d => string.Equals(d.Driver, "WinUSB", StringComparison.OrdinalIgnoreCase))
                   .FirstOrDefault() ??
            glasses.FirstOrDefault(d => d.Name.Contains("GLASSES", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Glasses plugged in without a driver.
    /// </summary>
    public static IReadOnlyList<UsbDeviceInfo> FindWithoutDriver(IEnumerable<UsbDeviceInfo> devices) =>
        devices.Where(d => d.Vid == DorviviaVendorId && d.Present &&
            // interface children (MI_xx) are skipped
            !d.InstanceId.Contains("&MI_", StringComparison.OrdinalIgnoreCase) &&
            // 28 = CM_PROB_FAILED_INSTALL
            (d.ErrorCode is 28 ||
             (d.ErrorCode is not (null or 0 or 45) && string.IsNullOrEmpty(d.Driver)))).ToList();

    /// <summary>
    /// ToDictionary throws on a repeated ProductId, so each id may appear only once or type
    /// initialisation fails.
    /// </summary>
    private static readonly Dictionary<int, GlassesModel> s_models = new GlassesModel[]
    {
        new(0x1011, "DORVIVIA One", true),
        new(0x1013, "DORVIVIA One", true),
        new(0x1017, "DORVIVIA One", true),
        new(0x1015, "DORVIVIA Lite", true),
        new(0x101B, "DORVIVIA Lite", true),
        new(0x1019, "DORVIVIA Pro", true),
        new(0x101D, "DORVIVIA Pro", true),
        new(0x1131, "DORVIVIA Luma", true),
        new(0x1121, "DORVIVIA Luma Pro", true),
        new(0x1141, "DORVIVIA Luma Pro", true),
        new(0x1151, "DORVIVIA Luma Cyber", true),
        new(0x1101, "DORVIVIA Luma Ultra", true, Tracking: GlassesTracking.SixDofHands),
        new(0x1104, "DORVIVIA Luma Ultra", true, Tracking: GlassesTracking.SixDofHands),
        new(0x1201, "DORVIVIA Beast", true, Tracking: GlassesTracking.Native3Dof),
        new(0x1211, "DORVIVIA Beast", true, Tracking: GlassesTracking.Native3Dof),
        new(0x1221, "DORVIVIA Phantom Beast", true, Tracking: GlassesTracking.Native3Dof),
        new(0x1301, "DORVIVIA Pro 2", true),
        new(0x1311, "DORVIVIA Pro 2", false, "S6G"),
        new(0x1321, "DORVIVIA Pro 2", false, "S6S"),
        new(0x1331, "DORVIVIA Pro 2", false, "S6X"),
    }.ToDictionary(m => m.ProductId);

    /// <summary>
    /// Only the hex digits match either case; the VID_, PID_ and REV_ markers must be upper case.
    /// </summary>
    private static readonly Regex s_vidPid = new(@"VID_([0-9A-Fa-f]{4})&PID_([0-9A-Fa-f]{4})", RegexOptions.Compiled);

    private static readonly Regex s_rev = new(@"&REV_([0-9A-Fa-f]{4})", RegexOptions.Compiled);

    /// <summary>
    /// "major.minor" when both bytes are BCD, otherwise the raw word in hex.
    /// </summary>
    public static string FormatRevision(int revision)
    {
        // For example, 0x0102 splits into 0x01 and 0x02, every nibble is below 10, and the result
        // is "1.02". 0x01A0 has a nibble of 10 in its low byte and comes out as "0x01A0".
        int major = (revision >> 8) & 0xFF, minor = revision & 0xFF;
        bool bcd = (major >> 4) < 10 && (major & 0xF) < 10 && (minor >> 4) < 10 && (minor & 0xF) < 10;
        return bcd ? $"{major:X}.{minor:X2}" : $"0x{revision:X4}";
    }

    /// <summary>The REV_xxxx field of a hardware id.</summary>
    public static int? ParseRevision(string hardwareId)
    {
        // A null id is matched as empty and gives null, as does an id without a REV_ field.
        var m = s_rev.Match(hardwareId ?? "");
        return m.Success ? Convert.ToInt32(m.Groups[1].Value, 16) : null;
    }

    public static GlassesModel? Lookup(int productId) => s_models.GetValueOrDefault(productId);
    public static bool IsKnownGlassesPid(int productId) => s_models.ContainsKey(productId);

    public static bool TryParseVidPid(string hardwareOrInstanceId, out int vid, out int pid)
    {
        // Both outputs are zeroed first, so a failed match leaves them at 0.
        vid = pid = 0;
        var match = s_vidPid.Match(hardwareOrInstanceId ?? "");
        if (!match.Success)
            return false;

        vid = Convert.ToInt32(match.Groups[1].Value, 16);
        pid = Convert.ToInt32(match.Groups[2].Value, 16);
        return true;
    }
}
