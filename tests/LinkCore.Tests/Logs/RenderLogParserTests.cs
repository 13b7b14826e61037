/*
 * Feeds runtime log lines to RenderLogParser and checks what it builds: the render-log toggle, the
 * last service pid, and one block per BEGIN/END pair with its warp, app and cost figures. Incident
 * lines seen before a block are attached to it. A service start drops a block that is still open.
 */
using Link.Core.Logs;
using Xunit;

namespace LinkCore.Tests.Logs;

public class RenderLogParserTests
{
    static readonly DateTime T0 = new(2026, 12, 14, 12, 0, 0, DateTimeKind.Utc);

    [Fact]
    public void ParsesABlockWithTheIncidentsBeforeIt()
    {
        var parser = new RenderLogParser();
        parser.Feed([
            "===== dorvivia-service start 2026-12-14 12:00:00.000 pid=4242 =====",
            "INFO [RENDER_LOG] toggle: render log -> enabled",
            "WARN ⚠️ [RENDER_LOG] WARP LATE frame=17 done=3.5 slot=2 gpu=4.2",
            "INFO [RENDER_LOG] ===== BEGIN #1 12:00:01.5 =====",
            "INFO [RENDER_LOG] warp landscape vblank=60 draw=59/1 ontime=58 early=0/0 late=1/0 drop=0/1",
            "INFO [RENDER_LOG] app fps=72 ontime=70 late=2 stale=0",
            "INFO [RENDER_LOG] ----- app -----",
            "INFO [RENDER_LOG] cost avg cpu=3.1 gpu=5.2 total=8.3",
            "INFO [RENDER_LOG] this is ### not a row",
            "INFO [RENDER_LOG] ===== END #1 =====",
            "INFO [RENDER_LOG] app fps=10 late=0"], T0);

        Assert.True(parser.RenderLogEnabled);
        Assert.Equal(4242, parser.LastServicePid);
        var block = Assert.Single(parser.Blocks);
        // The index comes from #1, and the BEGIN time 12:00:01.5 becomes a time of day.
        Assert.Equal((1, TimeSpan.FromHours(12) + TimeSpan.FromSeconds(1.5)), (block.Index, block.TimeOfDay!.Value));
        Assert.Equal("landscape", block.WarpMode);
        // draw=59/1 splits into top and bottom counts, and DropTotal is 1 from drop=0/1.
        Assert.Equal((60, 59, 1, 58, 1), (block.Vsync!.Value, block.DrawTop!.Value, block.DrawBottom!.Value, block.OnTime!.Value, block.DropTotal));
        Assert.Equal((72, 2), (block.AppFps!.Value, block.AppLate!.Value));
        Assert.Equal((3.1, 5.2, 8.3), (block.AppCpuAvg!.Value, block.AppGpuAvg!.Value, block.AppCostAvg!.Value));
        // The row containing ### is counted as garbled instead of being parsed.
        Assert.Equal(1, block.GarbledLines);
        var late = Assert.Single(block.LateFrames);
        Assert.Equal((17, 4.2), (late.Frame, late.Gpu!.Value));
        // The WARP LATE line before BEGIN is kept as the block's incident, marked with WarnMark.
        // Raw lines are prefixed with the Unix milliseconds of the feed time. Index 1 is that
        // line, because the toggle line is index 0.
        Assert.Equal([RenderLogParser.WarnMark + "WARP LATE frame=17 done=3.5 slot=2 gpu=4.2"], block.IncidentLines);
        Assert.StartsWith($"{new DateTimeOffset(T0).ToUnixTimeMilliseconds()} {RenderLogParser.WarnMark}WARP LATE", parser.RawRenderLogLines[1]);

        // LiveAppFps gives the block's 72, not the 10 from the line after END. It answers up to 5
        // s after the feed time and null beyond that.
        Assert.Equal(72, parser.LiveAppFps(T0.AddSeconds(5), TimeSpan.FromSeconds(5)));
        Assert.Null(parser.LiveAppFps(T0.AddSeconds(6), TimeSpan.FromSeconds(5)));
    }

    [Fact]
    public void ARestartAbandonsTheOpenBlockAndAWindowDropItsWarpIncidents()
    {
        var parser = new RenderLogParser();
        // The start banner abandons block #1. The window-dropped line keeps the earlier WARP DROP
        // out of block #2's drop frames but is itself recorded, while the parser's WarpDrops still
        // holds the drop.
        parser.Feed([
            "INFO [RENDER_LOG] ===== BEGIN #1 12:00:01 =====",
            "===== dorvivia-service start 2026-12-14 12:00:02.000 pid=5 =====",
            "INFO [RENDER_LOG] WARP DROP frame=3 reason=late",
            "INFO [RENDER_LOG] window dropped elapsed=2.5s",
            "INFO [RENDER_LOG] ===== BEGIN #2 12:00:03 =====",
            "INFO [RENDER_LOG] ===== END #2 =====",
            ], T0);

        var block = Assert.Single(parser.Blocks);
        Assert.Equal(2, block.Index);
        Assert.Empty(block.DropFrames);
        Assert.Equal(2.5, Assert.Single(block.WindowDrops).ElapsedSeconds);
        Assert.Single(parser.WarpDrops);
    }
}
