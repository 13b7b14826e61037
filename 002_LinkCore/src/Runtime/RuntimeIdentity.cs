/*
 * Classifies the active OpenXR runtime from its manifest and reads the version text the runtime
 * ships. IsDorvivia checks the manifest's own marker, then the library file name, then a
 * VERSION.txt beside the manifest or the library. Identify falls back to substring matches on the
 * manifest's name and paths. ParseVersion pulls a version token from that file, and CommitCount
 * and SortableVersion split a git-describe string into release numbers and commits past the tag.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using Link.Core.Localization;

namespace Link.Core.Runtime;

/// <summary>Classifies the active OpenXR runtime and reads its version.</summary>
public static class RuntimeIdentity
{
    private static readonly Regex s_versionLine = new(@"version:\s*(\S+)", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// Matches an optional "v", three release numbers and an optional
    /// "-&lt;commits&gt;-g&lt;hash&gt;"; it is anchored only at the start, so trailing text is
    /// ignored.
    /// </summary>
    private static readonly Regex s_gitDescribe = new(@"^v?(\d+)\.(\d+)\.(\d+)(?:-(\d+)-g([0-9a-f]+))?", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    public static bool IsDorvivia(OpenXrManifest manifest)
    {
        if (manifest.Dorvivia is not null)
        {
            return true;
        }
        // Compared in lower case; a missing library path gives an empty name, which matches
        // neither test.
        var file = Path.GetFileName(manifest.LibraryPath ?? "").ToLowerInvariant();
        if (file is "openxr_monado.dll" || file.StartsWith("openxr_dorvivia"))
        {
            return true;
        }
        // The last and most costly check, because it touches the file system.
        var version = ReadVersionFile(manifest);
        return version is not null && version.Contains("DORVIVIA", StringComparison.OrdinalIgnoreCase);
    }

    public static RuntimeVendor Identify(OpenXrManifest? manifest, string? manifestPath)
    {
        if (manifest is not null && IsDorvivia(manifest))
        {
            return RuntimeVendor.Dorvivia;
        }
        // Null parts join as empty strings. The first matching test wins, so the order of tests
        // sets precedence when a hint holds words for several vendors.
        var hint = (manifest?.Name + " " + manifest?.LibraryPath + " " + manifestPath).ToLowerInvariant();
        if (hint.Contains("oculus") || hint.Contains("meta"))
        {
            return RuntimeVendor.Meta;
        }
        if (hint.Contains("steamvr") || hint.Contains("steam"))
        {
            return RuntimeVendor.SteamVR;
        }
        if (hint.Contains("mixedreality") || hint.Contains("mixed reality") || hint.Contains("holographic"))
        {
            return RuntimeVendor.WindowsMixedReality;
        }
        if (hint.Contains("varjo"))
        {
            return RuntimeVendor.Varjo;
        }
        if (hint.Contains("pico"))
        {
            return RuntimeVendor.Pico;
        }
        if (hint.Contains("monado"))
        {
            return RuntimeVendor.Monado;
        }
        return RuntimeVendor.Unknown;
    }

    public static string VendorDisplayName(RuntimeVendor vendor, OpenXrManifest? manifest)
    {
        return vendor switch
        {
            RuntimeVendor.Dorvivia => "DORVIVIA Liquid",
            RuntimeVendor.Meta => "Meta Quest Link",
            RuntimeVendor.SteamVR => "SteamVR",
            RuntimeVendor.WindowsMixedReality => "Windows Mixed Reality",
            RuntimeVendor.Varjo => "Varjo",
            RuntimeVendor.Pico => "PICO",
            RuntimeVendor.Monado => "Monado",
            _ => manifest?.Name ?? L.T("core.runtime.unknown")
        };
    }

    /// <summary>DORVIVIA's runtime ships a plain "VERSION.txt", either in the manifest's folder or
    /// next to its library.</summary>
    public static string? ReadVersionFile(OpenXrManifest manifest)
    {
        // The manifest's folder is tried before the library's folder; a file that exists but
        // cannot be read falls through to the next folder.
        string?[] directories = [manifest.Directory, Path.GetDirectoryName(manifest.LibraryPath ?? "")];
        foreach (var directory in directories)
        {
            if (string.IsNullOrEmpty(directory))
            {
                continue;
            }
            var file = Path.Combine(directory, "VERSION.txt");
            if (!File.Exists(file))
            {
                continue;
            }
            try
            {
                return File.ReadAllText(file);
            }
            catch
            {
            }
        }
        return null;
    }

    public static string? ParseVersion(string? versionFileText)
    {
        if (string.IsNullOrEmpty(versionFileText))
        {
            return null;
        }
        // Returns the first non-space run after the first "version:", e.g. "Version:
        // v5.3.7-3-g612fd6e" gives "v5.3.7-3-g612fd6e".
        var match = s_versionLine.Match(versionFileText);
        return match.Success ? match.Groups[1].Value : null;
    }

    /// <summary>"v5.3.7-3-g612fd6e" -> 3 commits past the release tag; a bare tag gives 0.</summary>
    public static int? CommitCount(string? gitDescribe)
    {
        if (string.IsNullOrEmpty(gitDescribe))
        {
            return null;
        }
        var match = s_gitDescribe.Match(gitDescribe);
        if (!match.Success)
        {
            return null;
        }
        // Group 4 is the commit count; "5.3.7-dirty" still matches the release part and gives 0.
        return match.Groups[4].Success ? int.Parse(match.Groups[4].Value) : 0;
    }

    /// <summary>Comparable key for judging one build against another.</summary>
    public static Version? SortableVersion(string? gitDescribe)
    {
        if (string.IsNullOrEmpty(gitDescribe))
        {
            return null;
        }
        var match = s_gitDescribe.Match(gitDescribe);
        if (!match.Success)
        {
            return null;
        }
        return new Version(
            int.Parse(match.Groups[1].Value),
            int.Parse(match.Groups[2].Value),
            int.Parse(match.Groups[3].Value),
            match.Groups[4].Success ? int.Parse(match.Groups[4].Value) : 0);
    }
}
