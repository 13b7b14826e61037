namespace Link.Core.Updates;

/// <summary>One downloadable package of a manifest: its URL, size and SHA-256, and for a patch the version it applies to.</summary>
public sealed record UpdatePackage(string Url, long Size, string Sha256, string? From);
