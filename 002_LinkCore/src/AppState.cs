namespace Link.Core;

/// <summary>
/// What the app keeps between runs; the vault stores it.
/// </summary>
public sealed class AppState
{
    public List<Subscription> Subscriptions { get; set; } = [];
    /// <summary>The Id of the selected profile, or null.</summary>
    public string? Selected { get; set; }
    /// <summary>Set once the user has accepted the notice shown before the first connect.</summary>
    public bool ConnectionNoticeAccepted { get; set; }
    public int HighestAcceptedUpdateBuild { get; set; }
}
