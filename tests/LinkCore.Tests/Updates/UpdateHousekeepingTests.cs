using Link.Core.Updates;
using Xunit;

namespace LinkCore.Tests.Updates;

public sealed class UpdateHousekeepingTests : IDisposable
{
    readonly string dir = Directory.CreateTempSubdirectory("housekeeping").FullName;
    public void Dispose() => Directory.Delete(dir, true);

    [Fact]
    public void InstallLogsKeepTheNewestThree()
    {
        for (var i = 0; i < 5; i++)
        {
            var f = Path.Combine(dir, $"install-1.0.{i}.log");
            File.WriteAllText(f, "");
            // The hours increase with the name here, so the newest file by write time is
            // install-1.0.4.
            File.SetLastWriteTimeUtc(f, new DateTime(2026, 1, 1).AddHours(i));
        }
        Assert.Equal("install-1.0.4.log", UpdateLogs.Latest(dir)!.Name);
        UpdateLogs.Prune(dir);
        // Prune keeps the three newest by write time, and List orders newest first.
        Assert.Equal(["install-1.0.4.log", "install-1.0.3.log", "install-1.0.2.log"], UpdateLogs.List(dir).Select(f => f.Name));
        // A missing directory lists as empty rather than throwing.
        Assert.Empty(UpdateLogs.List(Path.Combine(dir, "none")));
    }

    /// <summary>
    /// A log counts only when its name holds a parseable version at or above the given one and uses
    /// the install- prefix.
    /// </summary>
    [Theory]
    [InlineData("install-1.2.3.log", true)]
    [InlineData("install-1.3.0.log", true)]
    [InlineData("install-1.2.2.log", false)]
    [InlineData("install-x.log", false)]
    [InlineData("setup-1.2.3.log", false)]
    public void InstallLogBelongsToThisVersionOrNewer(string name, bool expected)
        => Assert.Equal(expected, UpdateLogs.IsForThisVersionOrNewer(name, "1.2.3"));

    [Fact]
    public void DownloadCacheKeepsOnlyWhatIsStillUseful()
    {
        foreach (var d in new[] { "1.0.0", "1.2.0", "1.3.0", "tmp" }) Directory.CreateDirectory(Path.Combine(dir, d));
        // 1.0.0 and 1.2.0 go because equal counts as not newer, and tmp goes because it is no
        // version, so 3 are removed.
        Assert.Equal(3, UpdateDownloads.RemoveNotNewerThan(dir, "1.2.0"));
        Assert.Equal(["1.3.0"], Directory.GetDirectories(dir).Select(Path.GetFileName));

        var v = Path.Combine(dir, "1.3.0");
        foreach (var f in new[] { "setup.exe", "setup.exe.partial", "old.exe" }) File.WriteAllText(Path.Combine(v, f), "");
        Directory.CreateDirectory(Path.Combine(v, "sub"));
        // The name matches without regard to case, and its .partial stays too. Other files and
        // subdirectories are removed.
        UpdateDownloads.KeepFile(v, "SETUP.exe");
        Assert.Equal(["setup.exe", "setup.exe.partial"], Directory.GetFileSystemEntries(v).Select(Path.GetFileName).Order(StringComparer.Ordinal));

        Directory.CreateDirectory(Path.Combine(dir, "1.4.0"));
        // Every version directory except the kept one is removed.
        UpdateDownloads.KeepVersion(dir, "1.4.0");
        Assert.Equal(["1.4.0"], Directory.GetDirectories(dir).Select(Path.GetFileName));
    }
}
