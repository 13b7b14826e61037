/*
 * Covers firmware package handling. This includes scanning a directory of image files and planning
 * which to flash for a pid, checking a manifest of SHA-256 hashes, grading update urgency, and
 * choosing between local, bundled and cloud images. It also covers persisting the update marker
 * and history, and reading the running version from the service log. Package writes each name as a
 * small text file whose content includes the name, so every image has a distinct hash.
 */
using Link.Core.Glasses;
using LinkCore.Tests.Hosts;
using Xunit;

namespace LinkCore.Tests.Glasses;

public class FirmwareTests
{
    /// <summary>
    /// Scan classifies images from file names like these, and the test expects readme.txt to be
    /// left out of the plan.
    /// </summary>
    const string App = "DORVIVIA_P6S_fw_app_09.0.02.007_20261101.bin";
    /// <summary>
    /// The 09.1 build is picked by Plan only when allowTest is true; otherwise the 09.0 build is
    /// the target.
    /// </summary>
    const string TestApp = "DORVIVIA_P6S_fw_app_09.1.02.008_20261201.bin";
    /// <summary>
    /// The 123_456789 in this name is the DP version compared with currentDp.
    /// </summary>
    const string Dp = "LT7911UXC_123_456789_0x1a.bin";
    const string Osd = "osd_p6s_3.bin";

    static string Package(params string[] names)
    {
        var dir = TestEnvironment.NewDir("firmware");
        foreach (var n in names) File.WriteAllText(Path.Combine(dir, n), "image " + n);
        return dir;
    }

    [Fact]
    public void ChoosesAndVerifiesTheImagesForAPair()
    {
        var dir = Package(App, TestApp, Dp, Osd, "readme.txt");
        var package = FirmwarePackage.Scan(dir);

        // currentDp 000_000000 differs from the image's 123_456789, so the DP and OSD images join
        // the app and Peripheral is true. With currentDp 123_456789, Peripheral comes back false.
        var plan = package.Plan(0x1101, currentDp: "000_000000", allowTest: false, repair: false)!;
        Assert.Equal([App, Dp, Osd], plan.Files.Select(f => f.Name));
        Assert.Equal([FirmwareImageKind.App, FirmwareImageKind.Dp, FirmwareImageKind.Osd], plan.Files.Select(f => f.Kind));
        Assert.Equal("09.0.02.007_20261101", plan.TargetApp);
        Assert.True(plan.Peripheral);

        // A boot pid gets the app alone; a test build only when asked for.
        Assert.Equal([App], package.Plan(0x1100, null, false, false)!.Files.Select(f => f.Name));
        Assert.Equal("09.1.02.008_20261201", package.Plan(0x1101, "123_456789", allowTest: true, false)!.TargetApp);
        Assert.False(package.Plan(0x1101, "123_456789", false, false)!.Peripheral);

        // With no manifest.json on disk, VerifyManifest returns "manifest.json" as the failing
        // name. Once upper-case hashes of every image are written it returns null. After the DP
        // image is changed, it returns that image's name.
        Assert.Equal("manifest.json", package.VerifyManifest());
        var files = package.Images.ToDictionary(i => i.Name, i => (object)FirmwarePackage.Sha256(i.Path).ToUpperInvariant());
        File.WriteAllText(Path.Combine(dir, "manifest.json"), System.Text.Json.JsonSerializer.Serialize(new { files }));
        Assert.Null(package.VerifyManifest());
        File.AppendAllText(Path.Combine(dir, Dp), "tampered");
        Assert.Equal(Dp, package.VerifyManifest());
    }

    /// <summary>
    /// Worked cases: .005 to .007 is Required even unforced, while .006 to .007 is only Recommended
    /// unless forced. The same version is None even when forced, and an unknown current version is
    /// None.
    /// </summary>
    [Theory]
    [InlineData("09.0.02.005_20260901", "09.0.02.007_20261101", false, FirmwareUpdateLevel.Required)]    // crosses the direct-mode floor
    [InlineData("09.0.02.006_20261030", "09.0.02.007_20261101", false, FirmwareUpdateLevel.Recommended)]
    [InlineData("09.0.02.007_20261101", "09.0.02.007_20261101", true, FirmwareUpdateLevel.None)]
    [InlineData("09.0.02.006_20261030", "09.0.02.007_20261101", true, FirmwareUpdateLevel.Required)]
    [InlineData("1.3.3_1125", "1.3.4_1125", false, FirmwareUpdateLevel.Recommended)]                   // a family with no floor
    [InlineData(null, "09.0.02.007_20261101", true, FirmwareUpdateLevel.None)]
    public void GradesHowUrgentAnUpdateIs(string? current, string candidate, bool forced, FirmwareUpdateLevel level) =>
        Assert.Equal(level, FirmwarePackage.LevelFor(current, candidate, forced));

    /// <summary>
    /// A local image wins, and repair takes the bundled one. Otherwise the cloud image is taken
    /// only when newer than the bundled one (.009 over .007), or when there is no bundled version.
    /// </summary>
    [Theory]
    [InlineData(true, false, "09.0.02.007_20261101", "09.0.02.009_20261201", FirmwareSource.Local)]
    [InlineData(false, true, "09.0.02.007_20261101", "09.0.02.009_20261201", FirmwareSource.Bundled)]
    [InlineData(false, false, "09.0.02.007_20261101", "09.0.02.009_20261201", FirmwareSource.Cloud)]
    [InlineData(false, false, "09.0.02.009_20261201", "09.0.02.007_20261101", FirmwareSource.Bundled)]
    [InlineData(false, false, null, "09.0.02.007_20261101", FirmwareSource.Cloud)]
    public void TakesTheCloudImageOnlyWhenItIsNewer(bool local, bool repair, string? bundled, string cloud, FirmwareSource source) =>
        Assert.Equal(source, FirmwarePackage.ChooseSource(local, repair, bundled, cloud));

