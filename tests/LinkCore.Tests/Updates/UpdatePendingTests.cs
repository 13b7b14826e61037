using Link.Core.Updates;
using Xunit;

namespace LinkCore.Tests.Updates;

public sealed class UpdatePendingTests : IDisposable
{
    readonly string dir = Directory.CreateTempSubdirectory("pending").FullName;
    public void Dispose() => Directory.Delete(dir, true);
    static readonly UpdatePackage Package = new("https://u/p.exe", 42, new string('c', 64), "1.1.0");
    string Log(params string[] lines) { var p = Path.Combine(dir, "install.log"); File.WriteAllLines(p, lines); return p; }

    [Fact]
    public void AppMarkerRoundTripsAndEvaluates()
    {
        // Lines carry a timestamp before the level tag, and the reason given starts at the tag.
        var log = Log("2026-07-14 19:32:01.123 [INF] Starting", "2026-07-14 19:32:02.123 [ERR] Setup exit code: 5", "2026-07-14 19:32:03.123 done");
        new UpdatePending("1.2.0", "/x/setup.exe", log, new DateTime(2026, 1, 2, 3, 4, 5, DateTimeKind.Utc), Package, new() { ["en"] = "n" }).Save(dir);
        var back = UpdatePending.Load(dir)!;
        Assert.Equal(Package, back.Package);
        Assert.Equal(("1.2.0", "n"), (back.Version, back.Notes["en"]));
        // An installed version at or above the marker's counts as success with no reason.
        Assert.Equal((true, (string?)null), back.Evaluate("1.2.1"));
        // Below it, the first error line is the reason, without its timestamp.
        Assert.Equal((false, "[ERR] Setup exit code: 5"), back.Evaluate("1.1.0"));
        UpdatePending.Clear(dir);
        Assert.Null(UpdatePending.Load(dir));
    }

    [Fact]
    public void ComponentMarkerRoundTripsAndPrefersTheInstallersRefusal()
    {
        // The installer's refusal wins over an earlier "error:" line and is given without its
        // prefix.
        var log = Log("error: one", "PrepareToInstall failed: Close DORVIVIA first", "exit code: 0");
        new ComponentPending("runtime", "1.2.0-3", "/x/rt.exe", log, DateTime.UtcNow, Package, new()).Save(dir);
        var back = ComponentPending.Load(dir)!;
        Assert.Equal(Package, back.Package);
        // Runtime versions compare by commit count, so 1.2.0 is below 1.2.0-3, and an unknown
        // installed version is a failure.
        Assert.Equal((false, "Close DORVIVIA first"), back.Evaluate("1.2.0"));
        Assert.Equal((false, "Close DORVIVIA first"), back.Evaluate(null));
        Assert.Equal((true, (string?)null), back.Evaluate("1.2.0-3"));
    }

    [Fact]
    public void CorruptMarkerReadsAsNone()
    {
        // A corrupt marker file reads as absent for both loaders instead of throwing.
        File.WriteAllText(UpdatePending.PathIn(dir), "{ broken");
        Assert.Null(UpdatePending.Load(dir));
        Assert.Null(ComponentPending.Load(dir));
    }

    /// <summary>
    /// The match is case-sensitive.
    /// </summary>
    [Theory]
    [InlineData("Update package refused: hash", true)]
    [InlineData("update package refused", false)]
    public void PatchUnusableReadsTheLog(string line, bool unusable) => Assert.Equal(unusable, UpdatePending.PatchUnusable(Log(line)));

    /// <summary>
    /// With no recognised line, the last two non-blank lines are joined with " / ".
    /// </summary>
    [Fact]
    public void LogReasonFallsBackToTheLastLines()
        => Assert.Equal("b / c", UpdatePending.LogReason(Log("a", "", "b", "c")));
}
