namespace Link.Core.Bundle;

/// <summary>
/// The user's answers to the after-session survey: did they feel latency, frame drops, jitter.
/// Null is "not worn", which summary.json stores as "notWorn" so an answered survey stays answered.
/// </summary>
public sealed record UserFeedback(bool? Latency, bool? FrameDrops, bool? Jitter)
{
    public static object Json(bool? answer) => answer is { } b ? b : "notWorn";
}
