namespace Link.Core.Updates;

/// <summary>decision for one component (liquid engine / quest library)</summary>
/// <param name="Verdict">what to do</param>
/// <param name="Package">single redistributable package (only with download)</param>
/// <param name="Unmet">missing sibling components (only with NeedsOther)</param>
public sealed record ComponentDecision(
    ComponentVerdict Verdict,
    UpdatePackage? Package,
    IReadOnlyList<(string Component, string Version)> Unmet);

/// <summary>update flow logic for the two single-file components.
/// not store-mediated: the manifest is the only authority, and Verify
/// (size+sha256) is mandatory before the file goes live</summary>
public static class ComponentUpdates
{
    /// <summary>manifest package key (the per-component package)</summary>
    public const string PackageKey = "all";

    /// <summary>decide one component from its manifest.
    /// have = every version the component already resolves from; the manifest
    /// supersedes when the watched one is at least as new as anything we hold.
    /// versions the component rejects (pre-2.0, hash mismatch) simply don't
    /// count — we want the watched release then, and it hash-matches.
    /// NeedsOther stays purely the compatibility system: the liquid engine
    /// depends on the library (its strict find + stock fallback), but the
    /// library needs nothing of the engine</summary>
    public static ComponentDecision Decide(UpdateManifest manifest,
                                           IEnumerable<string> have,
                                           Func<string, string?> versionOf)
    {
        foreach (string heldVersion in have)
        {
            // Compare at or below zero means the manifest version is no newer than one already
            // held, so nothing is fetched; null entries in have are skipped.
            if (heldVersion is not null &&
                LiquidComponent.Compare(manifest.Component, manifest.Version,
                                        heldVersion) <= 0)
            {
                return new(ComponentVerdict.None, null, Array.Empty<(string, string)>());
            }
        }
        // A manifest without the "all" package, or with a null entry for it, yields None rather
        // than a download.
        if (!manifest.Packages.TryGetValue(PackageKey, out UpdatePackage? package) || package is null)
        {
            return new(ComponentVerdict.None, null, Array.Empty<(string, string)>());
        }
        // Sibling requirements are checked only after the version test, so an up-to-date component
        // never reports NeedsOther.
        IReadOnlyList<(string Component, string Version)> unmet = manifest.Unmet(versionOf);
        if (unmet.Count > 0)
        {
            return new(ComponentVerdict.NeedsOther, null, unmet);
        }
        return new(ComponentVerdict.Download, package, Array.Empty<(string, string)>());
    }

    /// <summary>maintenance: after applying `keep`, delete every other loose
    /// component file in the health dir. we never delete what the user or a
    /// mod set deliberately — the explicit extension filter makes only our own
    /// loadable components eligible, and a mod's own ".dll" can't match. This
    /// covers both retirement (a file already deprecated by a prior release) and
    /// our own leftover download .partial/.tmp</summary>
    /// <param name="dir">the health dir</param>
    /// <param name="keep">the file to keep (null keeps nothing)</param>
    /// <param name="extensions">only files ending in one of these are candidates
    /// (pass the component's actual file full-names, e.g. "liquid.dll" /
    /// "LinkQuest.dll" — never a substring like "dll", which would sweep up
    /// unrelated DLLs an app keeps in a shared kit dir)</param>
    /// <returns>true if anything was removed</returns>
    public static bool KeepOnly(string dir, string? keep, params string[] extensions)
    {
        // A missing folder removes nothing and is not an error.
        if (!Directory.Exists(dir))
        {
            return false;
        }
        bool removed = false;
        foreach (string path in Directory.EnumerateFiles(dir))
        {
            string name = Path.GetFileName(path);
            // The kept file's own in-progress ".partial" is spared too, so a download still being
            // written for it is not removed.
            if (keep is not null &&
                (name.Equals(keep, StringComparison.OrdinalIgnoreCase) ||
                 name.Equals(keep + ".partial", StringComparison.OrdinalIgnoreCase)))
            {
                continue;
            }
            // the name minus any download-partial suffix — that part is generated
            // (whatever sits before it is the real loadable name), so a "…dll" or
            // "…dll.partial" is a candidate but a README/backup/other file is not
            string bare = name.EndsWith(".partial", StringComparison.OrdinalIgnoreCase)
                ? name[..^".partial".Length] : name;
            // An empty extension list applies no filter, so every file except the kept one is
            // deleted.
            if (extensions.Length > 0 && !extensions.Any(e =>
                    bare.EndsWith(e, StringComparison.OrdinalIgnoreCase)))
            {
                continue;
            }
            // a retired or partial file may be locked (loaded, or another process
            // mid-download) — skip it rather than fail the update
            try { File.Delete(path); removed = true; } catch { }
        }
        return removed;
    }
}
