namespace Link.Core.Runtime;

/// <summary>Who made an OpenXR runtime, as <see cref="RuntimeIdentity.Identify"/> classifies it.</summary>
public enum RuntimeVendor { Unknown, Dorvivia, Meta, SteamVR, WindowsMixedReality, Varjo, Pico, Monado }
