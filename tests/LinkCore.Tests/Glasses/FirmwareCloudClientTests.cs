/*
 * Tests FirmwareCloudClient against a FirmwareCloudServer that FirmwareCloudFixture starts once
 * and shares across the class. The tests cover listing releases with a cache, refusing a wrongly
 * signed list, queueing and flushing update reports, and mapping history results to report types.
 * Releases rewrites the server's releases file between calls, so a test changes the cloud's answer
 * without restarting it. Because the server is shared, the file keeps whatever the previous test
 * wrote until the next Releases call.
 */
using System.Text.Json.Nodes;
using FirmwareCloud;
using Link.Core.Glasses;
using LinkCore.Tests.Hosts;
using Xunit;

namespace LinkCore.Tests.Glasses;

/// <summary>The firmware cloud stand-in, on the port DORVIVIA_FW_HOSTS names, with the keys from DORVIVIA_FW_AK / _SK.</summary>
public sealed class FirmwareCloudFixture : IAsyncLifetime
{
    /// <summary>
    /// Set in InitializeAsync, which xUnit runs before creating the test class. Until then the
    /// property holds null!.
    /// </summary>
    public FirmwareCloudServer Cloud { get; private set; } = null!;
    public async Task InitializeAsync() => Cloud = await FirmwareCloudServer.StartAsync(TestEnvironment.NewDir("cloud"), TestEnvironment.FirmwareCloudPort);
    public async Task DisposeAsync() => await Cloud.DisposeAsync();
    /// <summary>Trusts the stand-in's own certificate, as a machine with it installed would.</summary>
    public HttpMessageHandler Handler() => new HttpClientHandler
    { ServerCertificateCustomValidationCallback = (_, cert, _, _) => cert?.Thumbprint == Cloud.Certificate.Thumbprint };
}

public class FirmwareCloudClientTests(FirmwareCloudFixture fixture) : IClassFixture<FirmwareCloudFixture>
{
    /// <summary>
    /// Read in the constructor, after the fixture has started, so it is never the null!
    /// placeholder.
    /// </summary>
    readonly FirmwareCloudServer _cloud = fixture.Cloud;
    /// <summary>
    /// Without explicit keys it uses FirmwareCloudKeys.Load, asserting it is not null. Each call
    /// also gets a new cache directory unless one is passed, so only calls given the same cache
    /// share cached lists.
    /// </summary>
    FirmwareCloudClient Client(FirmwareCloudKeys? keys = null, string? cache = null) =>
        new(keys ?? FirmwareCloudKeys.Load()!, cache ?? TestEnvironment.NewDir("cloud-cache"), fixture.Handler());

    void Releases(params (int Pid, string Ver, string? Url)[] list) =>
        File.WriteAllText(_cloud.ReleasesPath, new JsonArray([.. list.Select(r => (JsonNode)new JsonObject
        {
            // Each entry gets force_update 0, a fixed updateTime and a checksum of "sha256:"
            // followed by 64 hex characters.
            ["pid"] = r.Pid, ["verName"] = r.Ver, ["url"] = r.Url, ["force_update"] = 0,
            ["updateTime"] = "2026-11-01 08:00:00", ["checksum"] = "sha256:" + new string('a', 64),
        })]).ToJsonString());

