namespace Link.Core.Runtime;

/// <summary>
/// One resolution the glasses' camera can stream at. The runtime reports which ones it supports.
/// </summary>
public sealed record CameraMode(uint Width, uint Height)
{
    /// <summary>
    /// Canonical identifier for a resolution, "&lt;width&gt;x&lt;height&gt;".
    /// </summary>
    public override string ToString() => $"{Width}x{Height}";

    /// <summary>Inverse of <see cref="ToString"/>. Returns null on anything that isn't one.</summary>
    public static CameraMode? Parse(string? s)
    {
        // "1280x720" gives 1280 by 720. Null, a missing or extra "x" ("1280", "1x2x3"), a
        // non-number or a zero side all give null.
        var parts = s?.Split('x');
        return parts?.Length == 2 &&
               uint.TryParse(parts[0], out var width) && uint.TryParse(parts[1], out var height) &&
               width > 0 && height > 0
            ? new CameraMode(width, height)
            : null;
    }
}
