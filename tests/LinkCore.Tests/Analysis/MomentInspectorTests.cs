/*
 * Checks MomentInspector and BlockFields. A moment, given in seconds after the origin, is matched
 * to the nearest render-log block along with that block's neighbours, events and insights. The
 * field parser keeps repeated sections apart. Blocks feeds a RenderLogParser one BEGIN/app/END
 * triple per fps value, stamped one second apart from Origin, so block i sits at second i.
 */
using Link.Core.Analysis;
using Link.Core.Logs;
using Link.Core.Monitoring;
using Xunit;

namespace LinkCore.Tests.Analysis;

public sealed class MomentInspectorTests
{
    static readonly DateTime Origin = new(2026, 1, 1, 12, 0, 0, DateTimeKind.Utc);

    static IReadOnlyList<RenderLogBlock> Blocks(params int[] fps)
    {
        var parser = new RenderLogParser();
        for (var i = 0; i < fps.Length; i++)
            parser.Feed([$"[RENDER_LOG] ===== BEGIN #{i} 12:00:{i:00} =====", $"[RENDER_LOG] app fps={fps[i]} late=0 ontime=90", $"[RENDER_LOG] ===== END #{i} ====="], Origin.AddSeconds(i));
        return parser.Blocks;
    }

    [Fact]
    public void InspectsTheBlockNearestTheMomentWithItsEvents()
    {
        var unplug = new SessionEvent(new DateTimeOffset(Origin.AddSeconds(7)).ToUnixTimeMilliseconds(), "glasses.usb", "glasses unplugged", true, "glasses.usb.unplugged");

        // Nine blocks sit at seconds 0 to 8, and block 7 runs at 20 fps. The moment 7.4 s falls
        // nearest block 7, whose neighbours are 6 and 8. The unplug stamped at second 7 appears in
        // that block's events as MomentEvent(0, ...).
        var moment = MomentInspector.Inspect(Blocks(60, 60, 60, 60, 60, 60, 60, 20, 60), [unplug], Origin, Origin, "standard", 7.4);

        Assert.True(moment.HasBlock);
        Assert.Equal(7, moment.Seconds);
        Assert.Equal((6.0, 8.0), (moment.PreviousSeconds, moment.NextSeconds));
        Assert.Equal(new MomentEvent(0, "glasses unplugged", true), Assert.Single(moment.Events));
        Assert.Equal(FindingSeverity.Critical, moment.Insights[0].Severity);   // gravest first
    }

    [Fact]
    public void AMomentWithoutABlockSaysSo()
    {
        // Only blocks at seconds 0 and 1 exist, so a moment at 30 s finds no block. The first
        // insight is then the localized moment.noData text as a warning.
        var moment = MomentInspector.Inspect(Blocks(60, 60), [], Origin, Origin, "standard", 30);
        Assert.False(moment.HasBlock);
        Assert.Equal((FindingSeverity.Warning, Link.Core.Localization.L.T("moment.noData")), (moment.Insights[0].Severity, moment.Insights[0].Text));
    }

    [Fact]
    public void ARepeatedSectionGetsItsOwnRowsForAGappedField()
    {
        // The cpu section appears twice, and each appearance is expected as its own section. The
        // value after avg lands in the fourth BlockField slot and the value after min in the
        // fifth, with the other value slots null.
        var sections = BlockFields.Parse(["----- cpu -----", "core 0 avg temp=50", "----- gpu -----", "gpu load=1", "----- cpu -----", "core 0 min temp=40"]);

        Assert.Equal(["cpu", "gpu", "cpu"], sections.Select(s => s.Name));
        Assert.Equal(new BlockField("cpu", "core 0", "temp", "50", null, null, null), Assert.Single(sections[0].Fields));
        Assert.Equal(new BlockField("cpu", "core 0", "temp", null, "40", null, null), Assert.Single(sections[2].Fields));
    }
}
