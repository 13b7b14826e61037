/*
 * Tests AnalyticsEngine against a local PostHogServer through AnalyticsFixture. Tracked events are
 * checked against the event catalog, queued, and sent together on FlushAsync. An unreachable
 * endpoint keeps the queue and waits out a backoff, a server that refuses the key drops the batch,
 * and disabled reporting tracks nothing. PostHog starts the server with the single key it accepts,
 * so any key other than the fixture's key-cn is refused. Time moves through the fixture's Now, not
 * by waiting.
 */
using System.Text.Json.Nodes;
using Link.Core.Analytics;
using LinkCore.Tests.Benchmark;
using LinkCore.Tests.Hosts;
using Stubs;
using Xunit;

namespace LinkCore.Tests.Analytics;

public sealed class AnalyticsEngineTests
{
    static Task<PostHogServer> PostHog(string key = "key-cn", int port = 0) => PostHogServer.StartAsync(TestEnvironment.NewDir("posthog"), [key], port);

    [Fact]
    public async Task QueuedEventsGoOutInOneBatch()
    {
        await using var posthog = await PostHog();
        using var a = new AnalyticsFixture(posthog.Address);
        a.Engine.Start();

        Assert.True(a.Engine.Track("app:error_message_show", new JsonObject { ["area"] = "runtime_notice", ["message_id"] = "runtime_notice_3", ["path"] = @"C:\Users\x" }));
        Assert.True(a.Engine.Track("glasses:display_mode_change", new JsonObject { ["to"] = "3d", ["result"] = "settled", ["switch_ms"] = 900 }));
        // An event name outside the catalog is refused at Track and is never queued.
        Assert.False(a.Engine.Track("made:up_event"));
        await a.Engine.FlushAsync(TimeSpan.FromSeconds(10));

        var events = posthog.Events();
        Assert.Equal(["app:error_message_show", "glasses:display_mode_change"], events.Select(e => (string?)e["event"]));
        // distinct_id and app_version come from the fixture's DistinctId and CommonProperties. The
        // path property tracked with the first event is expected to be absent from what was sent.
        Assert.Equal(("install-1", "1.0", null), ((string?)events[0]["distinct_id"], (string?)events[0]["properties"]!["app_version"], events[0]["properties"]!["path"]));
        Assert.Equal(0, a.Queue.Count);
        // Domestic follows from the fixture's zh-CN UI language.
        Assert.Equal(AnalyticsRegion.Domestic, a.Engine.Region);
        Assert.All(a.Engine.Recent(), r => Assert.Equal("sent", r.Status));
    }

    [Fact]
    public async Task AnUnreachableEndpointKeepsTheBatchUntilTheBackoffEnds()
    {
        // FreePort returns a port with no listener yet, so the first flush cannot connect. The
        // same port is later given to the server.
        var port = SessionFixture.FreePort();
        using var a = new AnalyticsFixture("http://127.0.0.1:" + port);
        a.Engine.Start();
        a.Engine.Track("app:error_message_show", new JsonObject { ["area"] = "a" });
        a.Engine.Track("app:error_message_show", new JsonObject { ["area"] = "b" });
        await a.Engine.FlushAsync(TimeSpan.FromSeconds(10));
        Assert.Equal(2, a.Queue.Count);
        Assert.Contains(a.Log, l => l.Contains("retry in 30 s"));

        await using var posthog = await PostHog(port: port);
        await a.Engine.FlushAsync(TimeSpan.FromSeconds(2));   // still inside the backoff: nothing is sent
        Assert.Empty(posthog.Events());

        // Advancing the fixture clock by RetryMin ends the backoff without sleeping, so the next
        // flush delivers both queued events.
        a.Now += AnalyticsEngine.RetryMin;
        await a.Engine.FlushAsync(TimeSpan.FromSeconds(10));
        Assert.Equal((0, 2), (a.Queue.Count, posthog.Events().Count));
    }

    [Fact]
    public async Task ABatchTheServerRefusesIsDropped()
    {
        // The server accepts only another-project, so the fixture's key-cn is refused. The batch
        // leaves the queue rather than waiting for a retry, and TakeDropped counts it once.
        await using var posthog = await PostHog("another-project");
        using var a = new AnalyticsFixture(posthog.Address);
        a.Engine.Start();
        a.Engine.Track("app:error_message_show", new JsonObject { ["area"] = "a" });
        await a.Engine.FlushAsync(TimeSpan.FromSeconds(10));

        Assert.Equal((0, 1L), (a.Queue.Count, a.Engine.TakeDropped()));
        Assert.Empty(posthog.Events());
        Assert.Equal("rejected", Assert.Single(a.Engine.Recent()).Status);
    }

    [Fact]
    public void TurningReportsOffTracksNothing()
    {
        // With Enabled returning false, Track refuses the event and OnEnabledChanged leaves the
        // queue empty.
        using var a = new AnalyticsFixture("http://127.0.0.1:9", enabled: false);
        Assert.False(a.Engine.Track("app:error_message_show"));
        a.Engine.OnEnabledChanged();
        Assert.Equal(0, a.Queue.Count);
    }
}
