namespace Link.Core.Logs;

/// <summary>What a log line is, as <see cref="LogLines.Classify"/> sorts it.</summary>
public enum LogLineKind { Normal, Noise, Signal, Warn, Error }

/// <summary>One kind of change in the glasses SDK's client list.</summary>
public enum XrClientChange { Connected, Disconnected, SessionStarted, SessionStopped, SessionFailed, GpuUnsupported }
