namespace Link.Core.Cloud;

/// <summary>Which cloud to talk to; China is the fallback.</summary>
public enum CloudRegion { China, Global }
