using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Link.Core.Cloud;
using Link.Core.Logs;

namespace Link.Core.Feedback;

/// <summary>
/// Delivers a feedback package to the account cloud's feedback route as a multipart form
/// carrying the reporter's email, the issue text and the zipped package.
/// </summary>
public sealed class CmsFeedbackTransport : IFeedbackTransport
{
    /// <summary>Connect timeout of the HTTP client: 10 seconds.</summary>
    public static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(10);

    /// <summary>Time limit for one whole submission: ninety seconds.</summary>
    public static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(90);

    /// <summary>
    /// Route appended to the chosen host; the source value is sent after it in the query string.
    /// </summary>
    public const string Path = "/api/v1/system/feedback";

    /// <summary>The source value for Windows.</summary>
    public const int WindowsSource = 2;

    /// <summary>The source value sent by default.</summary>
    public const int LiquidSource = 7;

    /// <summary>
    /// Used instead of the regional host whenever TestEnvironment is set, and the region lookup is
    /// then skipped.
    /// </summary>
    public static string TestHost => Environment.GetEnvironmentVariable("DORVIVIA_FEEDBACK_HOST") ?? "cloud-test.example"; // DORVIVIA_FEEDBACK_HOST: a local stand-in

    /// <summary>Sent when the report carries no address.</summary>
    public const string NoEmail = "liquid-no-email@mail.example";

    private readonly string _ak;
    private readonly RegionResolver _region;
    private readonly HttpClient _http;
    private readonly long _budget;
    private readonly Func<DateTime> _clock;

    /// <summary>
    /// True only while an environment variable names the test deployment. Defaults to false,
    /// so a build keeps going to production.
    /// </summary>
    public bool TestEnvironment { get; init; }

    /// <summary>The source value sent in the query string; defaults to <see cref="LiquidSource"/>.</summary>
    public int Source { get; init; } = LiquidSource;

    // The budget is measured on the uploaded zip.
    public CmsFeedbackTransport(
        string ak,
        RegionResolver region,
        HttpMessageHandler? handler = null,
        long? budget = null,
        Func<DateTime>? clock = null)
    {
        _ak = ak;
        _region = region;
        // Without an injected handler the client owns its SocketsHttpHandler; an injected handler
        // is left undisposed, so the caller keeps ownership of it.
        _http = handler == null
            ? new HttpClient(new SocketsHttpHandler { ConnectTimeout = ConnectTimeout })
            : new HttpClient(handler, disposeHandler: false);
        _http.Timeout = RequestTimeout;
        // With no budget given, the upload zip is held to the packager's 900 KiB ceiling.
        _budget = budget ?? FeedbackPackager.MaxUploadBytes;
        _clock = clock ?? (() => DateTime.UtcNow);
    }

    /// <summary>
    /// Reads the account key and attaches the test environment if asked for it. Returns
    /// null when no key is stored.
    /// </summary>
    public static CmsFeedbackTransport? TryCreate(CloudKeys keys, RegionResolver region)
    {
        var ak = keys["cloud.ak"];
        if (ak == null) return null;
        return new CmsFeedbackTransport(ak, region)
        {
            TestEnvironment = string.Equals(
                Environment.GetEnvironmentVariable("DORVIVIA_FEEDBACK_ENV"),
                "test",
                StringComparison.OrdinalIgnoreCase),
        };
    }

    /// <summary>
    /// Whether an error message refuses the source value rather than the report itself:
    /// the message begins with "source".
    /// </summary>
    internal static bool IsSourceRefused(string? errmsg) =>
        errmsg != null && errmsg.StartsWith("source", StringComparison.OrdinalIgnoreCase);

