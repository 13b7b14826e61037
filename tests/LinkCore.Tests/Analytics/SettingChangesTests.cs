/*
 * Tests SettingChanges. Snapshot reads the whitelisted LinkSettings values as name and string
 * pairs, and Diff reports only the ones that differ, in normalized form. Dark becomes dark and the
 * week export range becomes last_7d. InstallId is not whitelisted and never appears.
 */
using Link.Core;
using Link.Core.Analytics;
using Link.Core.Bundle;
using Xunit;

namespace LinkCore.Tests.Analytics;

public sealed class SettingChangesTests
{
    [Fact]
    public void ReportsOnlyTheWhitelistedSettingsThatChanged()
    {
        var settings = new LinkSettings();
        var before = SettingChanges.Snapshot(settings);
        settings.ThemeMode = "Dark";
        settings.GlassesViewScale = 125;
        settings.LogExportRange = LogExportRange.Week.Key;
        settings.InstallId = "not whitelisted";

        var changes = SettingChanges.Diff(before, SettingChanges.Snapshot(settings));

        Assert.Equal([("theme_mode", "dark"), ("glasses_view_scale", "125"), ("log_export_range", "last_7d")], changes);
        // Every whitelisted name is a LinkSettings property: none reads as the "other" an absent one gives.
        Assert.DoesNotContain("other", before.Values);
        // A fresh LinkSettings starts with the session export range.
        Assert.Equal("session", before["log_export_range"]);
    }
}
