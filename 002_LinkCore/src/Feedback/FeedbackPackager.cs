using System.Globalization;
using System.IO;
using System.IO.Compression;
using Link.Core.Bundle;

namespace Link.Core.Feedback;

/// <summary>
/// Builds the feedback zip in the output folder from a temporary working directory,
/// which is deleted afterwards.
/// </summary>
public static class FeedbackPackager
{
    /// <summary>The schema tag written into feedback.json.</summary>
    public const string Schema = "dorvivia-liquid-feedback/1";

    /// <summary>The upload size ceiling, 900 KiB.</summary>
    public const long MaxUploadBytes = 900L * 1024;

    /// <summary>The most attachments a report may carry.</summary>
    public const int MaxAttachments = 10;

    /// <summary>The combined attachment size limit, 600 KiB.</summary>
    public const long MaxAttachmentBytes = 600L * 1024;

    /// <summary>The newest packages kept by Prune; everything older is removed.</summary>
    public const int KeepPackages = 10;

    /// <summary>Summary length cap.</summary>
    public const int MaxSummaryLength = 200;

    /// <summary>Description and steps length cap.</summary>
    public const int MaxTextLength = 5000;

    /// <summary>Email length cap.</summary>
    public const int MaxEmailLength = 254;

    /// <summary>
    /// Resolves the attachment paths, skipping blanks, unresolvable paths and duplicates,
    /// and records each file's size and whether it exists.
    /// </summary>
    public static IReadOnlyList<FeedbackAttachment> Describe(IEnumerable<string>? paths)
    {
        var output = new List<FeedbackAttachment>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // A null list counts as empty. Duplicates are compared on the full path ignoring case, so
        // "a.txt" and "./A.TXT" count once.
        foreach (var raw in paths ?? [])
        {
            if (string.IsNullOrWhiteSpace(raw)) continue;
            string path;
            try { path = Path.GetFullPath(raw); }
            catch { continue; }
            if (!seen.Add(path)) continue;

            long bytes = 0;
            bool exists = false;
            try
            {
                var info = new FileInfo(path);
                exists = info.Exists;
                if (exists) bytes = info.Length;
            }
            // A metadata race or permission failure skips only that attachment.
            catch { }
            // Missing or unreadable files are still listed, with zero bytes and exists false;
            // Build filters them out.
            output.Add(new FeedbackAttachment(path, Path.GetFileName(path), bytes, exists));
        }
        return output;
    }

