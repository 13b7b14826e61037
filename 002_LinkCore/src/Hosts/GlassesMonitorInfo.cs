namespace Link.Core.Hosts;

/// <summary>The glasses' monitor: whether it is present and whether the glasses are worn.</summary>
public sealed record GlassesMonitorInfo( bool Present, bool HeadMounted );
