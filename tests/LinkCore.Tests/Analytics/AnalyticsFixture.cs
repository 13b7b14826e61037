using System.Text.Json.Nodes;
using Link.Core.Analytics;
using LinkCore.Tests.Hosts;

namespace LinkCore.Tests.Analytics;

/// <summary>An AnalyticsEngine put together as the app does: both regions' endpoints at one address (the PostHog
/// stand-in's), a Chinese UI so the region resolves to domestic without asking, and a clock the test moves.</summary>
sealed class AnalyticsFixture : IDisposable
{
    public AnalyticsEngine Engine { get; }
    public AnalyticsQueue Queue { get; }
    public DateTime Now { get; set; } = DateTime.UtcNow;
    public List<string> Log { get; } = [];

    public AnalyticsFixture(string address, bool enabled = true)
    {
        Queue = new AnalyticsQueue(Path.Combine(TestEnvironment.NewDir("analytics"), "queue.jsonl"), () => Now);
        Engine = new AnalyticsEngine(new AnalyticsOptions
        {
            Catalog = EventCatalog.Embedded,
            Queue = Queue,
            Client = new PostHogClient(),
            Region = new RegionResolver(null, uiLanguage: () => "zh-CN"),
            Endpoints = new AnalyticsEndpoints(address, "key-cn", address, "key-intl"),
            Enabled = () => enabled,
            DistinctId = () => "install-1",
            CommonProperties = () => new JsonObject { ["app_version"] = "1.0" },
            Clock = () => Now,
            Log = Log.Add,
        });
    }

    public void Dispose() => Engine.Dispose();
}
