using System.IO;
using System.Text.Json;

namespace Link.Core.Updates;

/// <summary>Состояние установки обновления, ожидающей проверки после перезапуска.</summary>
/// <remarks>
/// Маркер пишется на диск в data-каталог; повреждённый или отсутствующий маркер
/// читается как отсутствие ожидающей установки.
/// </remarks>
public sealed record UpdatePending(
    string Version, string InstallerPath, string LogPath, DateTime StartedUtc,
    UpdatePackage Package, Dictionary<string, string> Notes)
{
    /// <summary>
    /// Camel-case naming must stay the same for Save and Load, or markers already written will fail
    /// to read and be treated as absent.
    /// </summary>
    static readonly JsonSerializerOptions s_json = new() { WriteIndented = true, PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

    /// <summary>Где в data-каталоге лежит маркер.</summary>
    public static string PathIn(string dir) => Path.Combine(dir, "pending.json");

    /// <summary>Пишет маркер на диск.</summary>
    public void Save(string dir)
    {
        Directory.CreateDirectory(dir);
        // The file is overwritten in place; a crash midway leaves a damaged marker that Load reads
        // as no pending install.
        File.WriteAllText(PathIn(dir), JsonSerializer.Serialize(this, s_json));
    }

    /// <summary>Читает маркер; порча или отсутствие — `null`.</summary>
    public static UpdatePending? Load(string dir)
    {
        // Any read or parse error, including a missing file, returns null.
        try { return JsonSerializer.Deserialize<UpdatePending>(File.ReadAllText(PathIn(dir)), s_json); }
        catch { return null; }
    }

    /// <summary>Удаляет маркер; ошибки игнорируются.</summary>
    public static void Clear(string dir)
    {
        try { File.Delete(PathIn(dir)); } catch { }
    }

    /// <summary>Retired — текущая версия не ниже ожидаемой; иначе причина из лога установки.</summary>
    public (bool Retired, string? Failure) Evaluate(string currentVersion)
    {
        // A current version at or above the target counts as installed, even if a newer build was
        // installed instead.
        if (AppVersion.Compare(currentVersion, Version) >= 0) return (true, null);
        return (false, LogReason(LogPath));
    }

    /// <summary>Последние содержательные строки лога: что именно сорвалось.</summary>
    public static string? LogReason(string logPath)
    {
        try
        {
            if (!File.Exists(logPath)) return null;
            var lines = File.ReadAllLines(logPath);
            // Only the last 40 lines are used, with timestamps stripped and blank lines dropped.
            var tail = lines.Skip(Math.Max(0, lines.Length - 40)).Select(StripStamp).Select(l => l.Trim()).Where(l => l.Length > 0).ToList();
            // строки с признаками ошибки, кроме «exit code: 0»; если их нет — две последние строки
            var errors = tail.Where(l => !l.EndsWith("exit code: 0", StringComparison.OrdinalIgnoreCase)
                && (l.Contains("error", StringComparison.OrdinalIgnoreCase) || l.Contains("exit code", StringComparison.OrdinalIgnoreCase)
                || l.Contains("aborted", StringComparison.OrdinalIgnoreCase) || l.Contains("in use", StringComparison.OrdinalIgnoreCase)
                || l.Contains("failed", StringComparison.OrdinalIgnoreCase) || l.Contains("PrepareToInstall", StringComparison.OrdinalIgnoreCase)
                || l.Contains("still running", StringComparison.OrdinalIgnoreCase) || l.Contains("refused", StringComparison.OrdinalIgnoreCase)
                || l.Contains("returned False", StringComparison.OrdinalIgnoreCase))).TakeLast(4).ToList();
            // At most four error lines are joined with " / "; when there are none, the last two
            // lines serve as the reason.
            return string.Join(" / ", errors.Count > 0 ? errors : tail.TakeLast(2));
        }
        catch { return null; }
    }

    /// <summary>
    /// Reason for the update window: a PrepareToInstall refusal from the log is a
    /// result aimed at the user, not a technical trace — prefer it.
    /// Everything else is as LogReason.
    /// </summary>
    public static string? UserReason(string logPath)
    {
        try
        {
            if (File.Exists(logPath))
            {
                var line = File.ReadLines(logPath).Select(StripStamp).Select(l => l.Trim())
                    .LastOrDefault(l => l.StartsWith("PrepareToInstall failed:", StringComparison.Ordinal));
                if (line is not null && line.Length > "PrepareToInstall failed:".Length)
                    return line["PrepareToInstall failed:".Length..].Trim();
            }
        }
        catch { }
        return LogReason(logPath);
    }

    /// <summary>Лог установки показывает, что патч непригоден и повторять его бессмысленно.</summary>
    public static bool PatchUnusable(string logPath)
    {
        try
        {
            if (!File.Exists(logPath)) return false;
            var log = File.ReadAllText(logPath);
            // Any one of these exact case-sensitive markers is enough; an unreadable or missing
            // log counts as usable.
            return log.Contains("Update package refused", StringComparison.Ordinal)
                || log.Contains("Update package for ", StringComparison.Ordinal)
                || log.Contains("Installation process succeeded", StringComparison.Ordinal);
        }
        catch { return false; }
    }

    // "2026-07-14 19:32:01.123 [ERR] ..." → без первых 23 символов; прочие строки — как есть
    static string StripStamp(string line) => line.Length > 24 && char.IsDigit(line[0]) && line[4] == '-' && line[10] == ' '
        ? line[23..] : line;
}
