using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
namespace Link.Core.Analytics;
/// <summary>
/// One event held in the analytics queue.
/// </summary>
public sealed record AnalyticsEvent(
    string Uuid,
    string Event,
    DateTime TimestampUtc,
    JsonObject Properties,
    bool Urgent)
{
    /// <summary>Which deployment this event is for — see <see cref="AnalyticsQueue.StampRegion"/>.</summary>
    public AnalyticsRegion? Region { get; set; }

    /// <summary>Serialize onto one line: a flat object with the event's fields.</summary>
    public string ToJsonLine()
    {
        // Properties is deep-cloned because a JsonNode can have only one parent; attaching the
        // event's own object here would throw.
        var obj = new JsonObject
        {
            ["uuid"] = Uuid,
            ["event"] = Event,
            ["timestamp"] = TimestampUtc.ToString("O"),
            ["urgent"] = Urgent,
            ["properties"] = Properties.DeepClone(),
        };
        // A null region writes no "region" key, and FromJsonLine reads a missing or unknown value
        // back as null.
        if (Region is { } r) obj["region"] = r == AnalyticsRegion.Domestic ? "cn" : "intl";
        return obj.ToJsonString();
    }

    /// <summary>
    /// Parse one queue-file line. A malformed or partially-written line is dropped
    /// rather than failing the whole file.
    /// </summary>
    public static AnalyticsEvent? FromJsonLine(string line)
    {
        try
        {
            // Anything other than a JSON object, such as an array or a bare value, counts as a
            // malformed line.
            if (JsonNode.Parse(line) is not JsonObject { } o) return null;
            var uuid = (string?)o["uuid"];
            var name = (string?)o["event"];
            var ts = (string?)o["timestamp"];
            if (string.IsNullOrEmpty(uuid) || string.IsNullOrEmpty(name) || ts is null) return null;
            // RoundtripKind keeps the "O" format's UTC kind, so ToUniversalTime below leaves a UTC
            // stamp unchanged.
            if (!DateTime.TryParse(ts, null, System.Globalization.DateTimeStyles.RoundtripKind, out var stamp)) return null;
            var props = o["properties"] as JsonObject ?? new JsonObject();
            // Detaches the properties object from its parent so the event holds it on its own.
            o.Remove("properties");
            // A missing "urgent" reads as false.
            return new AnalyticsEvent(uuid, name, stamp.ToUniversalTime(), props, (bool?)o["urgent"] ?? false)
            {
                Region = (string?)o["region"] switch
                {
                    "cn" => AnalyticsRegion.Domestic,
                    "intl" => AnalyticsRegion.Overseas,
                    _ => null,
                },
            };
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException or FormatException)
        {
            return null;
        }
    }
}
