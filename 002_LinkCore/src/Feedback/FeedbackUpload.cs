using System.IO.Compression;
using System.Text;
using System.Text.Json;

namespace Link.Core.Feedback;

/// <summary>
///     Builds the diagnostic bundle <i>uploaded</i>, which is capped tighter than the one written to disk. Text logs keep
///     their tail, cut at <see cref="FirstCap" /> first. When the upload is still over budget, pose dumps and binary
///     files are dropped largest first, then the cap is halved down to <see cref="LastCap" />, and then whole entries go
///     in <see cref="Rank" /> order.
///     <para />
///     What gets cut is named in <c>upload.json</c> inside the upload.
/// </summary>
public static class FeedbackUpload
{
    /// <summary>
    /// 2 MiB is 2,097,152 bytes. Seven halvings reach LastCap: 2,097,152 / 128 = 16,384.
    /// </summary>
    public const int FirstCap = 2 * 1024 * 1024;
    public const int LastCap = 16 * 1024;

    static readonly HashSet<string> s_textExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".log", ".txt", ".jsonl", ".csv", ".wer", ".xml", ".md", ".ini", ".conf"
    };

    /// <summary>
    ///     Drop order of a bundle entry: the higher the rank, the sooner it goes when the upload is over budget. -1 (the
    ///     report itself and the user's attachments) is never dropped, 0 is the top-level diagnostics JSON, the logs rank
    ///     by how much they matter, and 9 is pose dumps and binary files.
    /// </summary>
    internal static int Rank(string name)
    {
        // Backslash names rank the same as forward-slash names.
        var n = name.Replace('\\', '/');
        if (n == "feedback.json" || n.StartsWith("attachments/", StringComparison.OrdinalIgnoreCase))
        {
            return -1;
        }

        if (!n.StartsWith("diagnostics/", StringComparison.OrdinalIgnoreCase))
        {
            return 8;
        }

        var tail = n["diagnostics/".Length..];
        var fileName = Path.GetFileName(tail);
        var ext = Path.GetExtension(tail);
        // Only top-level JSON under diagnostics is 0; nested JSON falls through to the checks
        // below.
        if (!tail.Contains('/') && ext.Equals(".json", StringComparison.OrdinalIgnoreCase))
        {
            return 0;
        }

        // The checks run in order, so a posedump .log is 9 and crash/dorvivia.log is 1.
        if (tail.StartsWith("logs/posedump/", StringComparison.OrdinalIgnoreCase))
        {
            return 9;
        }

        if (fileName.Equals("dorvivia.log", StringComparison.OrdinalIgnoreCase)
            || fileName.Equals("monado.log", StringComparison.OrdinalIgnoreCase))
        {
            return 1;
        }

        if (fileName.Equals("link.log", StringComparison.OrdinalIgnoreCase))
        {
            return 2;
        }

        if (tail.StartsWith("logs/unity/", StringComparison.OrdinalIgnoreCase))
        {
            return 3;
        }

        if (fileName.Equals("webxr-console.log", StringComparison.OrdinalIgnoreCase))
        {
            return 4;
        }

        if (fileName.Equals("dorvivia.prev.log", StringComparison.OrdinalIgnoreCase))
        {
            return 5;
        }

        if (fileName.StartsWith("update-", StringComparison.OrdinalIgnoreCase)
            || fileName.StartsWith("firmware-", StringComparison.OrdinalIgnoreCase))
        {
            return 6;
        }

        if (tail.StartsWith("crash/", StringComparison.OrdinalIgnoreCase))
        {
            return 7;
        }

        // A file with no extension is also 9, since the empty extension is not in the text set.
        if (!s_textExtensions.Contains(ext) && !ext.Equals(".json", StringComparison.OrdinalIgnoreCase))
        {
            return 9;
        }

        return 8;
    }

    public sealed record Result(string Path, long Bytes,
        IReadOnlyList<string> Truncated, IReadOnlyList<string> Dropped);

    /// <summary>
    /// Each pass rewrites the whole zip and measures the compressed size, upload.json included.
    /// Every pass either returns, halves the cap or removes an entry, so the loop ends. The result
    /// can exceed the budget when only rank -1 entries remain.
    /// </summary>
    public static Result Build(string packageZip, string target, long budget)
    {
        var items = Read(packageZip);

        var dropped = new List<string>();
        var cap = FirstCap;
        while (true)
        {
            var truncated = Write(items, target, cap, budget, dropped);
            var size = new FileInfo(target).Length;
            if (size <= budget)
            {
                return new Result(target, size, truncated, dropped);
            }

            // Pose dumps and binary files go first, largest first; only then is the cap halved, and once it is at
            // the floor the highest-ranked entry goes.
            var item = items.Where(i => i.Rank >= 9).OrderByDescending(i => i.Data.Length).FirstOrDefault();
            // Rank 9 entries go while the cap is still at its full 2 MiB.
            if (item is null && cap > LastCap)
            {
                cap = Math.Max(LastCap, cap / 2);
                continue;
            }

            if (item is null)
            {
                // Rank >= 0 keeps the report and attachments; the highest rank goes first, then
                // the largest.
                item = items.Where(i => i.Rank >= 0).OrderByDescending(i => i.Rank)
                    .ThenByDescending(i => i.Data.Length).FirstOrDefault();
            }

            if (item is null)
            {
                return new Result(target, size, truncated, dropped);
            }

            items.Remove(item);
            dropped.Add(item.Name);
        }
    }

    static List<Item> Read(string packageZip)
    {
        var items = new List<Item>();
        using var zip = ZipFile.OpenRead(packageZip);
        foreach (var e in zip.Entries)
        {
            if (e.FullName.EndsWith('/'))
            {
                continue;
            }

            var rank = Rank(e.FullName);

            // Ranks -1 and 0 are never cut. A rank 9 entry is cut only if it has a text extension.
            var truncatable = rank >= 1 && s_textExtensions.Contains(Path.GetExtension(e.Name));
            using var s = e.Open();
            // Text entries are read as a tail, so they hold at most FirstCap bytes in memory; all
            // other entries are read whole.
            var data = truncatable ? Tail(s, FirstCap) : ReadAll(s);
            items.Add(new Item(e.FullName, data, e.Length, truncatable, rank));
        }

        return items;
    }

    static List<string> Write(List<Item> items, string target, int cap, long budget, List<string> dropped)
    {
        var truncated = new List<string>();
        // Create mode fails on an existing file, and every pass writes the target anew.
        if (File.Exists(target))
        {
            File.Delete(target);
        }

        using (var zip = ZipFile.Open(target, ZipArchiveMode.Create))
        {
            foreach (var item in items)
            {
                var data = item.Data;
                // Total is checked rather than Data.Length, so an entry already cut on read still
                // gets the notice at the first cap.
                if (item.Truncatable && item.Total > cap)
                {
                    data = TruncatedTail(item.Data, cap, item.Total);
                    truncated.Add(item.Name);
                }

                using var s = zip.CreateEntry(item.Name, CompressionLevel.Optimal).Open();
                s.Write(data);
            }

            using var meta = zip.CreateEntry("upload.json", CompressionLevel.Optimal).Open();
            // The dropped list is shared across passes, so it names drops from every earlier pass.
            JsonSerializer.Serialize(meta, new { budget, cap, truncated, dropped });
        }

        return truncated;
    }

    /// <summary>Cut the head off, landing it on a line start so the notice meets a whole first line.</summary>
    internal static byte[] TruncatedTail(byte[] tail, int cap, long total)
    {
        // Example: a 10-byte tail with cap 4 gives off 6. A newline at 7 moves off to 8, keeping 2
        // bytes.
        var off = Math.Max(0, tail.Length - cap);
        if (off > 0 || total > tail.Length)
        {
            // Data that was already cut on read, with off still 0, also loses its partial first
            // line.
            var cut = Array.IndexOf(tail, (byte)'\n', off);
            // Only advance when there is content after the newline.
            if (cut >= 0 && cut + 1 < tail.Length)
            {
                off = cut + 1;
            }
        }

        var kept = tail.Length - off;
        // The notice adds bytes beyond cap and reports the original total.
        var note = Encoding.UTF8.GetBytes($"[feedback upload: truncated, kept the last {kept} of {total} bytes]\n");
        var result = new byte[note.Length + kept];
        note.CopyTo(result, 0);
        Array.Copy(tail, off, result, note.Length, kept);
        return result;
    }

    static byte[] ReadAll(Stream s)
    {
        using var ms = new MemoryStream();
        s.CopyTo(ms);
        return ms.ToArray();
    }

    /// <summary>
    ///     The last <paramref name="cap" /> bytes of the stream, in order, kept in a cap-byte ring buffer whose position
    ///     follows the read position.
    /// </summary>
    internal static byte[] Tail(Stream s, int cap)
    {
        var window = new byte[cap];
        var buf = new byte[81920];
        long n = 0;
        int r;
        while ((r = s.Read(buf, 0, buf.Length)) > 0)
        {
            // When one read returns more than cap bytes, only its last cap bytes can survive.
            var skip = Math.Max(0, r - cap);
            for (var i = skip; i < r;)
            {
                // The ring slot is the absolute stream offset mod cap.
                var from = (int)((n + i) % cap);
                var len = Math.Min(r - i, cap - from);
                Array.Copy(buf, i, window, from, len);
                i += len;
            }

            n += r;
        }

        var kept = (int)Math.Min(n, cap);
        var res = new byte[kept];
        // Example: with cap 4 and n 6, start is 2, so window[2..3] is copied first and then
        // window[0..1].
        var start = (int)((n - kept) % cap);
        var first = Math.Min(kept, cap - start);
        Array.Copy(window, start, res, 0, first);
        Array.Copy(window, 0, res, first, kept - first);
        return res;
    }

    /// <summary>
    ///     One zip entry. <paramref name="Data" /> is the entry's tail at <see cref="FirstCap" /> when it is
    ///     <paramref name="Truncatable" />, and the whole entry otherwise; <paramref name="Total" /> is the original size.
    ///     <paramref name="Rank" /> is <see cref="Rank" />'s.
    /// </summary>
    sealed record Item(string Name, byte[] Data, long Total, bool Truncatable, int Rank);
}
