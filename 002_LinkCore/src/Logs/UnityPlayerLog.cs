using System.IO;
namespace Link.Core.Logs;
/// <summary>
/// Location of Unity's Player.log for a player executable.
/// </summary>
public static class UnityPlayerLog
{
    /// <summary>%USERPROFILE%\AppData\LocalLow — the root of Unity's per-user log directories.</summary>
    public static string LocalLowDir => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "AppData", "LocalLow");

    /// <summary>
    /// Unity's `Application.companyName`/`productName` directory names, in priority order: the
    /// sanitized form (any filename-invalid character and any "." folded to `_`), then the literal names.
    /// Empty when the executable has no Unity `_Data/app.info` (not a Unity game).
    /// </summary>
    public static IReadOnlyList<(string Company, string Product)> DirNames(string exePath)
    {
        try
        {
            var dir = Path.GetDirectoryName(exePath);
            if (dir is null) return [];
            var appInfo = Path.Combine(dir, Path.GetFileNameWithoutExtension(exePath) + "_Data", "app.info");
            if (!File.Exists(appInfo)) return [];
            var lines = File.ReadAllLines(appInfo);
            // app.info holds the company on its first line and the product on its second; with
            // fewer lines nothing is known.
            if (lines.Length < 2) return [];
            var (company, product) = (lines[0].Trim(), lines[1].Trim());
            // The sanitized spelling is tried first; when both spellings are the same, Find checks
            // that path twice, which does no harm.
            return [(Clean(company), Clean(product)), (company, product)];
        }
        catch { return []; }
    }

    private static string Clean(string name)
    {
        var invalid = Path.GetInvalidFileNameChars();
        // Example: company "My.Co" becomes "My_Co".
        return new string(name.Select(ch => ch == '.' || invalid.Contains(ch) ? '_' : ch).ToArray());
    }

    /// <summary>
    /// How Unity maps the player executable to its log folder (company/product from the exe's adjacent
    /// `_Data/app.info`, LocalLow root, both company spellings), first existing `Player.log`.
    /// </summary>
    public static string? Find(string exePath) => Find(exePath, LocalLowDir);

    /// <summary>Same, with the LocalLow root injectable.</summary>
    public static string? Find(string exePath, string? localLow)
    {
        foreach (var (company, product) in DirNames(exePath))
        {
            // localLow is not null-checked here; a null root makes Path.Combine throw, and that
            // throw is not caught.
            var path = Path.Combine(localLow!, company, product, "Player.log");
            if (File.Exists(path)) return path;
        }
        return null;
    }
}
