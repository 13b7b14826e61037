/*
 * Bundles the analytics collaborators and callbacks into one object; members marked required must
 * be given in the object initializer, while the rest fall back to harmless defaults.
 */
using System;
using System.Text.Json.Nodes;

namespace Link.Core.Analytics;

/// <summary>The option bundle the analytics composition is built from.</summary>
public sealed class AnalyticsOptions
{
    public required EventCatalog Catalog { get; init; }
    public required AnalyticsQueue Queue { get; init; }
    public required PostHogClient Client { get; init; }
    public required RegionResolver Region { get; init; }
    public required AnalyticsEndpoints Endpoints { get; init; }
    /// <summary>
    /// These are delegates, so each value is read when invoked and can change after construction.
    /// </summary>
    public required Func<bool> Enabled { get; init; }
    public required Func<string?> DistinctId { get; init; }
    public required Func<JsonObject> CommonProperties { get; init; }

    public bool Verbose { get; init; }

    /// <summary>
    /// Defaults: no session id, no pending set, UTC now, and a log that discards messages.
    /// </summary>
    public Func<string?> SessionId { get; init; } = () => null;
    public Func<JsonObject?> PendingSet { get; init; } = () => null;
    public Func<DateTime> Clock { get; init; } = () => DateTime.UtcNow;
    public Action<string> Log { get; init; } = _ => { };
}
