using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json.Nodes;

namespace Link.Core.Analytics;

/// <summary>
/// The event catalog: the authoritative set of event names and property names,
/// loaded from <c>analytics-events.json</c> (committed; embedded as a resource).
/// Nothing outside this file is telemetry unless its name is here.
///
/// Two gates run against it. The event-name gate drops any event not listed.
/// The property-value gate — Filter — keeps only the properties the catalog
/// declares for that event, and within those only values that fit: an enum with
/// the catalog's values in it, a bool, an int, a number. A string the catalog
/// doesn't enumerate is dropped — that's how a scene name or a file path can't
/// get through as a "property".
/// </summary>
public sealed class EventCatalog
{
    /// <summary>
    /// Parsed once on first use and shared by every caller; a missing resource throws here, on
    /// first access.
    /// </summary>
    private static readonly Lazy<EventCatalog> s_embedded = new(() =>
    {
        using var stream = typeof(EventCatalog).Assembly.GetManifestResourceStream("analytics-events.json")
            ?? throw new InvalidOperationException("analytics-events.json is not embedded");
        using var reader = new StreamReader(stream);
        return Parse(reader.ReadToEnd());
    });

    public sealed record PropSpec(string Type, IReadOnlySet<string>? Values);
    public sealed record EventSpec(string Name, bool Urgent, IReadOnlyDictionary<string, PropSpec> Props);

    private readonly Dictionary<string, EventSpec> _events;
    public int SchemaVersion { get; }
    private EventCatalog(int schemaVersion, Dictionary<string, EventSpec> events)
    { SchemaVersion = schemaVersion; _events = events; }

    public EventSpec? Find(string name) => _events.TryGetValue(name, out var e) ? e : null;
    public IEnumerable<string> Names => _events.Keys;
    public static EventCatalog Embedded => s_embedded.Value;

    public static EventCatalog Parse(string json)
    {
        var root = JsonNode.Parse(json)!.AsObject();
        // A catalog with no schema_version reads as version 0 instead of failing.
        var schemaVersion = (int?)root["schema_version"] ?? 0;
        // Ordinal keys, so an event or prop whose name differs only in letter case is not found
        // and is dropped.
        var events = new Dictionary<string, EventSpec>(StringComparer.Ordinal);
        foreach (var (name, node) in root["events"]!.AsObject())
        {
            var spec = node!.AsObject();
            var props = new Dictionary<string, PropSpec>(StringComparer.Ordinal);
            if (spec["props"] is JsonObject propsObj)
                foreach (var (pname, pnode) in propsObj)
                {
                    var pspec = pnode!;
                    // Values are compared ordinally, so an enum value must match the catalog's
                    // spelling and case exactly.
                    var values = (pspec["values"] as JsonArray)?.Select(v => (string)v!).ToHashSet(StringComparer.Ordinal);
                    // A prop with no declared type is treated as a string.
                    props[pname] = new PropSpec((string?)pspec["type"] ?? "string", values);
                }
            // Urgent is true only when level is exactly "E"; any other level, or none, is not
            // urgent.
            events[name] = new EventSpec(name,
                (string?)spec["level"] == "E",
                props);
        }
        return new EventCatalog(schemaVersion, events);
    }

    /// <summary>
    /// Keep only what the catalog declares, and only values that fit. Returns the
    /// surviving props; the dropped ones are named in <paramref name="dropped"/> so
    /// the caller can say why a value vanished.
    /// </summary>
    public JsonObject? Filter(string name, JsonObject? props, List<string> dropped)
    {
        var spec = Find(name);
        // Null means the event name itself is unknown; an empty object means the name passed but
        // no props did.
        if (spec is null) return null;                       // the name gate
        var kept = new JsonObject();
        if (props is null) return kept;
        foreach (var (key, value) in props)
        {
            // A JSON null value is never kept, even for a declared prop.
            if (value is not null && spec.Props.TryGetValue(key, out var p)
                && (p.Type == "json" ? FitsJson(value) : Fits(p, value)))
                kept[key] = value.DeepClone();
            else
                dropped.Add(key);
        }
        return kept;
    }

    private static bool Fits(PropSpec p, JsonNode v)
    {
        // JsonValue vs JsonObject vs JsonArray is the JSON type, full stop — never
        // value-based. Going through a string first read `true` as `True` and
        // waved it past a `bool`.
        if (v is not JsonValue val) return false;
        var kind = val.GetValueKind();
        return p.Type switch
        {
            "string" => kind == System.Text.Json.JsonValueKind.String && (p.Values?.Contains(val.GetValue<string>()) ?? true),
            "bool"   => kind is System.Text.Json.JsonValueKind.True or System.Text.Json.JsonValueKind.False,
            "int"    => kind == System.Text.Json.JsonValueKind.Number && IsInteger(val),
            "number" => kind == System.Text.Json.JsonValueKind.Number,
            _ => false,
        };
    }

    /// <summary>
    /// A `json` prop is an array or object, and never a bare string.
    /// </summary>
    private static bool FitsJson(JsonNode v) => v is JsonArray or JsonObject;
    /// <summary>
    /// Whole-valued doubles count, so 3.0 passes as an int while 3.5 does not.
    /// </summary>
    private static bool IsInteger(JsonValue v) =>
        v.TryGetValue<long>(out _) || v.TryGetValue<int>(out _)
        || (v.TryGetValue<double>(out var d) && Math.Abs(d - Math.Round(d)) < 1e-9);
}
