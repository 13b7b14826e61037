using System.Collections.Generic;
using System.Linq;
using Link.Core.Localization;

namespace Link.Core.Benchmark;

/// <summary>A test definition: the plan kind, duration, workload level, program
/// choice and app-switch settings a test run uses.</summary>
public sealed class TestPlan
{
    /// <summary>Factory plan presets.</summary>
    public static TestPlan Standard()
        => new() { Kind = TestPlanKind.Standard };

    /// <summary>
    /// Its program defaults to the Device Benchmark, like every other preset.
    /// </summary>
    public static TestPlan Stability()
        => new()
        {
            Kind = TestPlanKind.Stability,
            DurationMinutes = 30,
            MixedLevel = 40
        };

    /// <summary>
    /// Not included in Presets().
    /// </summary>
    public static TestPlan Hotplug()
        => new()
        {
            Kind = TestPlanKind.Hotplug,
            DurationMinutes = 10,
            MixedLevel = 20
        };

    /// <summary>
    /// DurationMinutes and MixedLevel keep their defaults of 30 and 40, but HasDuration and
    /// HasMixedLevel are false for Custom. The command list drives the run.
    /// </summary>
    public static TestPlan Custom()
        => new()
        {
            Kind = TestPlanKind.Custom,
            CustomCommands = { "mixed 40", "wait 120", "stop" }
        };

    /// <summary>
    /// Only Standard and Stability are offered. Hotplug and Custom are built separately.
    /// </summary>
    public static IReadOnlyList<TestPlan> Presets() => [Standard(), Stability()];

    /// <summary>Default program id: our DeviceBenchmark. Standard and Custom only
    /// make sense with it; Stability/Hot-plug may also run other test apps.</summary>
    public const string DeviceBenchmarkProgram = "device-benchmark";

    /// <summary>Standard / Custom are benchmark-only (their built-in program
    /// is <see cref="DeviceBenchmarkProgram"/>).</summary>
    public static bool RequiresBenchmark(TestPlanKind kind)
        => kind is TestPlanKind.Standard or TestPlanKind.Custom;

    /// <summary>True for plans that have exactly one valid program
    /// (Standard, Custom — benchmark-only).</summary>
    public bool RequiresBenchmarkProgram => RequiresBenchmark(Kind);

    public TestPlanKind Kind { get; init; }
    public string Name => NameOf(Kind);
    public string Description => DescriptionOf(Kind);

    /// <summary>Localized plan name for any kind.</summary>
    public static string NameOf(TestPlanKind kind) => kind switch
    {
        TestPlanKind.Standard  => L.T("session.plan.standard.name"),
        TestPlanKind.Stability => L.T("session.plan.stability.name"),
        TestPlanKind.Hotplug   => L.T("session.plan.hotplug.name"),
        TestPlanKind.Custom    => L.T("session.plan.custom.name"),
        TestPlanKind.Monitor   => L.T("session.plan.monitor.name"),
        _ => kind.ToString()
    };
    public static string DescriptionOf(TestPlanKind kind) => kind switch
    {
        TestPlanKind.Standard  => L.T("session.plan.standard.description"),
        TestPlanKind.Stability => L.T("session.plan.stability.description"),
        TestPlanKind.Hotplug   => L.T("session.plan.hotplug.description"),
        TestPlanKind.Custom    => L.T("session.plan.custom.description"),
        TestPlanKind.Monitor   => L.T("session.plan.monitor.description"),
        _ => ""
    };

    /// <summary>Which execution program runs this test. Defaults to DeviceBenchmark
    /// for every plan.</summary>
    public string ProgramId { get; set; } = DeviceBenchmarkProgram;
    /// <summary>
    /// Kept by the caller alongside ProgramId. It is used only in summaries when the program is not
    /// the benchmark.
    /// </summary>
    public string ProgramName { get; set; } = TestApps.BenchmarkName;

    /// <summary>True if THIS program is our own scoring build — the only program whose
    /// internal benchmark loop can score.</summary>
    public bool ProgramIsBenchmark => ProgramId == DeviceBenchmarkProgram;

    /// <summary>Test duration in minutes. 0 = until the app ends.</summary>
    public int DurationMinutes { get; set; } = 30;

    /// <summary>Mixed workload level (0–100) drives the benchmark loop. Default 40
    /// (Stability/Hot-plug); Custom is command-driven.</summary>
    public int MixedLevel { get; set; } = 40;

    // ---- Custom plan: command list ---------

    /// <summary>Ordered commands, one per line: mixed N / burn N / wait S /
    /// split N D [B] / quest N / stop.</summary>
    public List<string> CustomCommands { get; set; } = new();

