namespace Link.Core;

/// <summary>
/// A group of profiles: fetched from an https Url and refreshed from it, or imported from pasted
/// text or a file (Url is null).
/// </summary>
public sealed class Subscription
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "";
    public string? Url { get; set; }
    public DateTime Updated { get; set; } = DateTime.Now;
    public List<Profile> Profiles { get; set; } = [];
}
