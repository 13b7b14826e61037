using Link.Core.Analysis;

namespace Link.Core.Bundle;

/// <summary>
/// Paket oluşturmanın sonucu: klasör, zip yolu ve boyutu, isteğe bağlı analiz.
/// </summary>
public sealed record BundleResult(string Directory, string ZipPath, long ZipBytes,
                                  SessionAnalysis? Analysis = null);
