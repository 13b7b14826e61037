using Link.Core.Benchmark;

namespace Link.Core;

/// <summary>
/// The user's settings as the library reads them. The caller loads and saves them; SettingChanges
/// reads the whitelisted ones by name, so those keep their names and stay bool, int or string.
/// </summary>
public sealed class LinkSettings
{
    public string? InstallId { get; set; }
    public int? ConsentVersion { get; set; }
    public DateTime? ConsentAcceptedUtc { get; set; }

    /// <summary>The loopback port the Device Benchmark takes commands on.</summary>
    public int BenchmarkPort { get; set; } = 7777;
    /// <summary>Old single-benchmark settings, cleared by TestApps.MigrateSettings.</summary>
    public string? BenchmarkExePath { get; set; }
    public string? BenchmarkSource { get; set; }
    /// <summary>Location override per official app id.</summary>
    public Dictionary<string, string> ProgramPaths { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>User-registered test programs.</summary>
    public List<UserTestApp> TestApps { get; set; } = new();

    public string? WebXrEnginePath { get; set; }
    /// <summary>A WebXrEngineSource name; blank or unknown picks the first engine that exists.</summary>
    public string? WebXrEngineSource { get; set; }

    public string Language { get; set; } = "en";
    public string ThemeMode { get; set; } = "system";
    public bool Glass { get; set; } = true;
    public bool BackgroundAnimation { get; set; } = true;
    public bool WebXrTabs { get; set; }
    public bool DeveloperMode { get; set; }
    public bool ExperimentalFeatures { get; set; }
    public bool RecordMicrophone { get; set; }
    public bool RecordPcSound { get; set; }
    public bool UseCamera { get; set; }
    public int GlassesViewScale { get; set; } = 100;
    /// <summary>A LogExportRange key.</summary>
    public string? LogExportRange { get; set; }
    /// <summary>The plan kind the sessions page opens with, lower-case.</summary>
    public string DefaultPlan { get; set; } = "standard";
}
