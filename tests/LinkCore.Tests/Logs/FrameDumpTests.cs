/*
 * Checks the frame-dump and pose-dump helpers and MarkerSwitch. FrameDump.Ask writes a request
 * into a shared switch file, Scan follows runtime log lines for that request id, and List reads
 * capture folders back. PoseDumps copies CSV files written during a session, and MarkerSwitch
 * counts holders of a marker file. The collection attribute keeps these tests from running in
 * parallel with others that hold the same switches.
 */
using Link.Core;
using Link.Core.Logs;
using LinkCore.Tests.Hosts;
using Xunit;

namespace LinkCore.Tests.Logs;

[Collection("marker switches")] // sessions hold the same switches
public class FrameDumpTests
{
    [Fact]
    public void AsksTheRuntimeForFramesInTheSharedSwitchFile()
    {
        var store = Path.Combine(TestEnvironment.NewDir("framedump"), "switches.conf");
        File.WriteAllLines(store, ["renderlog=1", "framedump=old", "framedump_note=old note"]);

        var id = FrameDump.Ask(9, "tear at\nthe top", store);

        // Keys Ask does not own, such as renderlog, are kept. The old framedump keys are replaced
        // by its own in a fixed order, and the newline in the note is removed.
        Assert.Equal(["renderlog=1", $"framedump={id}", "framedump_frames=4", "framedump_note=tear atthe top", "framedump_stages="],
            File.ReadAllLines(store));
    }

    [Fact]
    public void FollowsTheRequestThroughTheRuntimesLog()
    {
        var waiting = new FrameDump.Result(FrameDump.Outcome.Waiting);
        // Only lines after the "asked" line carrying this id count. The earlier "wrote" line
        // belongs to another request, and the trailing space on the path is trimmed. The later
        // "nothing written" line does not undo the result.
        var done = FrameDump.Scan([
            "INFO [framedump] asked (other)",
            "INFO [framedump] wrote 1 frame(s) to C:\\old",
            "INFO [framedump] asked (20261214-120000-000)",
            "INFO [framedump] wrote 2 frame(s) to C:\\dumps\\20261214-120000-000 ",
            "INFO [framedump] nothing written"], "20261214-120000-000", waiting);
        Assert.Equal(new FrameDump.Result(FrameDump.Outcome.Written, "C:\\dumps\\20261214-120000-000", 2), done);

        // An "asked again" line for the id ends the wait as Failed with the reason busy.
        Assert.Equal(new FrameDump.Result(FrameDump.Outcome.Failed, Reason: "busy"),
            FrameDump.Scan(["INFO [framedump] asked again (t1)"], "t1", waiting));
    }

    [Fact]
    public void ListsTheCapturesNewestFirst()
    {
        var root = TestEnvironment.NewDir("captures");
        Directory.CreateDirectory(Path.Combine(root, "20261214-110000-000", "f0"));
        var newer = Directory.CreateDirectory(Path.Combine(root, "20261214-120000-000")).FullName;
        Directory.CreateDirectory(Path.Combine(newer, "f0"));
        File.WriteAllText(Path.Combine(newer, "capture.json"), """{"frames_written": 3, "note": "tear", "cross_gpu": true}""");

        // Folders are sorted newest first by name. The newer folder's frames, note and cross-GPU
        // flag come from capture.json and its time from the name. The older folder has no
        // capture.json and reports 1 frame.
        var caps = FrameDump.List(root: root);
        Assert.Equal(["20261214-120000-000", "20261214-110000-000"], caps.Select(c => c.Name));
        Assert.Equal((3, "tear", true, new DateTime(2026, 12, 14, 12, 0, 0)), (caps[0].Frames, caps[0].Note, caps[0].CrossGpu, caps[0].Time));
        Assert.Equal(1, caps[1].Frames);
    }

    [Fact]
    public void CopiesThePoseDumpsWrittenDuringTheSession()
    {
        var src = TestEnvironment.NewDir("posedump");
        var dest = Path.Combine(src, "out");
        File.WriteAllText(Path.Combine(src, "posedump-20261214-100000.csv"), "t,x\n1,2\n");
        File.WriteAllText(Path.Combine(src, "posedump-20261214-120000.csv"), "t,x\n3,4\npartial");
        // This file's write time falls before the 11:00 session start, so it is skipped. The other
        // file keeps its current write time and is copied.
        File.SetLastWriteTime(Path.Combine(src, "posedump-20261214-100000.csv"), new DateTime(2026, 12, 14, 10, 5, 0));

        var copied = PoseDumps.CopyWritten(src, dest, new DateTime(2026, 12, 14, 11, 0, 0));
        Assert.Equal(["posedump-20261214-120000.csv"], copied);
        // The copy stops at the last newline, so the trailing partial row is left out.
        Assert.Equal("t,x\n3,4\n", File.ReadAllText(Path.Combine(dest, copied[0])));
    }

    [Fact]
    public void AMarkerSwitchIsHeldUntilItsLastHolderLetsGo()
    {
        var marker = MarkerSwitch.PoseDump;
        Assert.Equal(Path.Combine(LinkPaths.XrRuntimeDataDir, "posedump.on"), marker.FilePath);
        Assert.False(marker.IsOn);

        // The first Acquire creates the file, and a second only adds a holder. Set(false) is
        // refused while the switch is held. The first Release leaves it on, the second removes the
        // file, and a further Release returns null.
        Assert.Equal("switch file created", marker.Acquire());
        Assert.Equal("switch already held in Link", marker.Acquire());
        Assert.False(marker.Set(false));
        Assert.Null(marker.Release());
        Assert.True(marker.IsOn);
        Assert.Equal("switch file removed", marker.Release());
        Assert.False(marker.IsOn);
        Assert.Null(marker.Release());

        // With no holders, Set switches the file directly and reports true.
        Assert.True(marker.Set(true));
        Assert.True(marker.IsOn);
        Assert.True(marker.Set(false));
    }
}
