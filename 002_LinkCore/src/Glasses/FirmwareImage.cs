namespace Link.Core.Glasses;

/// <summary>
/// One file chosen for an update, with its kind and version.
/// </summary>
public sealed record FirmwareImage(string Path, FirmwareImageKind Kind, string Version)
{
    /// <summary>
    /// File name only, without the directory part of Path.
    /// </summary>
    public string Name => System.IO.Path.GetFileName(Path);
}