    /// <summary>
    /// Standard and Custom ignore DurationMinutes, so Duration is null for them.
    /// </summary>
    public bool HasDuration => Kind is TestPlanKind.Stability or TestPlanKind.Hotplug;

    /// <summary>Only plans whose workload the benchmark loop runs use a level slider
    /// (Stability / Hot-plug), and only when our program is the runner.</summary>
    public bool HasMixedLevel => Kind is TestPlanKind.Stability or TestPlanKind.Hotplug
        && ProgramIsBenchmark;
    public bool HasCustomCommands => Kind == TestPlanKind.Custom;

    /// <summary>Hot-plug only: how apps are switched (<see cref="SwitchMode"/>);
    /// automatic switching runs <see cref="SwitchIntervalSeconds"/> apart.</summary>
    public bool HasSwitchMode => Kind == TestPlanKind.Hotplug;
    /// <summary>
    /// The mode counts only on Hot-plug. A stored Auto mode on any other plan reads as false.
    /// </summary>
    public bool AutoSwitch => HasSwitchMode && SwitchMode == AppSwitchMode.Auto;

    /// <summary>Crash-restart options apply to Stability / Hot-plug.</summary>
    public bool CanRestartOnCrash => Kind is TestPlanKind.Stability or TestPlanKind.Hotplug;

    /// <summary>Auto-switch interval bounds (seconds).</summary>
    public const int MinSwitchIntervalSeconds = 20;
    /// <summary>
    /// These bounds are not enforced by SwitchIntervalSeconds itself, so whoever sets the value
    /// must clamp it.
    /// </summary>
    public const int MaxSwitchIntervalSeconds = 1800;

    /// <summary>Hot-plug app-switch mode.</summary>
    public AppSwitchMode SwitchMode { get; set; }

    /// <summary>Restart the test app after it crashes.</summary>
    public bool RestartAppOnCrash { get; set; }

    /// <summary>Restart the runtime after it crashes.</summary>
    public bool RestartRuntimeOnCrash { get; set; }

    /// <summary>
    /// Null means no time limit. This covers Standard and Custom, and also a DurationMinutes of 0
    /// or less, which means the test runs until the app ends.
    /// </summary>
    public System.TimeSpan? Duration => HasDuration && DurationMinutes > 0
        ? System.TimeSpan.FromMinutes(DurationMinutes) : null;

    /// <summary>Hot-plug app-switch interval in seconds.</summary>
    public int SwitchIntervalSeconds { get; set; } = 60;

    /// <summary>The switch-cycle app list — a TestApp.Id sequence.</summary>
    public List<string> SwitchApps { get; set; } = new();

    /// <summary>One-line human description of the plan.</summary>
    public string Summary => Kind switch
    {
        TestPlanKind.Standard => L.T("session.plan.standard.summary"),
        TestPlanKind.Stability => ProgramIsBenchmark ? L.F("session.plan.stability.summary", MixedLevel, DurationText)
                                        : L.F("session.plan.stability.summaryApp", ProgramName, DurationText),
        TestPlanKind.Hotplug => AutoSwitch
            ? L.F("session.plan.hotplug.summaryAuto", SwitchIntervalSeconds, DurationText)
            : ProgramIsBenchmark
                ? L.F("session.plan.hotplug.summary", MixedLevel, DurationText)
                : L.F("session.plan.hotplug.summaryApp", ProgramName, DurationText),
        TestPlanKind.Custom => L.F("session.plan.custom.summary",
                      CustomCommands.Count(c => !string.IsNullOrWhiteSpace(c))),
        _ => Name
    };

    /// <summary>
    /// Any value of 0 or less shows as "until ended", which matches Duration.
    /// </summary>
    private string DurationText => DurationMinutes > 0
        ? L.F("session.plan.minutes", DurationMinutes) : L.T("session.plan.untilEnded");

    /// <summary>
    /// Both lists are copied, so editing the clone never changes the preset or the source plan.
    /// </summary>
    public TestPlan Clone() => new()
    {
        Kind = Kind,
        ProgramId = ProgramId,
        ProgramName = ProgramName,
        DurationMinutes = DurationMinutes,
        MixedLevel = MixedLevel,
        CustomCommands = new List<string>(CustomCommands),
        SwitchMode = SwitchMode,
        SwitchIntervalSeconds = SwitchIntervalSeconds,
        SwitchApps = new List<string>(SwitchApps),
        RestartAppOnCrash = RestartAppOnCrash,
        RestartRuntimeOnCrash = RestartRuntimeOnCrash
    };
}
