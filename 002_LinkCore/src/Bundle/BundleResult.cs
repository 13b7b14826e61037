using Link.Core.Analysis;

namespace Link.Core.Bundle;

/// <summary>
/// The result of building a bundle: folder, zip path and size, optional analysis.
/// </summary>
public sealed record BundleResult(string Directory, string ZipPath, long ZipBytes,
                                  SessionAnalysis? Analysis = null);
