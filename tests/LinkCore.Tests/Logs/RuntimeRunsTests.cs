/*
 * Checks how a runtime log is split into runs at its start banners, how bytes are read from an
 * offset, and how the lines of the current run written before a test are gathered. Every case
 * works on files written to temporary folders.
 */
using Link.Core.Health;
using Link.Core.Logs;
using LinkCore.Tests.Hosts;
using Xunit;

namespace LinkCore.Tests.Logs;

public class RuntimeRunsTests
{
    const string Run1 = "===== dorvivia-service start 2026-12-14 11:00:00.000 pid=10 =====\n";
    const string Run2 = "===== monado-service start 2026-12-14 12:00:00.000 =====\n";
    /// <summary>
    /// A run whose ipc setup fails is a duplicate instance, which Last passes over.
    /// </summary>
    const string Duplicate = "===== dorvivia-service start 2026-12-14 12:30:00.000 pid=30 =====\nERROR [ipc] ipc_server_mainloop_init failed\n";

    [Fact]
    public void ListsEachRunOfTheLogAndTheOneCoveringAMoment()
    {
        var path = Path.Combine(TestEnvironment.NewDir("runs"), "dorvivia.log");
        File.WriteAllText(path, Run1 + "INFO ünïcode line\n" + Run2 + "INFO [x] y\n" + Duplicate);

        var runs = RuntimeRuns.List(path);
        // Offsets are byte counts. The ü and ï each take two UTF-8 bytes, hence the + 2 over the
        // string lengths.
        Assert.Equal([0L, Run1.Length + "INFO ünïcode line\n".Length + 2], runs.Take(2).Select(r => r.Offset));
        // The banner without pid= gives a null pid.
        Assert.Equal([10, null, 30], runs.Select(r => r.Pid));
        Assert.Equal(new DateTime(2026, 12, 14, 11, 0, 0), runs[0].StartLocal);
        // A moment between run 2's start and run 3's falls in run 2. A moment before the first run
        // is covered by none.
        Assert.Equal(runs[1], RuntimeRuns.Covering(runs, new DateTime(2026, 12, 14, 12, 10, 0)));
        Assert.Null(RuntimeRuns.Covering(runs, new DateTime(2026, 12, 14, 10, 0, 0)));

        // The current run is the last one that did not die as a duplicate.
        Assert.Equal(runs[1], RuntimeRuns.Last(path));
        Assert.Equal(runs[1].Offset, HealthMonitor.CurrentRunOffset(path));
    }

    [Fact]
    public void SlicesTheLogFromAnOffset()
    {
        var path = Path.Combine(TestEnvironment.NewDir("slice"), "dorvivia.log");
        File.WriteAllText(path, "0123456789");
        Assert.Equal("6789"u8.ToArray(), LogSlice.Read(path, 6));
        // An offset past the end is taken as a replaced file, so the whole file is read. A missing
        // file gives no bytes.
        Assert.Equal("0123456789"u8.ToArray(), LogSlice.Read(path, 99));   // replaced since: the whole file
        Assert.Empty(LogSlice.Read(path + ".gone", 0));
    }

    [Fact]
    public void KeepsTheSetupOfTheRunLiveBeforeTheTest()
    {
        var dir = TestEnvironment.NewDir("setup");
        var log = Path.Combine(dir, "dorvivia.log");
        var prev = Path.Combine(dir, "dorvivia.prev.log");
        File.WriteAllText(prev, "===== dorvivia-service start 2026-12-14 11:00:00.000 pid=10 =====\nINFO [comp_target] present mode FIFO\n");
        File.WriteAllText(log, "INFO [glasses_sdk] attached: pid=0x1101\nINFO test started here\n");
        // The test starts after the first line, given as a byte offset into the current log.
        var testStart = "INFO [glasses_sdk] attached: pid=0x1101\n".Length;

        // The text starts with a header, then the previous log's run setup, then the current log's
        // lines before the offset, and leaves out what follows the offset. With no previous log
        // and offset 0 nothing is returned.
        var text = System.Text.Encoding.UTF8.GetString(RunSetupLog.Read(log, prev, testStart));
        Assert.StartsWith("===== Link: this runtime run before the test started", text);
        Assert.Contains("present mode FIFO", text);
        Assert.Contains("attached: pid=0x1101", text);
        Assert.DoesNotContain("test started here", text);
        Assert.Empty(RunSetupLog.Read(log, null, 0));
    }
}
