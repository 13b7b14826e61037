using System.Text.Json.Serialization;

namespace Link.Core.Hosts;

/// <summary>The well-known power plans, named as the host reports them; JSON carries the name, as SessionReport reads it.</summary>
[JsonConverter(typeof(JsonStringEnumConverter<PowerPlanKind>))]
public enum PowerPlanKind { Balanced, HighPerformance, UltimatePerformance, PowerSaver, Eco }
