namespace Link.Core.Runtime;

/// <summary>The view share's state as the native side writes it; Failed is the highest value, anything above reads as Unavailable.</summary>
public enum ViewShareState { Unavailable, Failed }

/// <summary>The view share mode the helper publishes as its intent.</summary>
public enum ViewShareMode { OptionalVideo }
