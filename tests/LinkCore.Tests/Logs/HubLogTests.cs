/*
 * Checks HubLog, which writes the app's own log and reads its entries back from a given moment,
 * and LogLines.Classify, which sorts a single log line into a kind.
 */
using Link.Core;
using Link.Core.Logs;
using Xunit;

namespace LinkCore.Tests.Logs;

public class HubLogTests
{
    [Fact]
    public void WritesTheAppsOwnLogAndReadsItBackFromAMoment()
    {
        var from = DateTime.Now.AddSeconds(-1);
        HubLog.Write("health", "ready\nin two lines");
        Assert.Equal(LinkPaths.LinkLog, HubLog.Path);

        // LinesSince is given an old entry and its untimestamped continuation ahead of the real
        // file. The continuation goes with the old entry, so both fall before from and are
        // dropped. The written two-line message comes back as one line.
        var lines = HubLog.LinesSince(["2000-01-01 00:00:00.000 [old] gone", "a continuation of the old one", .. File.ReadLines(HubLog.Path)], from).ToList();
        Assert.Contains(lines, l => l.EndsWith(" [health] ready in two lines"));
        Assert.DoesNotContain(lines, l => l.Contains("[old]") || l.StartsWith("a continuation"));
        Assert.Equal(Path.ChangeExtension(LinkPaths.LinkLog, ".prev.log"), HubLog.PreviousPath);
    }

    [Theory]
    [InlineData("", LogLineKind.Noise)]
    [InlineData("[LOG_TAG_HAND] hand 1", LogLineKind.Noise)]
    [InlineData("12:00 ERROR [x] ] DorviviaPerf: 3ms", LogLineKind.Noise)]
    [InlineData("12:00 ERROR [x] broken WARN [y]", LogLineKind.Error)]
    [InlineData("12:00  WARN [x] slow", LogLineKind.Warn)]
    [InlineData("12:00  INFO [client_connected] Client 3 connected", LogLineKind.Signal)]
    [InlineData("12:00  INFO [x] something", LogLineKind.Normal)]
    public void SortsLogLinesIntoTheirClasses(string line, LogLineKind kind) => Assert.Equal(kind, LogLines.Classify(line));
}
