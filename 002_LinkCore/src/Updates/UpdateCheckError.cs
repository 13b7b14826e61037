using System.Globalization;
using System.Text.Json;

namespace Link.Core.Updates;

/// <summary>Why an update check failed, as a stable code a client can branch on.</summary>
public static class UpdateCheckError
{
    /// <summary>"signature_invalid", "http_404", "network", "bad_manifest" or "other".
    /// Never carries machine, key or account details.</summary>
    public static string Code(Exception e) => e switch
    {
        AggregateException { InnerException: { } inner } => Code(inner),
        UpdateIntegrityException => "signature_invalid",
        FormatException or JsonException => "bad_manifest",
        HttpRequestException { StatusCode: { } code } => "http_" + ((int)code).ToString(CultureInfo.InvariantCulture),
        HttpRequestException or IOException or TimeoutException or TaskCanceledException
            or System.Net.Sockets.SocketException => "network",
        _ => "other",
    };
}
