using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Versioning;
using System.Threading;
using Link.Core.Updates;

namespace Link.Core.Plugins;

public sealed record BrowserInfo(BrowserKind Kind, string Exe, string UserDataDir, string Scheme);

public sealed record BrowserPluginState(bool DeveloperMode, PluginLoad Load,
    IReadOnlyList<string> OtherCopies, bool Readable, string? RunningVersion = null);

/// <summary>WebXR-plugin lifecycle state and pure decisions. <see cref="Generation"/> moves
/// whenever a plugin may have been downloaded or removed under it.</summary>
[SupportedOSPlatform("windows")]
public static class WebspaceUpdates
{
    /// <summary>
    /// This counter is read with Volatile and raised with Interlocked, so any thread can call Touch
    /// without a lock.
    /// </summary>
    private static int _generation;
    public static int Generation => Volatile.Read(ref _generation);
    public static void Touch() => Interlocked.Increment(ref _generation);

    /// <summary>
    /// The installed and bundled versions go in as a pair of candidates, and versionOf reads the
    /// version of each one.
    /// </summary>
    public static ComponentDecision Decide(UpdateManifest? manifest, string? installed,
        string? bundled, Func<string, string?> versionOf)
        => ComponentUpdates.Decide(manifest, [installed, bundled], versionOf);

    public static string FileNameFor(string version) => $"dorvivia-webxr-browser-plugin-v{version}.zip";

    /// <summary>
    /// Keeps the bundled plugin, plus ONLY the downloaded zip <paramref name="keep"/> names.
    /// Which one that is stays the caller's business: the workspace first has to confirm the
    /// file actually loads, and deleting the previous plugin any earlier could leave the next
    /// start with nothing.
    /// </summary>
    public static bool KeepOnly(string dir, string keep)
    {
        bool removed = ComponentUpdates.KeepOnly(dir, keep, []);
        if (removed) Touch();
        return removed;
    }

    /// <summary>
    /// Removes downloaded plugins no newer than <paramref name="bundled"/>, and those whose
    /// version cannot be read.
    /// </summary>
    public static int RemoveNotNewerThan(string dir, string? bundled)
    {
        // With no bundled version there is nothing to compare against, so every downloaded copy is
        // kept.
        if (bundled is null || !Directory.Exists(dir)) return 0;
        int removed = 0;
        foreach (string zip in Directory.EnumerateFiles(dir, WebspacePlugin.PackagePrefix + "*.zip"))
        {
            var pkg = WebspacePlugin.ReadPackage(zip);
            // A package whose version cannot be read counts as removable, the same as one whose
            // version is equal to or older than the bundled build.
            if (pkg?.Version is not string v || LiquidComponent.Compare("webspace", v, bundled) <= 0)
            {
                // A file that is locked or in use stays where it is and is not counted, so a later
                // pass can try to remove it again.
                try { File.Delete(zip); removed++; } catch { /* still contending */ }
            }
        }
        // The generation moves only when a file was really deleted, so readers of Generation see a
        // change only when the set of plugins changed.
        if (removed > 0) Touch();
        return removed;
    }
}
