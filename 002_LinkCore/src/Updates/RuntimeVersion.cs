using System.Text.RegularExpressions;

namespace Link.Core.Updates;

// Runtime versions are git-describe output or bare dotted numbers:
//   1.1.1              plain MAJOR.MINOR.PATCH
//   1.1.1-255          with the distance from the tag
//   1.1.1-255-gb33fbf4 with the distance and the commit object name
// Anything else is invalid and compares as 0.0.0-0.
public static partial class RuntimeVersion
{
    /// <summary>
    /// Digit limits keep every group within int range, so the int.Parse calls in Key cannot
    /// overflow.
    /// </summary>
    [GeneratedRegex(@"^(\d{1,4})\.(\d{1,4})\.(\d{1,4})(?:-(\d{1,6})(?:-g[0-9A-Za-z]+)?)?$")]
    private static partial Regex Describe();

    public static bool IsValid(string? version) => version != null && Describe().IsMatch(version.Trim());

    /// <summary>
    /// An invalid or null version gives the default (0,0,0,0), so it sorts below every valid one.
    /// </summary>
    public static (int Major, int Minor, int Patch, int Distance) Key(string? version)
    {
        var match = version is null ? null : Describe().Match(version.Trim());
        // The commit name after -g takes no part in the key: 1.1.1-255-gabc and 1.1.1-255-gdef
        // compare equal.
        return match is not { Success: true }
            ? default
            : (
                int.Parse(match.Groups[1].Value),
                int.Parse(match.Groups[2].Value),
                int.Parse(match.Groups[3].Value),
                match.Groups[4].Success ? int.Parse(match.Groups[4].Value) : 0);
    }

    public static int Compare(string? a, string? b) => Key(a).CompareTo(Key(b));

    // MAJOR.MINOR.PATCH for display.
    public static string Display(string? version)
    {
        if (string.IsNullOrWhiteSpace(version)) return "";
        var match = Describe().Match(version.Trim());
        // A non-matching version is shown trimmed as it stands rather than dropped.
        return match is not { Success: true } ? version.Trim() : $"{match.Groups[1].Value}.{match.Groups[2].Value}.{match.Groups[3].Value}";
    }
}
