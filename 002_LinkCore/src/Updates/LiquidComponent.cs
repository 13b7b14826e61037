namespace Link.Core.Updates;

/// <summary>The Liquid components that can appear in a manifest, and how to compare
/// one component's versions without knowing the others.</summary>
public static class LiquidComponent
{
    public const string App = "app";
    public const string Webspace = "webspace";
    public const string Runtime = "runtime";

    public static bool IsKnown(string component) =>
        component == App || component == Webspace || component == Runtime;

    /// <summary>
    /// An unknown component is never valid, which keeps Compare's dotted fallback from deciding for
    /// it.
    /// </summary>
    public static bool IsValidVersion(string component, string? version) => component switch
    {
        App => AppVersion.TryParse(version, out _),
        Webspace => IsDotted(version),
        Runtime => RuntimeVersion.IsValid(version),
        _ => false,
    };

    /// <summary>-1 / 0 / +1, oldest first. Only meaningful once both sides are valid.</summary>
    public static int Compare(string component, string? a, string? b) => component switch
    {
        App => AppVersion.Compare(a, b),
        Runtime => RuntimeVersion.Compare(a, b),
        _ => CompareDotted(a, b),
    };

    /// <summary>
    /// Missing or non-numeric segments count as 0, so "1.2" equals "1.2.0" and "1.x" equals "1.0".
    /// </summary>
    private static int CompareDotted(string? a, string? b)
    {
        var left = (a ?? "").Split('.');
        var right = (b ?? "").Split('.');
        for (var i = 0; i < Math.Max(left.Length, right.Length); i++)
        {
            // The digit limit in IsDotted keeps every segment within int range, so TryParse does
            // not fail here on valid input.
            var x = i < left.Length && int.TryParse(left[i], out var li) ? li : 0;
            var y = i < right.Length && int.TryParse(right[i], out var ri) ? ri : 0;
            if (x != y) return x.CompareTo(y);
        }
        return 0;
    }

    /// <summary>At most four dot-separated runs of digits. Long enough for 1.2.3.4, short
    /// enough that "9999999999.2" never reaches the comparison code.</summary>
    private static bool IsDotted(string? version) =>
        !string.IsNullOrWhiteSpace(version)
        && version.Split('.') is { Length: >= 1 and <= 4 } parts
        && parts.All(p => p.Length is > 0 and <= 9 && p.All(char.IsAsciiDigit));
}
