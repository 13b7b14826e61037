namespace Link.Core.Glasses;

/// <summary>Which part of the glasses a firmware image flashes: the main app, the DisplayPort bridge or the on-screen display.</summary>
public enum FirmwareImageKind { App, Dp, Osd }

/// <summary>How urgent a firmware update is.</summary>
public enum FirmwareUpdateLevel { None, Recommended, Required }

/// <summary>Where the firmware to flash comes from: a file the user picked, the images shipped with Link, or the firmware cloud.</summary>
public enum FirmwareSource { Local, Bundled, Cloud }

/// <summary>How a model tracks the head: 3DoF computed on the host, 3DoF from the glasses, or 6DoF with hands.</summary>
public enum GlassesTracking { Host3Dof, Native3Dof, SixDofHands }
