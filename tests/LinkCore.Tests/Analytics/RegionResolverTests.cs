using Link.Core.Analytics;
using Link.Core.Cloud;
using LinkCore.Tests.Hosts;
using Stubs;
using Xunit;
using CloudResolver = Link.Core.Cloud.RegionResolver;

namespace LinkCore.Tests.Analytics;

/// <summary>Both region resolvers asking the place stand-in (LIQUID_PLACE_URL, DORVIVIA_PLACE_HOST) where this machine is.</summary>
public sealed class RegionResolverTests
{
    static async Task<PlaceServer> Place(string country)
    {
        var place = await PlaceServer.StartAsync(TestEnvironment.NewDir("place"), new Dictionary<string, string> { ["place-ak"] = "place-sk" },
            new Dictionary<string, string> { ["127.0.0.1"] = country });
        // Environment variables are process-wide, so each call repoints both resolvers at the
        // newest server.
        Environment.SetEnvironmentVariable("LIQUID_PLACE_URL", place.Url);
        Environment.SetEnvironmentVariable("DORVIVIA_PLACE_HOST", place.Host);
        return place;
    }

    /// <summary>
    /// The secret key defaults to the one the server accepts, and passing another one makes the
    /// server refuse.
    /// </summary>
    static CloudKeys PlaceKeys(string sk = "place-sk") => new(new Dictionary<string, string> { [CloudKeys.PlaceAk] = "place-ak", [CloudKeys.PlaceSk] = sk });

    [Theory]
    [InlineData("DE", AnalyticsRegion.Overseas, CloudRegion.Global)]
    [InlineData("CN", AnalyticsRegion.Domestic, CloudRegion.China)]
    public async Task BothResolversTakeTheRegionFromThePlaceService(string country, AnalyticsRegion analytics, CloudRegion cloud)
    {
        await using var place = await Place(country);
        // The UI language is en-US, so the answer has to come from the place service.
        using var resolver = new Link.Core.Analytics.RegionResolver(("place-ak", "place-sk"), StubTls.Trusting(place.Certificate), () => "en-US");

        var (region, reason) = await resolver.ResolveAsync();
        var decision = await new CloudResolver(PlaceKeys(), StubTls.Trusting(place.Certificate), () => "en-US").GetAsync();

        Assert.Equal(analytics, region);
        Assert.EndsWith("/place country " + country, reason);
        Assert.Equal((cloud, "language en-US, place " + country), (decision.Region, decision.Basis));
    }

    [Fact]
    public async Task AChineseUiDecidesWithoutAskingAndAFailedAskFallsBackToChina()
    {
        await using var place = await Place("DE");
        // ThrowingHandler fails any request, so getting Domestic shows that a zh-Hans-CN UI
        // language decides without a network call.
        using var chinese = new Link.Core.Analytics.RegionResolver(("place-ak", "place-sk"), new ThrowingHandler(), () => "zh-Hans-CN");
        Assert.Equal(AnalyticsRegion.Domestic, (await chinese.ResolveAsync()).Region);

        // A wrong secret key makes the server answer 401. The cloud resolver falls back to China
        // and records the failure in its basis.
        var refused = await new CloudResolver(PlaceKeys("wrong-sk"), StubTls.Trusting(place.Certificate), () => "en-US").GetAsync();
        Assert.Equal((CloudRegion.China, "language en-US, place failed: HTTP 401"), (refused.Region, refused.Basis));
        // With no keys and a handler that throws on any send, the cloud resolver still yields
        // China.
        var keyless = await new CloudResolver(CloudKeys.Empty, new ThrowingHandler(), () => "en-US").GetAsync();
        Assert.Equal(CloudRegion.China, keyless.Region);
    }

    /// <summary>
    /// Fails any request sent through it, for resolvers that must decide without the network.
    /// </summary>
    sealed class ThrowingHandler : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct) => throw new InvalidOperationException("must not ask");
    }
}
