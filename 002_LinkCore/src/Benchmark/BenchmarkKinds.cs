namespace Link.Core.Benchmark;

public enum TestAppKind { DeviceBenchmark, OpenXrApp }

/// <summary>Older summaries stored the number, so new kinds go at the end.</summary>
public enum TestPlanKind { Standard, Stability, Hotplug, Custom, Monitor }

public enum AppSwitchMode { Manual, Auto }

public enum SessionPhase { Launching, WaitingForBenchmark, Running, Quitting, Summary, Completed, Aborted, Failed }

/// <summary>Written lower-case into summary.json ("completed", "failed", "aborted").</summary>
public enum SessionOutcome { Completed, Failed, Aborted }

public enum PerfFlagKind { Fps, OnTime, M2p, Drops }

/// <summary>Where a program's exe was found.</summary>
public enum ProgramSource { Override, Bundled, Repository }
