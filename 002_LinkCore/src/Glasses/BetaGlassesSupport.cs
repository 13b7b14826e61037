namespace Link.Core.Glasses;
/// <summary>
/// The vendor-verified stereo modes. Nothing else is beta-normal: switching can blank the display for
/// several seconds, or for longer when recovery needs two device resets.
/// </summary>
public static class BetaGlassesSupport {
  /// <summary>Luma Ultra only. A line decision, not a statement about whether the hardware works.</summary>
  public const bool LumaUltraOnly = true;
  /// <summary>Convenience for callers that only hold a PID; applies <see cref="LumaUltraOnly"/>.</summary>
  public static bool Allows(int pid) => Allows(pid, lumaOnly: LumaUltraOnly);
  /// <param name="lumaOnly">False accepts every PID; true accepts only the verified PIDs.</param>
  public static bool Allows(int pid, bool lumaOnly) =>
    !lumaOnly || pid is 0x1100 or 0x1101 or 0x1103 or 0x1104;
}