    public async Task<string> SendAsync(FeedbackPackage package, CancellationToken ct)
    {
        // The test deployment bypasses the region resolver, so no regional lookup is made and the
        // log shows "test environment" as the basis.
        var region = TestEnvironment
            ? new RegionDecision(CloudRegion.Global, "test environment")
            : await _region.GetAsync().ConfigureAwait(false);
        var host = TestEnvironment ? TestHost : RegionResolver.CloudHost(region.Region);

        // The upload zip is built in the temp folder and removed afterwards.
        var temp = System.IO.Path.Combine(System.IO.Path.GetTempPath(), $"dorvivia-liquid-feedback-upload-{package.Id}-{Guid.NewGuid():N}.zip");
        try
        {
            // The upload zip is built from the stored package on a worker thread, limited to the
            // byte budget; cut and omitted files are counted for the log line.
            var upload = await Task.Run(() => FeedbackUpload.Build(package.ZipPath, temp, _budget), ct)
                .ConfigureAwait(false);
            var zip = await File.ReadAllBytesAsync(temp, ct).ConfigureAwait(false);

            var report = package.Report;
            // An empty or missing address falls back to NoEmail, so the email field always holds a
            // value.
            var email = string.IsNullOrEmpty(report?.Email) ? NoEmail : report!.Email!;
            // Without a report the issues field still carries the package id, so the submission is
            // never blank.
            var issues = report != null ? IssuesText(report, package.Context) : $"[Liquid] feedback {package.Id}";

            var source = Source;
            using var request = new HttpRequestMessage(
                HttpMethod.Post,
                $"https://{host}{Path}?source={source.ToString(CultureInfo.InvariantCulture)}");
            request.Content = Multipart(email, issues, zip);
            // RFC 1123 time from the injected clock, e.g. "Tue, 04 Jun 2024 09:30:00 GMT"; the
            // clock is UTC by default, which this "R" format assumes.
            request.Headers.TryAddWithoutValidation("Date", _clock().ToString("R", CultureInfo.InvariantCulture));
            request.Headers.TryAddWithoutValidation("Authorization", $"DORVIVIA {_ak}");
            request.Headers.TryAddWithoutValidation("SN", "unknown");
            request.Headers.UserAgent.ParseAdd($"DorviviaLiquidHub/{package.Context?.AppVersion ?? "0"}");

            var where = $"{package.Id} to {host} ({region.Basis}), source {source}, {zip.Length} bytes, {upload.Truncated.Count} file(s) cut, {upload.Dropped.Count} left out";
            HttpResponseMessage? response;
            // A timeout or transport error while the caller has not cancelled counts as
            // Unreachable; cancellation by the caller propagates unchanged.
            try { response = await _http.SendAsync(request, ct).ConfigureAwait(false); }
            catch (Exception ex) when ((ex is HttpRequestException || ex is TaskCanceledException) && !ct.IsCancellationRequested)
            {
                HubLog.Write("feedback", $"send {where}: no answer: {ex.Message}");
                throw new FeedbackSendException(FeedbackSendFailure.Unreachable, $"could not reach {host}: {ex.Message}", null, ex);
            }

            using (response)
            {
                // The body is read and logged before the status is checked, so even failures leave
                // the service's answer in the log.
                var answer = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
                var status = (int)response.StatusCode;
                var (errno, errmsg, data) = ParseAnswer(answer);
                HubLog.Write("feedback", $"send {where}: HTTP {status}, errno {errno?.ToString(CultureInfo.InvariantCulture) ?? "-"}" +
                    (errno == 0 && response.IsSuccessStatusCode ? $", reference {data ?? "none"}" : $", answer {Clip(answer, 500)}"));

                // 413 is checked before the general success test so that oversized reports get
                // their own failure kind.
                if (response.StatusCode == HttpStatusCode.RequestEntityTooLarge)
                    throw new FeedbackSendException(FeedbackSendFailure.Oversized, $"{host} refused a {zip.Length}-byte report as too large", status);
                if (!response.IsSuccessStatusCode)
                    throw new FeedbackSendException(FeedbackSendFailure.BadAnswer, $"{host} answered HTTP {status}", status);
                // A 2xx answer without a numeric errno counts as a failure, because acceptance
                // depends on errno being zero.
                if (errno == null)
                    throw new FeedbackSendException(FeedbackSendFailure.BadAnswer, $"{host} answered HTTP {status} without an errno", status);
                // A refused source is told apart from other refusals.
                if (errno != 0 && IsSourceRefused(errmsg))
                    throw new FeedbackSendException(FeedbackSendFailure.SourceNotSupported, $"{host} does not take source {source} yet: {errmsg}", errno);
                // Any nonzero errno not about the source is a plain refusal, and errmsg may be
                // null here.
                if (errno != 0)
                    throw new FeedbackSendException(FeedbackSendFailure.Refused, $"{host} refused the report: errno {errno} {errmsg}", errno);
                // Accepted is decided by errno alone; the reference may be null.
                return data;
            }
        }
        finally
        {
            // Runs even when the build or send throws, so no upload zip is left in the temp
            // folder; a failed delete is ignored.
            try { File.Delete(temp); } catch { }
        }
    }

