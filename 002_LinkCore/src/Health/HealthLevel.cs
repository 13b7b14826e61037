namespace Link.Core.Health;

/// <summary>How serious a health state is, ordered by severity.</summary>
public enum HealthLevel { Ok, Info, Warn, Error }

/// <summary>What may repair a health state: nothing, restarting the runtime, turning HAGS off, or the user.</summary>
public enum HealthRepair { None, RestartRuntime, TurnOffHags, User }
