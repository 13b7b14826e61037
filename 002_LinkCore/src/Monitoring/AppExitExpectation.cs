namespace Link.Core.Monitoring;

/// <summary>Why the watched app is expected to exit, which words its exit event; None reads the exit code.</summary>
public enum AppExitExpectation { None, Final, Switch, Abandon, Restart }
