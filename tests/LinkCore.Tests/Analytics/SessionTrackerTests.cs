/*
 * Tests SessionTracker, which turns window, screen, XR and idle changes into session start,
 * screen, usage summary and session end events. It can also recover an end from a saved snapshot.
 * The first test routes every emitted event into the fixture's AnalyticsEngine.Track, asserts each
 * one is accepted, and moves a local clock the tracker reads.
 */
using System.Text.Json.Nodes;
using Link.Core.Analytics;
using Xunit;

namespace LinkCore.Tests.Analytics;

/// <summary>SessionTracker emitting into AnalyticsEngine.Track, so every property it reports must pass the catalog.</summary>
public sealed class SessionTrackerTests
{
    [Fact]
    public void TracksTheSessionAndScreenTime()
    {
        using var a = new AnalyticsFixture("http://127.0.0.1:9");
        var start = new DateTime(2026, 3, 2, 8, 0, 0, DateTimeKind.Utc);
        var now = start;
        var tracker = new SessionTracker((name, props, at, sid) => Assert.True(a.Engine.Track(name, props, at: at, sessionId: sid), name), () => now);

        tracker.Window(visible: true, focused: true, entry: "tray");
        var first = tracker.Screen("home");
        now += TimeSpan.FromMinutes(3);
        // The second screen comes three minutes after home, so it names home as the previous
        // screen with 180 active seconds.
        var second = tracker.Screen("sessions");
        Assert.True(a.Engine.Track("$screen", second));
        now += TimeSpan.FromMinutes(1);
        tracker.Window(visible: false, focused: false);
        // The window was hidden at minute 4, so moving past IdleEnd and ticking ends the session
        // as idle. Duration and visible time both stay at 240 s, which leaves the idle stretch out
        // of both.
        now += SessionTracker.IdleEnd;
        tracker.Tick();

        Assert.Null(first["prev_screen"]);
        Assert.Equal(("home", 180), ((string?)second["prev_screen"], (int?)second["prev_screen_active_s"]));
        // Recent lists newest first, so it is reversed to read the events in send order.
        var sent = a.Engine.Recent().Reverse().ToList();
        Assert.Equal(["app:session_start", "$screen", "browse:usage_summary", "app:session_end"], sent.Select(e => e.Event));
        var end = JsonNode.Parse(sent[^1].Properties)!;
        Assert.Equal(("idle", 240, 240), ((string?)end["end_reason"], (int?)end["duration_s"], (int?)end["visible_s"]));
        Assert.Null(tracker.Id);
    }

    [Fact]
    public void AnUncleanSnapshotIsRecoveredAsAnEnd()
    {
        var now = new DateTime(2026, 3, 2, 8, 0, 0, DateTimeKind.Utc);
        var tracker = new SessionTracker((_, _, _, _) => { }, () => now);
        // XR is on from the start, and 90 s pass before the snapshot. Recover replays that as an
        // unclean end with 90 s of XR time.
        tracker.Xr(true);
        now += TimeSpan.FromSeconds(90);
        var emitted = new List<(string Name, JsonObject Props)>();

        Assert.True(SessionTracker.Recover(tracker.Snapshot().ToJsonString(), (n, p, _, _) => emitted.Add((n, p))));
        Assert.Equal(["browse:usage_summary", "app:session_end"], emitted.Select(e => e.Name));
        Assert.Equal(("unclean", 90), ((string?)emitted[1].Props["end_reason"], (int?)emitted[1].Props["xr_s"]));
        // An empty JSON object gives Recover nothing to replay, so it returns false.
        Assert.False(SessionTracker.Recover("{}", (_, _, _, _) => { }));
    }
}