    [Fact]
    public async Task ListsThePairsReleasesFromTheCloudAndCachesThem()
    {
        // Two releases are for pid 0x1101 and one for 0x1104. The list returns only the 0x1101
        // ones, newest first, so .007 comes before .005.
        Releases((0x1101, "09.0.02.005_20260901", null), (0x1101, "09.0.02.007_20261101", "https://downloads-cn.example/fw/app.bin"),
                 (0x1104, "12.0.02.007_20261101", null));
        var cache = TestEnvironment.NewDir("cloud-cache");

        var list = (await Client(cache: cache).ListAsync(0x1101, "09.0.02.005_20260901", null, "en", force: false, default))!;
        Assert.False(list.FromCache);
        Assert.Equal(_cloud.Host, list.Host);
        Assert.Equal(["09.0.02.007_20261101", "09.0.02.005_20260901"], list.Releases.Select(r => r.Version));
        // Newest takes the top release for the pid and marks it IsLatest. updateTime comes back as
        // a UTC DateTime, and the release's download URL passes AllowedUrl.
        var newest = FirmwareCloudClient.Newest(list.Releases, 0x1101)!;
        Assert.True(newest.IsLatest);
        Assert.Equal(new DateTime(2026, 11, 1, 8, 0, 0, DateTimeKind.Utc), newest.ReleasedUtc);
        Assert.True(FirmwareCloudClient.AllowedUrl(newest.AppUrl!));

        // Within a day the cache answers; asked to, the cloud does.
        Releases((0x1101, "09.0.02.009_20261201", null));
        // With the same cache directory, the second listing is served from cache and still shows
        // the two earlier releases, though the server now lists one. force: true goes to the
        // server and sees only the new release.
        var cached = (await Client(cache: cache).ListAsync(0x1101, null, null, "en", false, default))!;
        Assert.True(cached.FromCache);
        Assert.Equal(2, cached.Releases.Count);
        var fresh = (await Client(cache: cache).ListAsync(0x1101, null, null, "en", force: true, default))!;
        Assert.Equal("09.0.02.009_20261201", Assert.Single(fresh.Releases).Version);
    }

    [Fact]
    public async Task AListSignedWithTheWrongKeyGetsNothing()
    {
        Releases((0x1101, "09.0.02.007_20261101", null));
        // A list whose signature does not match the keys yields null, not an empty list.
        Assert.Null(await Client(new FirmwareCloudKeys("test-ak", "wrong-sk")).ListAsync(0x1101, null, null, "en", true, default));
    }

    [Fact]
    public async Task ReportsAnUpdateToTheCloudAndKeepsItWhileTheCloudIsAway()
    {
        var client = Client();
        var entry = new FirmwareHistoryEntry(new DateTime(2026, 12, 14, 12, 0, 0, DateTimeKind.Utc), 0x1101,
            "09.0.02.005_20260901", "09.0.02.007_20261101", null, false, "cloud", null, "ok", "09.0.02.007_20261101", 42.5);
        // The history entry and the two ids are turned into a report item; the test asserts Build
        // gives a non-null item.
        var item = FirmwareReport.Build(entry, "123_456789", "1.0.0")!;

        // Nobody listens on port 1: the report waits in the queue.
        Assert.Equal(0, await client.ReportAsync(item, ["127.0.0.1:1"], default));
        // Hosts("prod", host) resolves to just the given host. ReportAsync with a null item only
        // flushes the queue and returns the number sent. The queued report goes out once (1), and
        // the queue is then empty (0).
        var hosts = FirmwareReport.Hosts("prod", _cloud.Host);
        Assert.Equal([_cloud.Host], hosts);
        Assert.Equal(1, await client.ReportAsync(null, hosts, default));
        Assert.Equal(0, await client.ReportAsync(null, hosts, default));

        // The server appends one JSON line per report to ReportsPath. clientId joins the product
        // name and the pid formatted in decimal, so 0x1101 appears as 4353.
        var stored = JsonNode.Parse(File.ReadLines(_cloud.ReportsPath).Last())!;
        Assert.Equal($"{FirmwareReport.ProductName}|{0x1101}", (string?)stored["clientId"]);
        Assert.Equal("success", (string?)stored["data"]!["type"]);
        Assert.Equal("09.0.02.007_20261101", (string?)stored["data"]!["info"]!["upgradedInfo"]!["fwVersion"]);
    }

    /// <summary>
    /// A flash failure of the peripheral maps to update_dp_failed, and one of the app maps to
    /// update_mcu_failed. A version mismatch also maps to update_mcu_failed. unverified still
    /// counts as success, and skipped produces no report type at all.
    /// </summary>
    [Theory]
    [InlineData("flash", "peripheral", "update_dp_failed")]
    [InlineData("flash", "app", "update_mcu_failed")]
    [InlineData("mismatch", "09.0.02.005_20260901", "update_mcu_failed")]
    [InlineData("unverified", null, "success")]
    [InlineData("skipped", null, null)]
    public void NamesTheReportAfterThePartThatFailed(string result, string? detail, string? type) =>
        Assert.Equal(type, FirmwareReport.TypeOf(new FirmwareHistoryEntry(DateTime.UtcNow, 0x1101, null, null, null, false, "cloud", null, result, detail, 0)));
}
