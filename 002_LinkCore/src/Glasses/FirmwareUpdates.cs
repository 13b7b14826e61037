using System.Globalization;

namespace Link.Core.Glasses;

/// <summary>Firmware offerings: what a pair can be moved to, and how its versions compare.</summary>
public static class FirmwareUpdates
{
    public const string UpdatePageUrl = "https://www.dorvivia.com/firmware/update";

    /// <summary>
    /// The hardware line a firmware version belongs to: the part before the first dot (e.g.
    /// `1.3.3_1125` and `1.3.3.3_1186` are both `1`). A pair can only be moved within its own line.
    /// </summary>
    public static string Family(string version)
    {
        var v = version.Trim();
        var dot = v.IndexOf('.');
        // No dot, or a dot at position 0, returns the whole trimmed string.
        return dot <= 0 ? v : v.Substring(0, dot);
    }

    /// <summary>
    /// The version as a person reads it: everything after the first dot, when the part of that
    /// before any underscore still holds a dot. Anything else is returned as written, trimmed.
    /// </summary>
    public static string DisplayVersion(string version)
    {
        var v = version.Trim();
        var dot = v.IndexOf('.');
        if (dot <= 0) return v;
        // For 1.3.3_1125, rest is 3.3_1125 and its head 3.3 holds a dot, so 3.3_1125 is returned.
        // For 1.3_5 the head 3 has no dot, so 1.3_5 is returned unchanged.
        var rest = v[(dot + 1)..];
        var underscore = rest.IndexOf('_');
        var head = underscore < 0 ? rest : rest.Substring(0, underscore);
        if (!head.Contains('.')) return v;
        return rest;
    }

    /// <summary>
    /// Compare two version numbers (dotted decimals, optionally followed by `_` and a suffix). Two
    /// versions of four numbers with the same first number and a date (yyyyMMdd) after the
    /// underscore are compared by date first, then by their last two numbers. All others are
    /// compared number by number, then by their suffix.
    /// </summary>
    public static int Compare(string a, string b)
    {
        // NumberStyles.None rejects signs and spaces, so such parts, like any non-numeric part,
        // compare ordinally as text.
        static int Part(string x, string y) =>
            long.TryParse(x, NumberStyles.None, CultureInfo.InvariantCulture, out var xi) &&
            long.TryParse(y, NumberStyles.None, CultureInfo.InvariantCulture, out var yi)
                ? xi.CompareTo(yi)
                : string.CompareOrdinal(x, y);

        static bool IsDate(string s) => s.Length == 8 && s.All(char.IsAsciiDigit);

        var (xs, xd) = Pieces(a);
        var (ys, yd) = Pieces(b);
        if (IsDate(xd) && IsDate(yd) && xs.Length == 4 && ys.Length == 4 && xs[0] == ys[0])
        {
            var byDate = string.CompareOrdinal(xd, yd);
            if (byDate != 0) return byDate;
            for (var i = 2; i < 4; i++) { var byPart = Part(xs[i], ys[i]); if (byPart != 0) return byPart; }
            return 0;
        }
        // Missing trailing parts count as 0, so 1.2 and 1.2.0 tie here and fall through to the
        // suffix.
        for (var i = 0; i < Math.Max(xs.Length, ys.Length); i++)
        {
            var byPart = Part(i < xs.Length ? xs[i] : "0", i < ys.Length ? ys[i] : "0");
            if (byPart != 0) return byPart;
        }
        // Suffixes compare ordinally, and an empty suffix sorts before any other.
        return string.CompareOrdinal(xd, yd);
    }

    /// <summary>A branch's second component is 1 for a test-build tag (1.1.1.1_0830, 1.2.0.1_0826...).</summary>
    public static bool IsTestBuild(string version)
    {
        // Only the part before the first underscore is split into numbers.
        var numbers = version.Trim().Split('_')[0].Split('.');
        return numbers.Length >= 2 && numbers[1] == "1";
    }

    internal static (string[] Parts, string Suffix) Pieces(string v)
    {
        v = v.Trim();
        var underscore = v.IndexOf('_');
        // With no underscore the suffix is empty. Otherwise it is everything after the first
        // underscore, including any further underscores.
        return underscore < 0
            ? (v.Split('.'), "")
            : (v[..underscore].Split('.'), v[(underscore + 1)..]);
    }
}
