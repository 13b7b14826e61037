using System.Globalization;

namespace Link.Core.Updates;

/// <summary>Схема версий приложения: три числовых сегмента, опциональные идентификаторы релиза.</summary>
/// <remarks>
/// Формат — `MAJOR.MINOR.BUILD` плюс опциональные `-...` / `+...`, которые при разборе
/// отбрасываются; допускается четвёртый сегмент, он не читается.
/// </remarks>
public static class AppVersion
{
    /// <summary>Разбор `X.Y.Z` и опциональных `-pre`, `+build` по схеме приложения.</summary>
    /// <remarks>
    /// Результат — `Version(major, minor, build)`. При неудаче — `false` и версия 0.0.0.
    /// </remarks>
    public static bool TryParse(string? text, out Version version)
    {
        version = new(0, 0, 0);
        if (string.IsNullOrWhiteSpace(text)) return false;
        // A leading "v" is accepted, so "v1.2.3" parses like "1.2.3"; repeated v's are all
        // trimmed.
        var core = text.Trim().TrimStart('v', 'V');
        var suffix = core.IndexOfAny(['-', '+']);
        // Pre-release and build suffixes are cut off, so "1.2.3-beta" equals "1.2.3" when
        // compared.
        if (suffix >= 0) core = core[..suffix];
        var parts = core.Split('.');
        // A fourth segment is allowed but never validated; "1.2.3.x" still parses.
        if (parts.Length is < 3 or > 4) return false;
        Span<int> nums = stackalloc int[3];
        for (int i = 0; i < 3; i++)
            if (!int.TryParse(parts[i], NumberStyles.None, CultureInfo.InvariantCulture, out nums[i])) return false;
        version = new Version(nums[0], nums[1], nums[2]);
        return true;
    }

    /// <summary>Сравнение двух версий; не читаемая версия считается старейшей.</summary>
    public static int Compare(string a, string b)
    {
        var okA = TryParse(a, out var va);
        var okB = TryParse(b, out var vb);
        // If either side fails to parse, only validity is compared: two invalid versions are
        // equal, and an invalid one sorts below any valid one.
        return !okA || !okB ? okA.CompareTo(okB) : va.CompareTo(vb);
    }

    /// <summary>Версия этой сборки в виде X.Y.Z; 0.0.0, если её нет.</summary>
    public static string Current =>
        typeof(AppVersion).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";
}