    [Fact]
    public void KeepsTheUpdateMarkerAndTheHistory()
    {
        var dir = TestEnvironment.NewDir("firmware-state");
        var markerPath = Path.Combine(dir, "Firmware", "update.json");
        Assert.Null(FirmwareMarker.Load(markerPath));
        // The marker's state PendingReplug is written as "pending-replug" in indented JSON. Load
        // returns null before Save and after Delete.
        var marker = new FirmwareMarker(0x1101, "09.0.02.005_20260901", "09.0.02.007_20261101", null, false, "cloud",
            FirmwareMarker.PendingReplug, new DateTime(2026, 12, 14, 12, 0, 0, DateTimeKind.Utc), 2);
        marker.Save(markerPath);
        Assert.Equal(marker, FirmwareMarker.Load(markerPath));
        Assert.Contains("\"state\": \"pending-replug\"", File.ReadAllText(markerPath));
        FirmwareMarker.Delete(markerPath);
        Assert.Null(FirmwareMarker.Load(markerPath));

        var historyPath = Path.Combine(dir, "Firmware", "history.jsonl");
        // Keep + 3 entries are written with details "0" upward, and a malformed line is appended.
        // Read skips that line and keeps the last Keep entries. The oldest left is "3" and the
        // newest is "52", so Keep is 50.
        for (var i = 0; i < FirmwareHistory.Keep + 3; i++)
            FirmwareHistory.Append(new FirmwareHistoryEntry(DateTime.UtcNow, 0x1101, "a", "b", null, false, "cloud", null, "ok", i.ToString(), i), historyPath);
        File.AppendAllText(historyPath, "{broken\n");
        var history = FirmwareHistory.Read(historyPath);
        Assert.Equal(FirmwareHistory.Keep, history.Count);
        Assert.Equal("3", history[0].Detail);
        Assert.Equal("52", history[^1].Detail);
    }

    /// <summary>
    /// The target app is .007 in every row. A matching app and DP give ok, and an older app gives
    /// mismatch. A DP of 000_000000 with no target, or a DP unlike the given target, gives display.
    /// </summary>
    [Theory]
    [InlineData("09.0.02.007_20261101", null, "123_456789", "ok")]
    [InlineData("09.0.02.005_20260901", null, "123_456789", "mismatch")]
    [InlineData("09.0.02.007_20261101", null, "000_000000", "display")]
    [InlineData("09.0.02.007_20261101", "123_999999", "123_456789", "display")]
    public void JudgesThePairAfterTheReplug(string app, string? targetDp, string dp, string verdict) =>
        Assert.Equal(verdict, FirmwareMarker.Verdict("09.0.02.007_20261101", targetDp, app, dp));

    [Fact]
    public void ReadsEachPairsFirmwareVersionFromTheServiceLog()
    {
        // Two service runs are fed to Parse. Lines with an empty version or a non-zero rc yield
        // nothing. The later run's .007 reading is the only result, and it is stamped with that
        // run's start time read as local time. It also carries id 42 and S6U from the glasses line
        // logged in the earlier run.
        var readings = RuntimeFirmwareLog.Parse([
            "===== dorvivia-service start 2026-12-14 11:00:00.000 pid=1 =====",
            "INFO [glasses_sdk] pid=0x1101 firmware \"09.0.02.005_20260901\" (rc=0)",
            "INFO glasses: pid=0x1101 id=42 S6U \"DORVIVIA Luma Ultra\"",
            "===== dorvivia-service start 2026-12-14 12:00:00.000 pid=2 =====",
            "INFO [glasses_sdk] pid=0x1101 firmware \"09.0.02.007_20261101\" (rc=0)",
            "INFO [glasses_sdk] pid=0x1201 firmware \"\" (rc=0)",
            "INFO [glasses_sdk] pid=0x1211 firmware \"1.2\" (rc=-5)"]);

        var pair = Assert.Single(readings).Value;
        Assert.Equal(new FirmwareReading(0x1101, "09.0.02.007_20261101", 42, "S6U", new DateTime(2026, 12, 14, 12, 0, 0, DateTimeKind.Local)), pair);
    }

    [Fact]
    public void FollowsTheLiveLogAndANotedUpdate()
    {
        var dir = TestEnvironment.NewDir("firmware-log");
        var log = Path.Combine(dir, "dorvivia.log");
        File.WriteAllLines(log, ["INFO [glasses_sdk] pid=0x1101 firmware \"09.0.02.005_20260901\" (rc=0)"]);
        // The reader is given the current log and a previous log path; only the current one exists
        // here.
        var reader = new RuntimeFirmwareLog(log, Path.Combine(dir, "dorvivia.prev.log"));
        Assert.Equal("09.0.02.005_20260901", reader.Latest(0x1101)!.Version);

        // Note makes the noted version the answer until the log gets a newer line. The appended
        // .006 line then wins though it is a lower version than the noted one.
        reader.Note(0x1101, "09.0.02.007_20261101");
        Assert.Equal("09.0.02.007_20261101", reader.Latest(0x1101)!.Version);
        File.AppendAllLines(log, ["INFO [glasses_sdk] pid=0x1101 firmware \"09.0.02.006_20261030\" (rc=0)"]);
        Assert.Equal("09.0.02.006_20261030", reader.Latest(0x1101)!.Version);
    }
}
