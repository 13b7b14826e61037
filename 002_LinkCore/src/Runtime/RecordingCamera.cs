namespace Link.Core.Runtime;

/// <summary>The recorder's camera state as the runtime writes it (raw 0..3); any other value reads as Unknown.</summary>
public enum RecordingCamera { Off = 0, Starting = 1, On = 2, Failed = 3, Unknown = 4 }
