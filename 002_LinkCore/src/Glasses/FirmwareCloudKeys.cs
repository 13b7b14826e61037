using System.Reflection;
using System.Text;

namespace Link.Core.Glasses;

/// <summary>Firmware cloud AK/SK pair, with an optional separate pair for report calls.</summary>
/// <param name="Ak">Build-time credential.</param><param name="Sk">Build-time credential.</param>
public sealed record FirmwareCloudKeys(string Ak, string Sk, string? ReportAk = null, string? ReportSk = null) {
  public const string MetadataKey = "FirmwareCloud";
  /// <summary>(Ak, Sk) for report calls: the report pair when both halves are set, otherwise the main pair.</summary>
  public (string Ak, string Sk) Report => ReportAk is { Length: > 0 } r && ReportSk is { Length: > 0 } s ? (r, s) : (Ak, Sk);

  /// <summary>Token format: base64(UTF-8 "Ak\nSk[\nReportAk\nReportSk]"), each byte XORed with a
  /// fixed salt before encoding.</summary>
  public static string Encode(string ak, string sk, string? reportAk = null, string? reportSk = null) =>
    Convert.ToBase64String(Xor(Encoding.UTF8.GetBytes(string.Join('\n', reportAk is { Length: > 0 } && reportSk is { Length: > 0 }
      ? new[] { ak, sk, reportAk, reportSk } : new[] { ak, sk }))));
  public static FirmwareCloudKeys? Decode(string? token) {
    if (string.IsNullOrWhiteSpace(token)) return null;
    try {
      var parts = Encoding.UTF8.GetString(Xor(Convert.FromBase64String(token.Trim()))).Split('\n');
      // Rejects empty fields, so a token from Encode with an empty ak or sk will not decode.
      if (parts.Any(p => p.Length == 0)) return null;
      // Any line count other than 2 or 4 means the token is malformed.
      return parts.Length switch { 2 => new(parts[0], parts[1]), 4 => new(parts[0], parts[1], parts[2], parts[3]), _ => null };
    } catch (FormatException) { return null; }
  }
  /// <summary>Read the injected token, falling back to process env (set by verification scripts).</summary>
  public static FirmwareCloudKeys? Load() {
    // The assembly metadata token takes precedence; the environment is used only when it is absent
    // or fails to decode.
    if (Decode(typeof(FirmwareCloudKeys).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
          .FirstOrDefault(a => a.Key == MetadataKey)?.Value) is { } key) return key;
    var ak = Environment.GetEnvironmentVariable("DORVIVIA_FW_AK"); var sk = Environment.GetEnvironmentVariable("DORVIVIA_FW_SK");
    // Report variables are passed through even when empty; Report then falls back to the main
    // pair.
    return !string.IsNullOrEmpty(ak) && !string.IsNullOrEmpty(sk)
      ? new(ak, sk, Environment.GetEnvironmentVariable("DORVIVIA_FW_REPORT_AK"), Environment.GetEnvironmentVariable("DORVIVIA_FW_REPORT_SK"))
      : null;
  }
  private static readonly byte[] s_salt = Encoding.UTF8.GetBytes("SALT_PLACEHOLDER");
  private static byte[] Xor(byte[] data) {
    var result = new byte[data.Length];
    // The salt repeats cyclically, so applying Xor twice restores the input; Encode and Decode
    // rely on this.
    for (var i = 0; i < data.Length; i++) result[i] = (byte)(data[i] ^ s_salt[i % s_salt.Length]);
    return result;
  }
}
