/*
 * Tests TestApps and OfficialApps. The official benchmark is listed first, and a user's copy of
 * its exe is shown once. A stored BenchmarkExePath migrates into a program-path override, and
 * TestPlanKind keeps its stored numbers.
 */
using Link.Core;
using Link.Core.Benchmark;
using LinkCore.Tests.Hosts;
using Xunit;

namespace LinkCore.Tests.Benchmark;

public sealed class TestAppsTests
{
    [Fact]
    public void ListsTheOfficialBenchmarkThenTheUsersOwnApps()
    {
        var settings = new LinkSettings();
        OfficialApps.SetOverride(settings, OfficialApps.Benchmark.Id, SessionFixture.BenchmarkStub);
        var game = Path.Combine(TestEnvironment.NewDir("apps"), "Game.exe");
        File.WriteAllText(game, "");
        TestApps.Add(settings, game);
        TestApps.Add(settings, SessionFixture.BenchmarkStub);   // the official exe again: shown once

        var apps = TestApps.Available(settings);

        // The user's app is expected second, as a non-official OpenXR app whose id Find resolves.
        Assert.Equal([(TestApps.BenchmarkId, TestAppKind.DeviceBenchmark, true), (TestApps.Find(settings, apps[1].Id)!.Id, TestAppKind.OpenXrApp, false)],
            apps.Select(a => (a.Id, a.Kind, a.Official)));
        Assert.Equal(ProgramSource.Override, OfficialApps.LocateBenchmark(settings).Source);
        // The copy of the official exe is removed from settings, leaving Game.exe as the only
        // entry, and the call returns true for that removal.
        Assert.True(TestApps.DropDuplicatesOfOfficial(settings));
        Assert.Single(settings.TestApps);
    }

    [Fact]
    public void MigrationTurnsAStoredBenchmarkPathIntoItsOverride()
    {
        var settings = new LinkSettings { BenchmarkExePath = "/opt/tools/Device Benchmark.exe", BenchmarkSource = "custom" };
        // Migration clears both old fields and moves the path under the benchmark's ProgramPaths
        // key. A second run finds nothing to move and returns false.
        Assert.True(TestApps.MigrateSettings(settings));
        Assert.Equal((null, null), (settings.BenchmarkExePath, settings.BenchmarkSource));
        Assert.True(settings.ProgramPaths.ContainsKey(OfficialApps.Benchmark.Id));
        Assert.False(TestApps.MigrateSettings(settings));
    }

    /// <summary>Old summaries stored the plan kind's number, so the numbers must stay put.</summary>
    [Theory]
    [InlineData(TestPlanKind.Standard, 0)]
    [InlineData(TestPlanKind.Stability, 1)]
    [InlineData(TestPlanKind.Hotplug, 2)]
    [InlineData(TestPlanKind.Custom, 3)]
    public void PlanKindsKeepTheirStoredNumbers(TestPlanKind kind, int stored) => Assert.Equal(stored, (int)kind);
}
