namespace Link.Core.Hosts;

/// <summary>The well-known power plans, named as the host reports them.</summary>
public enum PowerPlanKind { Balanced, HighPerformance, UltimatePerformance, PowerSaver, Eco }
