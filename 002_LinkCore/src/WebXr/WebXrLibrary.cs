using System.Text.Json;
using Link.Core.Localization;

namespace Link.Core.WebXr;

/// <summary>
/// The pages Link exposes to the engine: the bundled samples plus anything the user imports.
/// A page is just a directory containing an entry <c>.html</c>.
/// </summary>
public sealed class WebXrLibrary
{
    /// <summary>The samples that ship with Link: <c>webxr-host\samples\</c> in the install.</summary>
    public static string SamplesDir
        => Path.Combine(AppContext.BaseDirectory, "webxr-host", "samples");

    public IReadOnlyList<WebXrContent> Samples()
    {
        var list = new List<WebXrContent>();
        if (!Directory.Exists(SamplesDir)) return list;

        // Sorted by folder name so samples always appear in a stable order. Folders without any
        // .html are left out.
        foreach (var dir in Directory.GetDirectories(SamplesDir).OrderBy(d => d, StringComparer.OrdinalIgnoreCase))
        {
            var entry = FindEntry(dir);
            if (entry is null) continue;

            list.Add(new WebXrContent
            {
                Id = "sample:" + Path.GetFileName(dir),
                Title = Path.GetFileName(dir),
                Source = WebXrContentSource.Sample,
                EntryFile = entry,
            });
        }
        return list;
    }

    public IReadOnlyList<WebXrContent> Imported()
    {
        var list = new List<WebXrContent>();
        var root = LinkPaths.WebXrContentDir;
        if (!Directory.Exists(root)) return list;

        foreach (var dir in Directory.GetDirectories(root))
        {
            var c = ReadImported(dir);
            if (c is not null) list.Add(c);
        }
        // Newest import first. Entries with no timestamp sort last.
        return list.OrderByDescending(c => c.ImportedUtc ?? DateTime.MinValue).ToList();
    }

    /// <summary>
    /// Samples always come before imports in the combined list.
    /// </summary>
    public IReadOnlyList<WebXrContent> All() => [.. Samples(), .. Imported()];

    /// <summary>
    /// Copies an HTML file, or a folder containing one, into the content library.
    /// Files are copied, not moved — the source folder belongs to the user.
    /// </summary>
    public WebXrContent Import(string path, string? title = null)
    {
        // The timestamp to the millisecond is the folder name and, with the "import:" prefix, the
        // id, e.g. "20240101-120000-123". Two imports in the same millisecond share a folder.
        var id = DateTime.Now.ToString("yyyyMMdd-HHmmss-fff");
        var dest = Path.Combine(LinkPaths.WebXrContentDir, id);
        Directory.CreateDirectory(dest);

        string entry;
        if (Directory.Exists(path))
        {
            CopyDir(path, dest);
            // The copy has already been made by now, so a folder with no HTML has it deleted
            // before the exception.
            if (FindEntry(dest) is not { } found) { Directory.Delete(dest, recursive: true); throw new FileNotFoundException(L.T("core.webxr.noHtmlInFolder")); }
            entry = found;
            title ??= new DirectoryInfo(path).Name;
        }
        else if (File.Exists(path) && path.EndsWith(".html", StringComparison.OrdinalIgnoreCase))
        {
            var name = Path.GetFileName(path);
            entry = Path.Combine(dest, name);
            // Only the single file is copied, so anything it references beside it is not brought
            // along.
            File.Copy(path, entry, overwrite: true);
            title ??= Path.GetFileNameWithoutExtension(path);
        }
        else
        {
            Directory.Delete(dest);
            throw new ArgumentException(L.T("core.webxr.htmlOnly"), nameof(path));
        }

        // The entry is stored relative to the import folder, so the library still resolves it if
        // the folder is moved.
        var meta = new Meta(title, Path.GetRelativePath(dest, entry), path, DateTime.UtcNow, null);
        File.WriteAllText(Path.Combine(dest, "meta.json"), JsonSerializer.Serialize(meta, new JsonSerializerOptions { WriteIndented = true }));
        // Read back through the same path as listing, so the returned item matches what Imported()
        // will later show.
        return ReadImported(dest)!;
    }

    public void Remove(string id)
    {
        // Only ids with the "import:" prefix map to a folder. Anything else is ignored instead of
        // throwing.
        if (!id.StartsWith("import:", StringComparison.Ordinal)) return; // samples are not removable
        var dir = Path.Combine(LinkPaths.WebXrContentDir, id["import:".Length..]);
        if (Directory.Exists(dir)) Directory.Delete(dir, recursive: true);
    }

    private static WebXrContent? ReadImported(string dir)
    {
        try
        {
            var metaPath = Path.Combine(dir, "meta.json");
            string title = Path.GetFileName(dir);
            string? entry = null;
            string? desc = null;
            // Without meta.json, the folder's creation time stands in for the import time.
            DateTime? imported = Directory.GetCreationTimeUtc(dir);

            if (File.Exists(metaPath))
            {
                Meta? m = null;
                try { m = JsonSerializer.Deserialize<Meta>(File.ReadAllText(metaPath)); } catch (JsonException) { }
                if (m is not null)
                {
                    title = m.Title;
                    desc = m.Description;
                    imported = m.ImportedUtc;
                    entry = Path.Combine(dir, m.Entry);
                }
            }
            // A meta.json that is malformed or has no usable content falls back to searching the folder for an entry.
            entry ??= FindEntry(dir);
            if (entry is null) return null;

            return new WebXrContent
            {
                Id = "import:" + Path.GetFileName(dir),
                Title = title,
                Source = WebXrContentSource.Imported,
                EntryFile = entry,
                Description = desc,
                ImportedUtc = imported,
            };
        }
        catch { return null; }
    }

    private static string? FindEntry(string dir)
    {
        // index.html at the top level wins. Otherwise the alphabetically first .html anywhere
        // below is used.
        var index = Path.Combine(dir, "index.html");
        if (File.Exists(index)) return index;
        return Directory.EnumerateFiles(dir, "*.html", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.OrdinalIgnoreCase).FirstOrDefault();
    }

    private static void CopyDir(string src, string dest)
    {
        Directory.CreateDirectory(dest);
        foreach (var d in Directory.GetDirectories(src, "*", SearchOption.AllDirectories))
            Directory.CreateDirectory(d.Replace(src, dest));
        foreach (var f in Directory.GetFiles(src, "*", SearchOption.AllDirectories))
            File.Copy(f, f.Replace(src, dest), overwrite: true);
    }

    private sealed record Meta(string Title, string Entry, string SourcePath, DateTime ImportedUtc, string? Description);
}