    public static FeedbackPackage Build(FeedbackReport report, FeedbackContext context, string outputDir, Action<string>? collectDiagnostics = null, DateTime? now = null)
    {
        var summary = Clip(report.Summary, MaxSummaryLength);
        var description = Clip(report.Description, MaxTextLength);
        // Both are checked after trimming, so whitespace-only text is rejected.
        if (summary.Length == 0 || description.Length == 0)
            throw new ArgumentException("feedback needs a summary and a description");

        // Limits count only files that exist, using the sizes read by Describe; a file that grows
        // before it is copied can still exceed them.
        var attachments = Describe(report.Attachments).Where(a => a.Exists).ToList();
        if (attachments.Count > MaxAttachments)
            throw new ArgumentException($"more than {MaxAttachments} attachments");
        if (attachments.Sum(a => a.Bytes) > MaxAttachmentBytes)
            throw new ArgumentException($"attachments over {MaxAttachmentBytes} bytes");

        // Steps and frequency belong to problem reports only.
        var isProblem = report.Kind == FeedbackKind.Problem;
        var steps = isProblem ? Clip(report.Steps, MaxTextLength) : "";
        var email = Clip(report.Email, MaxEmailLength);

        // Local time names the package, while feedback.json records the same moment in UTC.
        var time = now ?? DateTime.Now;
        // e.g. "20240604-093000-a1b2"; the four hex digits tell apart packages built in the same
        // second.
        var packageId = time.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + "-" + Guid.NewGuid().ToString("N")[..4];
        string temp = Path.Combine(Path.GetTempPath(), "dorvivia-liquid-feedback-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(temp);
        try
        {
            var (kept, skipped) = CopyAttachments(attachments, Path.Combine(temp, "attachments"));

            // Diagnostics are optional: a failure to capture does not lose the report.
            var diagnostics = false;
            string? note = null;
            if (collectDiagnostics != null)
            {
                var dir = Path.Combine(temp, "diagnostics");
                try
                {
                    collectDiagnostics(dir);
                    diagnostics = true;
                }
                catch (Exception e)
                {
                    note = e.Message;
                    // A partially written capture must not travel as if it were a
                    // valid diagnostics folder.
                    try { if (Directory.Exists(dir)) Directory.Delete(dir, true); } catch { }
                }
            }

            var fields = new Dictionary<string, object?>
            {
                ["schema"] = Schema,
                ["id"] = packageId,
                ["created"] = time.ToUniversalTime(),
                ["platform"] = "windows",
                ["kind"] = Name(report.Kind),
                ["summary"] = summary,
                ["description"] = description,
                // Problem-only, so absent rather than empty for any other kind
                // and when no frequency was supplied.
                ["steps"] = steps.Length > 0 ? steps : null,
                ["frequency"] = isProblem && report.Frequency is { } f ? Name(f) : null,
                ["email"] = email.Length > 0 ? email : null,
                ["app"] = new { version = context.AppVersion, language = context.Language },
                ["runtime"] = context.RuntimeVersion,
                ["os"] = context.Os,
                ["glasses"] = context.Glasses is { } g ? new { pid = g.Pid, model = g.Model, firmware = g.Firmware } : null,
                ["attachments"] = kept.Select(a => new { name = a.Name, bytes = a.Bytes }),
                // Omitted when empty.
                ["truncated"] = skipped.Count > 0 ? skipped : null,
                ["diagnostics"] = diagnostics,
                ["diagnostics_note"] = note,
            };
            BundleBuilder.WriteJson(Path.Combine(temp, "feedback.json"), fields);

            Directory.CreateDirectory(outputDir);
            var zipPath = Path.Combine(outputDir, "dorvivia-liquid-feedback-" + packageId + ".zip");
            // Written straight from the working folder with no base directory, so feedback.json
            // sits at the root of the zip.
            ZipFile.CreateFromDirectory(temp, zipPath, CompressionLevel.Optimal, false);
            var info = new FileInfo(zipPath);
            // The returned report holds the clipped values, so the transport sends exactly what
            // was packaged.
            return new FeedbackPackage(packageId, zipPath, info.Length, diagnostics, note, skipped)
            {
                Report = new FeedbackReport(
                    report.Kind,
                    summary,
                    description,
                    steps.Length > 0 ? steps : null,
                    isProblem ? report.Frequency : null,
                    email.Length > 0 ? email : null),
                Context = context,
            };
        }
        finally
        {
            try { Directory.Delete(temp, true); } catch { }
        }
    }

    /// <summary>Keeps the newest packages and removes the rest.</summary>
    public static void Prune(string dir, int keep = KeepPackages)
    {
        try
        {
            if (!Directory.Exists(dir)) return;
            // Ordered newest first by write time, so everything after the first keep entries is
            // stale; a negative keep acts as zero.
            var stale = new DirectoryInfo(dir).GetFiles("dorvivia-liquid-feedback-*.zip")
                .OrderByDescending(f => f.LastWriteTimeUtc)
                .Skip(Math.Max(0, keep));
            foreach (var file in stale)
            {
                try
                {
                    file.Delete();
                }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Copies the attachments into the working directory under unique names. An
    /// attachment that cannot be copied is recorded as skipped.
    /// </summary>
    private static (List<(string Name, long Bytes)> Kept, List<string> Skipped) CopyAttachments(IReadOnlyList<FeedbackAttachment> attachments, string dir)
    {
        var kept = new List<(string Name, long Bytes)>();
        var skipped = new List<string>();
        // Two sources may share a basename (logs/out.log and logs/a/out.log are both
        // "out.log"), and the second copy would otherwise overwrite the first.
        // A skipped file is never retained even if it was partially copied.
        var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var attachment in attachments)
        {
            // The name is reserved before the copy and freed again if the copy fails.
            var name = UniqueName(attachment.Name, used);
            var path = Path.Combine(dir, name);
            try
            {
                Directory.CreateDirectory(dir);
                // Sources are read with shared access, and CreateNew never
                // overwrites an existing file.
                using (var input = new FileStream(
                    attachment.Path,
                    FileMode.Open,
                    FileAccess.Read,
                    FileShare.ReadWrite | FileShare.Delete))
                using (var output = new FileStream(path, FileMode.CreateNew, FileAccess.Write))
                {
                    input.CopyTo(output);
                }
                // The size recorded is that of the copy, which can differ from the size Describe
                // read.
                kept.Add((name, new FileInfo(path).Length));
            }
            catch
            {
                used.Remove(name);
                try { File.Delete(path); } catch { }
                skipped.Add(attachment.Name);
            }
        }
        return (kept, skipped);
    }

    /// <summary>name.ext, then name (2).ext, name (3).ext.</summary>
    private static string UniqueName(string name, HashSet<string> used)
    {
        if (used.Add(name)) return name;
        var stem = Path.GetFileNameWithoutExtension(name);
        var extension = Path.GetExtension(name);
        // Unbounded, but it ends at the first free candidate, e.g. "out (2).log".
        for (var n = 2; ; n++)
        {
            var candidate = $"{stem} ({n}){extension}";
            if (used.Add(candidate)) return candidate;
        }
    }

    /// <summary>Trims the text and cuts it to at most max characters.</summary>
    private static string Clip(string? text, int max)
    {
        var value = (text ?? "").Trim();
        if (value.Length <= max) return value;
        return value.Substring(0, max);
    }

    private static string Name(Enum value)
    {
        var text = value.ToString();
        // Lower-cases only the first letter, e.g. Problem becomes "problem"; an enum name always
        // has at least one character.
        return char.ToLowerInvariant(text[0]) + text[1..];
    }
}