    /// <summary>
    /// The issue text: version, kind and summary, the description, steps and frequency when
    /// present, and a footer with runtime, OS and glasses.
    /// </summary>
    public static string IssuesText(FeedbackReport r, FeedbackContext? c)
    {
        var sb = new StringBuilder();
        // The first line is "[Liquid <version>] [<Kind>] <summary>", with "?" standing in when no
        // context gives a version.
        sb.Append("[Liquid ").Append(c?.AppVersion ?? "?").Append("] [").Append(r.Kind).Append("] ").Append(r.Summary.Trim()).Append("\n\n");
        sb.Append(r.Description.Trim());
        if (r.Steps != null && r.Steps.Length > 0) sb.Append("\n\nSteps to reproduce:\n").Append(r.Steps!.Trim());
        // Frequency appears only for problem reports, even when another kind carries a value.
        if (r.Kind == FeedbackKind.Problem && r.Frequency is { } frequency) sb.Append("\n\nHow often: ").Append(frequency);
        if (c != null)
        {
            var footer = new List<string>();
            if (!string.IsNullOrEmpty(c.RuntimeVersion)) footer.Add($"Runtime {c.RuntimeVersion}");
            if (!string.IsNullOrEmpty(c.Os)) footer.Add(c.Os!);
            if (c.Glasses is { } g) footer.Add(string.IsNullOrEmpty(g.Firmware) ? g.Model : $"{g.Model} ({g.Firmware})");
            // The footer is added only when at least one piece is known, and its pieces are joined
            // with " · ".
            if (footer.Count > 0) sb.Append("\n\n---\n").Append(string.Join(" · ", footer));
        }
        return sb.ToString();
    }

    /// <summary>
    /// Reads errno, errmsg and a reference from the JSON answer. An answer that is not a
    /// JSON object yields nulls, and the caller treats that as a failure.
    /// </summary>
    public static (int? Errno, string? Errmsg, string? Data) ParseAnswer(string body)
    {
        try
        {
            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return (null, null, null);

            // An errno that is missing, not a number or outside the Int32 range stays null, and
            // the caller rejects it.
            int? errno = root.TryGetProperty("errno", out var e) && e.ValueKind == JsonValueKind.Number && e.TryGetInt32(out var n) ? n : null;
            var errmsg = root.TryGetProperty("errmsg", out var m) && m.ValueKind == JsonValueKind.String ? m.GetString() : null;

            string? data = null;
            if (root.TryGetProperty("data", out var d))
            {
                // data may be the reference itself (a non-empty string or a number); otherwise the
                // keys below are tried in order and the first scalar wins.
                data = Scalar(d);
                if (data == null && d.ValueKind == JsonValueKind.Object)
                {
                    // The reference may sit under one of these keys.
                    foreach (var name in new[] { "submit_id_text", "submit_id", "number", "id" })
                    {
                        if (d.TryGetProperty(name, out var v) && Scalar(v) is { } s) { data = s; break; }
                    }
                }
            }
            return (errno, errmsg, data);
        }
        catch (JsonException)
        {
            // Malformed JSON gives the same null triple as a non-object answer, never an
            // exception.
            return (null, null, null);
        }
    }

    private static string? Scalar(JsonElement v) => v.ValueKind switch
    {
        // An empty "" is not a reference.
        JsonValueKind.String => v.GetString() is { Length: > 0 } s ? s : null,
        JsonValueKind.Number => v.GetRawText(),
        _ => null,
    };

    /// <summary>
    /// The multipart form: an `email` field, an `issues` field and a `file` part, each under a
    /// Content-Disposition naming it, in that order, with a generated boundary.
    /// </summary>
    internal static MultipartFormDataContent Multipart(string email, string issues, byte[] zip)
    {
        // e.g. "----dorvivia" followed by 16 hex digits from a fresh Guid, so it differs on every
        // request.
        var boundary = "----dorvivia" + Guid.NewGuid().ToString("N")[..16];
        var form = new MultipartFormDataContent(boundary);
        // The form's Content-Type is replaced by one carrying only the unquoted boundary.
        form.Headers.Remove("Content-Type");
        form.Headers.TryAddWithoutValidation("Content-Type", $"multipart/form-data; boundary={boundary}");
        form.Add(Field("email", Encoding.UTF8.GetBytes(email)));
        form.Add(Field("issues", Encoding.UTF8.GetBytes(issues)));

        var file = new ByteArrayContent(zip);
        file.Headers.ContentDisposition = new ContentDispositionHeaderValue("form-data")
        {
            Name = "\"file\"",
            FileName = "\"upload.zip\"",
        };
        file.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
        form.Add(file);
        return form;
    }

    /// <summary>A form field, named by its Content-Disposition.</summary>
    private static ByteArrayContent Field(string name, byte[] value) => new(value)
    {
        Headers =
        {
            ContentDisposition = new ContentDispositionHeaderValue("form-data") { Name = $"\"{name}\"" },
        },
    };

    /// <summary>
    /// One-line preview for the log: never a whole answer, which can be arbitrarily long, and
    /// never newlines, which would let an answer forge log lines.
    /// </summary>
    private static string Clip(string s, int max)
    {
        // Only the line breaks are replaced; the cut at max characters comes afterwards.
        s = s.Replace('\r', ' ').Replace('\n', ' ');
        return s.Length > max ? string.Concat(s.AsSpan(0, max), "…") : s;
    }
}
