/*
 * Keeps a bounded history of firmware update attempts as JSON Lines, one camelCase entry per line.
 * Append reads the whole file, adds the new entry, keeps only the newest Keep lines and rewrites
 * the file. Read parses it back and skips lines that fail to parse. Both swallow file I/O and
 * access errors instead of throwing.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Link.Core.Glasses;

/// <summary>
/// One update attempt, as kept in the on-disk history.
/// </summary>
public sealed record FirmwareHistoryEntry(
    DateTime TimeUtc,
    int Pid,
    string? From,
    string? Target,
    string? TargetDp,
    bool Peripheral,
    string Source,
    string? Step,
    string Result,
    string? Detail,
    double Seconds);

public static class FirmwareHistory
{
    /// <summary>
    /// The most entries kept: with 50 lines already on disk, appending a 51st drops the oldest one.
    /// </summary>
    public const int Keep = 50;

    public static string DefaultPath => System.IO.Path.Combine(
        LinkPaths.LinkDataDir, "Firmware", "history.jsonl");

    private static readonly JsonSerializerOptions s_json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };

    public static void Append(FirmwareHistoryEntry entry, string? path = null)
    {
        path ??= DefaultPath;
        try
        {
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)!);
            // Blank lines are dropped so they don't count toward Keep.
            var lines = System.IO.File.Exists(path)
                ? System.IO.File.ReadAllLines(path).Where(l => l.Length > 0).ToList()
                : [];
            lines.Add(JsonSerializer.Serialize(entry, s_json));
            if (lines.Count > Keep)
                lines = lines.Skip(lines.Count - Keep).ToList();
            // Each entry ends with a newline, and the UTF-8 encoding writes no byte-order mark.
            System.IO.File.WriteAllText(path, string.Join("\n", lines) + "\n",
                new System.Text.UTF8Encoding(false));
        }
        catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException)
        { }
    }

    public static IReadOnlyList<FirmwareHistoryEntry> Read(string? path = null)
    {
        path ??= DefaultPath;
        var list = new List<FirmwareHistoryEntry>();
        try
        {
            if (!System.IO.File.Exists(path))
                return list;
            foreach (var line in System.IO.File.ReadLines(path))
            {
                try
                {
                    // A malformed line is skipped, so one bad entry doesn't lose the rest.
                    var e = JsonSerializer.Deserialize<FirmwareHistoryEntry>(line, s_json);
                    if (e is not null)
                        list.Add(e);
                }
                catch (JsonException) { }
            }
        }
        catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException)
        { }
        // Entries are in file order, oldest first, and the list is empty when the file is missing
        // or can't be read.
        return list;
    }
}
