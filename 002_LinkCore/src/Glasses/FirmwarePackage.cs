/*
 * Finds firmware images in a folder by matching file names, then decides what to flash and how
 * urgent an update is. Scan builds the image list once. AppsFor filters and sorts a product id's
 * app images, and Plan and the instance LevelFor both take its first entry as the candidate.
 * Version order and family come from FirmwareUpdates. VerifyManifest checks the scanned images
 * against hashes in manifest.json in the same folder.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Link.Core.Glasses;

/// <summary>The images chosen for one flashing run.</summary>
public sealed record FirmwarePlan(IReadOnlyList<FirmwareImage> Files, string TargetApp, string? TargetDp, bool Peripheral);

/// <summary>
/// A folder of firmware images (app, DP and OSD), recognised by file name.
/// </summary>
public sealed class FirmwarePackage
{
    /// <summary>
    /// When the pair reports this DP version, Plan counts its DP as needing a reflash, even if the
    /// package holds the same version string.
    /// </summary>
    public const string BrokenDpVersion = "000_000000";

    public IReadOnlyList<FirmwareImage> Images { get; }
    public string Directory { get; }

    private FirmwarePackage(string directory, IReadOnlyList<FirmwareImage> images)
    {
        Directory = directory;
        Images = images;
    }

    /// <summary>
    /// A missing folder yields an empty package instead of throwing. Only files directly in the
    /// folder are enumerated, and names matching none of the three patterns are ignored.
    /// </summary>
    public static FirmwarePackage Scan(string directory)
    {
        var images = new List<FirmwareImage>();
        if (System.IO.Directory.Exists(directory))
        {
            foreach (var path in System.IO.Directory.EnumerateFiles(directory))
            {
                var name = Path.GetFileName(path);
                if (s_app.Match(name) is { Success: true } app)
                    images.Add(new FirmwareImage(path, FirmwareImageKind.App, app.Groups[1].Value));
                else if (s_dp.Match(name) is { Success: true } dp)
                    images.Add(new FirmwareImage(path, FirmwareImageKind.Dp, dp.Groups[1].Value));
                else if (s_osd.Match(name) is { Success: true } osd)
                    images.Add(new FirmwareImage(path, FirmwareImageKind.Osd, osd.Groups[1].Value));
            }
        }
        return new FirmwarePackage(directory, images);
    }

    /// <returns>The firmware family of a product id, or null when it has none.</returns>
    public static string? FamilyOf(int pid) => pid switch
    {
        0x1100 or 0x1101 => "09",
        0x1103 or 0x1104 => "12",
        _ => null,
    };

    /// <summary>
    /// Plan never adds DP or OSD images for these two ids.
    /// </summary>
    public static bool IsBootPid(int pid) => pid is 0x1100 or 0x1103;

    /// <summary>App images of the product's family, newest first.</summary>
    public IReadOnlyList<FirmwareImage> AppsFor(int pid, bool allowTest)
    {
        var family = FamilyOf(pid);
        if (family is null)
            return Array.Empty<FirmwareImage>();
        // Two app versions with the same first number and a date suffix are ordered by date and
        // then by their last two numbers, so builds that differ only in the second number compare
        // equal. The ThenByDescending puts first the one whose test status matches allowTest,
        // which only matters when allowTest is true.
        return Images
            .Where(i => i.Kind == FirmwareImageKind.App && FirmwareUpdates.Family(i.Version) == family &&
                        (allowTest || !FirmwareUpdates.IsTestBuild(i.Version)))
            .OrderByDescending(i => i.Version, Comparer<string>.Create(FirmwareUpdates.Compare))
            .ThenByDescending(i => FirmwareUpdates.IsTestBuild(i.Version) == allowTest)
            .ToList();
    }

    /// <returns>null when no app image fits the product.</returns>
    public FirmwarePlan? Plan(int pid, string? currentDp, bool allowTest, bool repair)
    {
        var app = AppsFor(pid, allowTest).FirstOrDefault();
        if (app is null)
            return null;
        var files = new List<FirmwareImage> { app };
        // The newest DP is picked by ordinal order of its captured version. The OSD is picked by
        // its number, and a version that doesn't parse counts as 0.
        var dp = Images.Where(i => i.Kind == FirmwareImageKind.Dp)
                       .OrderByDescending(i => i.Version, StringComparer.Ordinal)
                       .FirstOrDefault();
        var osd = Images.Where(i => i.Kind == FirmwareImageKind.Osd)
                        .OrderByDescending(i => int.TryParse(i.Version, out var n) ? n : 0)
                        .FirstOrDefault();
        // Any DP mismatch, newer or older, adds the peripheral images, as do repair and an unknown
        // or broken current DP. A current DP equal to the package DP without repair flashes the
        // app alone.
        var peripheral = !IsBootPid(pid) && dp is not null &&
                         (repair || currentDp is null || currentDp == BrokenDpVersion || currentDp != dp.Version);
        if (peripheral)
        {
            files.Add(dp!);
            if (osd is not null)
                files.Add(osd);
        }
        return new FirmwarePlan(files, app.Version, peripheral ? dp!.Version : null, peripheral);
    }

    public FirmwareUpdateLevel LevelFor(int pid, string? current, bool allowTest) =>
        LevelFor(current, AppsFor(pid, allowTest).FirstOrDefault()?.Version, false);

    /// <summary>
    /// None when the candidate is not newer; Required when forced or when the
    /// candidate reaches the family's direct-mode minimum the current version
    /// is below; Recommended otherwise.
    /// </summary>
    public static FirmwareUpdateLevel LevelFor(string? current, string? candidate, bool forced)
    {
        // An empty current or candidate version, or a candidate not newer than current, means no
        // update before any floor check.
        if (string.IsNullOrWhiteSpace(current) || string.IsNullOrWhiteSpace(candidate) ||
            FirmwareUpdates.Compare(current, candidate) >= 0)
            return FirmwareUpdateLevel.None;
        // If the family has no entry in DirectModeMinimum, floor stays null, so the result can
        // only be Required when forced.
        var belowFloor = DirectModeMinimum.TryGetValue(FirmwareUpdates.Family(current), out var floor) &&
                         FirmwareUpdates.Compare(current, floor) < 0;
        var reachesFloor = floor is not null && FirmwareUpdates.Compare(candidate, floor) >= 0;
        return forced || (belowFloor && reachesFloor)
            ? FirmwareUpdateLevel.Required
            : FirmwareUpdateLevel.Recommended;
    }

    public static FirmwareSource ChooseSource(bool local, bool repair, string? bundled, string? cloud)
    {
        if (local)
            return FirmwareSource.Local;
        // Without local, bundled wins on repair, on an empty cloud version, or when cloud isn't
        // newer than bundled. A null bundled with a non-empty cloud version picks Cloud.
        return repair || string.IsNullOrWhiteSpace(cloud) ||
               (bundled is not null && FirmwareUpdates.Compare(cloud, bundled) <= 0)
            ? FirmwareSource.Bundled
            : FirmwareSource.Cloud;
    }

    /// <returns>null when every image matches its SHA-256 in manifest.json, otherwise the name of the first file that fails.</returns>
    public string? VerifyManifest()
    {
        var path = Path.Combine(Directory, "manifest.json");
        if (!File.Exists(path))
            return "manifest.json";
        try
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(path));
            // An absent or unparsable manifest, or one without a "files" object, is reported as
            // manifest.json rather than by an image name.
            if (!doc.RootElement.TryGetProperty("files", out var files) || files.ValueKind != JsonValueKind.Object)
                return "manifest.json";
            // Each scanned image needs a string entry under its Name. Extra manifest entries
            // aren't checked, and an empty package with a valid manifest returns null.
            foreach (var image in Images)
            {
                if (!files.TryGetProperty(image.Name, out var entry) || entry.GetString() is not { } expected)
                    return image.Name;
                if (!string.Equals(Sha256(image.Path), expected, StringComparison.OrdinalIgnoreCase))
                    return image.Name;
            }
            return null;
        }
        catch (Exception e) when (e is JsonException or IOException or UnauthorizedAccessException)
        {
            return "manifest.json";
        }
    }

    public static string Sha256(string path)
    {
        using var stream = File.OpenRead(path);
        return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
    }

    private static readonly Regex s_app = new(@"^DORVIVIA_P6S_fw_app_(\d{2}\.\d\.\d{2}\.\d{3}_\d{8})\.bin$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex s_dp = new(@"^LT7911UXC_(\d{3}_\d{6})_0x[0-9a-f]+\.bin$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex s_osd = new(@"^osd_p6s_(\d+)\.bin$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>Per family, the first app version that supports direct mode.</summary>
    public static readonly IReadOnlyDictionary<string, string> DirectModeMinimum = new Dictionary<string, string>
    {
        ["09"] = "09.1.02.006_20261028",
        ["12"] = "12.1.02.006_20261028",
    };
}
