/*
 * Fetches the firmware release catalog from cloud hosts, checks downloaded firmware against
 * published checksums and sends queued reports, keeping state on disk under one cache directory.
 * ListAsync races signed POSTs built by FetchAsync and Sign across every host, accepts the first
 * reply that Parse takes as a good reply, and stores the raw JSON so ReadCache can parse it again
 * later. Newest then picks a release from a parsed list, while ChecksumMatches and AllowedUrl
 * screen what gets downloaded. ReportAsync appends to a JSON-lines queue and drains it through
 * PostReportAsync, one caller at a time under a semaphore.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Link.Core.Glasses
{
    public sealed class FirmwareCloudClient
    {
        /// <summary>
        /// FromCache is true when the list was read from disk, whether it is still fresh or
        /// returned as a stale fallback after every host failed.
        /// </summary>
        public sealed record ListResult(IReadOnlyList<FirmwareCloudRelease> Releases, DateTime FetchedUtc, string Host, bool FromCache);

        // DORVIVIA_FW_HOSTS (comma-separated host[:port]) replaces the list, e.g. with a local stand-in.
        public static readonly string[] Hosts = Environment.GetEnvironmentVariable("DORVIVIA_FW_HOSTS") is { Length: > 0 } h
            ? h.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries) : new[] { "cloud.firmware-cn.example", "cloud.firmware-dev.example" };
        /// <summary>
        /// The same constant is used both in the request URL and in the signed string, so the two
        /// must stay equal for the signature to verify.
        /// </summary>
        public const string ListPath = "/api/v1/system/firmwarelist";
        public static readonly string[] DownloadHosts = { "downloads-cn.example", "sys.downloads.example" };
        /// <summary>
        /// A cached list younger than this is returned without any network call: fetched 23 hours
        /// ago it is reused, fetched 25 hours ago the hosts are asked again.
        /// </summary>
        public static readonly TimeSpan CacheAge = TimeSpan.FromHours(24);

        private readonly FirmwareCloudKeys _keys;
        private readonly HttpClient _http;
        private readonly string _cacheDir;
        /// <summary>
        /// Every timestamp here comes from this clock: cache age, the stored fetch time and the
        /// date that is signed and sent.
        /// </summary>
        private readonly Func<DateTime> _clock;

        /// <summary>
        /// The separator after the algorithm may be ':', '=' or '-', and the algorithm's own dash
        /// is optional, so "sha-256:ab..", "sha256=ab.." and "SHA1-ab.." all match.
        /// </summary>
        private static readonly Regex s_checksumPrefix = new(@"^(?<a>md5|sha-?1|sha-?256|sha-?512)[:=\-](?<v>.+)$", RegexOptions.IgnoreCase);

        public FirmwareCloudClient(FirmwareCloudKeys keys, string? cacheDir = null, HttpMessageHandler? handler = null,
            Func<DateTime>? clock = null)
        {
            _keys = keys;
            // A supplied handler replaces the default network stack; without one a plain
            // HttpClient is created.
            _http = handler is null ? new HttpClient() : new HttpClient(handler);
            _http.Timeout = TimeSpan.FromSeconds(20);
            _http.DefaultRequestHeaders.UserAgent.ParseAdd("DorviviaLiquidHub");
            // Every list cache file and the report queue live in this one directory.
            _cacheDir = cacheDir ?? Path.Combine(LinkPaths.LinkDataDir, "Firmware", "cloud");
            _clock = clock ?? (() => DateTime.UtcNow);
        }

        /// <summary>HMAC-SHA1(sk, METHOD \n path \n body-md5 \n date \n sorted(k=v joined &amp;)) → hex.</summary>
        public static string Sign(string sk, string method, string path, byte[] body, string date,
            IReadOnlyDictionary<string, string>? query = null)
        {
            // An empty or null body signs as an empty string rather than the MD5 of zero bytes.
            var bodyMd5 = body is not null && body.Length > 0
                ? Convert.ToHexString(MD5.HashData(body)).ToLowerInvariant()
                : "";
            // Entries with an empty key are skipped and the rest are sorted ordinally, so the
            // signature does not depend on dictionary order.
            var qs = query is null ? "" : string.Join("&", query.Where(kv => kv.Key.Length > 0)
                .OrderBy(kv => kv.Key, StringComparer.Ordinal)
                .Select(kv => kv.Key + "=" + kv.Value));
            // Five parts are always joined, so with no query the string ends in a bare newline;
            // FetchAsync and PostReportAsync pass no query and sign exactly this form.
            var stringToSign = string.Join("\n", method, path, bodyMd5, date, qs);
            return Convert.ToHexString(HMACSHA1.HashData(
                Encoding.UTF8.GetBytes(sk), Encoding.UTF8.GetBytes(stringToSign))).ToLowerInvariant();
        }

        // ---- list ---------------------------------------------------------------------------------

        /// <summary>Parses a cloud reply. null = not a <c>{errno:0}</c> reply, i.e. do not cache.
        /// Releases without a verName are dropped; unknown fields are ignored.</summary>
        public static IReadOnlyList<FirmwareCloudRelease>? Parse(string json)
        {
            try
            {
                using var doc = JsonDocument.Parse(json);
                var root = doc.RootElement;
                // A missing, non-numeric or non-zero errno yields null, which ListAsync treats as
                // a failed host and never caches.
                if (!root.TryGetProperty("errno", out var e)
                    || e.ValueKind != JsonValueKind.Number
                    || e.GetInt32() != 0)
                    return null;
                // errno 0 with no data array is still a good reply: an empty list that can be
                // cached.
                if (!root.TryGetProperty("data", out var data)
                    || data.ValueKind != JsonValueKind.Array)
                    return Array.Empty<FirmwareCloudRelease>();
                var list = new List<FirmwareCloudRelease>();
                foreach (var item in data.EnumerateArray())
                {
                    if (item.ValueKind != JsonValueKind.Object)
                        continue;
                    var ver = Str(item, "verName");
                    // Str already turns an empty string into null, so this drops items whose
                    // verName is absent, not a string or empty.
                    if (ver is null || ver.Length == 0)
                        continue;
                    // A missing updateTime gives TryParse a null and so a null date; a time
                    // without a zone is read as UTC and any zoned time is converted to UTC.
                    DateTime? updated = DateTime.TryParse(Str(item, "updateTime"),
                            CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var t)
                        ? t
                        : null;
                    list.Add(new FirmwareCloudRelease(
                        ver.Trim(),
                        Str(item, "displayVersion"),
                        Int(item, "isLatest") == 1,
                        Int(item, "force_update") == 1,
                        updated,
                        Str(item, "release_note"),
                        Str(item, "url"),
                        Str(item, "subUrl"),
                        Str(item, "subVerCode"),
                        Str(item, "subCRC"),
                        Str(item, "osdUrl"),
                        Str(item, "osdVerCode"),
                        Str(item, "checksum")));
                }
                return list;
            }
            catch (JsonException)
            {
                // Malformed JSON is reported the same way as a non-zero errno.
                return null;
            }
        }

        /// <summary>
        /// An empty string is treated the same as a missing property, which lets callers check only
        /// for null.
        /// </summary>
        private static string? Str(JsonElement e, string name) =>
            e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
                ? v.GetString()!.Length > 0 ? v.GetString() : null
                : null;

        private static int Int(JsonElement e, string name) =>
            e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var i) ? i : 0;

        /// <summary>Newest release of the firmware line: same family as the glass, never a test build.</summary>
        public static FirmwareCloudRelease? Newest(IReadOnlyList<FirmwareCloudRelease> list, int pid)
        {
            // Only releases in the glass's family are kept, test builds are removed, and the
            // highest by FirmwareUpdates.Compare wins; an empty or fully filtered list gives null.
            var family = FirmwarePackage.FamilyOf(pid);
            return list.Where(r => FirmwareUpdates.Family(r.Version) == family && !FirmwareUpdates.IsTestBuild(r.Version))
                .OrderByDescending(r => r.Version, Comparer<string>.Create(FirmwareUpdates.Compare))
                .FirstOrDefault();
        }

        /// <summary>The hosts are raced and the first good reply wins. Falls back to the stale cache when no
        /// host gives a good reply.</summary>
        public async Task<ListResult?> ListAsync(int pid, string? currentApp, string? currentDp, string language,
            bool force, CancellationToken ct)
        {
            // A boot-mode pid uses the catalog of the pid above it, so the cache file and the
            // request both use that number, e.g. a boot pid 0x1100 reads list-1101.json.
            var catalogPid = FirmwarePackage.IsBootPid(pid) ? pid + 1 : pid;
            // The file name carries the pid as four lowercase hex digits, one cache per catalog.
            var file = Path.Combine(_cacheDir, $"list-{catalogPid:x4}.json");
            // The cache is read even when force is set, so it can still serve as the fallback if
            // every host fails.
            var cached = ReadCache(file);
            if (!force && cached is not null && _clock() - cached.FetchedUtc < CacheAge)
                return cached;
            // The same serialized body is sent to every host, so its MD5 in the signature is
            // computed once per host from identical bytes.
            var body = JsonSerializer.SerializeToUtf8Bytes(new Dictionary<string, object>
            {
                ["curVersion"] = "0",
                ["versionName"] = currentApp ?? "",
                ["curSubVersion"] = currentDp ?? "",
                ["SN"] = "",
                ["osType"] = "Windows",
                ["osVersion"] = Environment.OSVersion.Version.ToString(),
                ["type"] = "Liquid",
                ["model"] = "64",
                ["pid"] = catalogPid,
                ["bootVersion"] = "",
                ["updateLevel"] = -1,
                ["beta"] = false,
            });
            // Linked to the caller's token so that cancelling it stops all fetches, while
            // race.Cancel below stops only the losers.
            using var race = CancellationTokenSource.CreateLinkedTokenSource(ct);
            var fetches = Hosts.Select(h => FetchAsync(h, body, language, race.Token)).ToList();
            (string Host, string Json)? winner = null;
            while (fetches.Count > 0 && winner is null)
            {
                // Each finished task is removed and judged in turn; a failed or unparseable reply
                // just lets the loop wait for the next host, and the loop ends when a host
                // succeeds or none are left.
                var done = await Task.WhenAny(fetches).ConfigureAwait(false);
                fetches.Remove(done);
                if (done.IsCompletedSuccessfully && done.Result is { } r && Parse(r.Json) is not null)
                    winner = r;
            }
            // Stops the requests still in flight; FetchAsync turns their cancellation into null,
            // so nothing is thrown from here.
            race.Cancel();
            if (winner is not { } hit)
                return cached is null ? null : cached with { FromCache = true };
            var result = new ListResult(Parse(hit.Json)!, _clock(), hit.Host, false);
            try
            {
                Directory.CreateDirectory(_cacheDir);
                // The raw reply is stored rather than the parsed list, so ReadCache runs the
                // current Parse rules on it again.
                File.WriteAllText(file, JsonSerializer.Serialize(new CacheFile(hit.Json, result.FetchedUtc, hit.Host)));
            }
            catch (IOException)
            {
                // A lost write is the same as a cold cache
            }
            return result;
        }

        private async Task<(string Host, string Json)?> FetchAsync(string host, byte[] body, string language, CancellationToken ct)
        {
            try
            {
                // RFC 1123 form; the same string is signed and sent in Web-Date, so the server can
                // rebuild the signed text.
                var date = _clock().ToString("R", CultureInfo.InvariantCulture);
                using var req = new HttpRequestMessage(HttpMethod.Post, "https://" + host + ListPath);
                req.Content = new ByteArrayContent(body);
                req.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
                req.Headers.TryAddWithoutValidation("Authorization", "DORVIVIA " + _keys.Ak + " " + Sign(_keys.Sk, "POST", ListPath, body, date));
                req.Headers.TryAddWithoutValidation("Web-Date", date);
                req.Headers.TryAddWithoutValidation("language", language);
                using var resp = await _http.SendAsync(req, ct).ConfigureAwait(false);
                // A non-success status gives null, like a network failure, so ListAsync moves on
                // to another host.
                return resp.IsSuccessStatusCode ? (host, await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false)) : null;
            }
            catch (Exception e) when (e is HttpRequestException or TaskCanceledException or OperationCanceledException)
            {
                return null;
            }
        }

        /// <summary>
        /// Any read or JSON failure, or stored JSON that Parse rejects, gives null, which ListAsync
        /// treats as no cache.
        /// </summary>
        private static ListResult? ReadCache(string path)
        {
            try
            {
                if (!File.Exists(path))
                    return null;
                var file = JsonSerializer.Deserialize<CacheFile>(File.ReadAllText(path));
                var list = file is null ? null : Parse(file.Json);
                // FetchedUtc comes from the file, so the age check in ListAsync measures the
                // original fetch, not the read.
                return list is null ? null : new ListResult(list, file!.FetchedUtc, file.Host, true);
            }
            catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException)
            {
                return null;
            }
        }

        private sealed record CacheFile(string Json, DateTime FetchedUtc, string Host);

        // ---- download -----------------------------------------------------------------------------

        /// <summary>Accepts an md5/sha1/sha256/sha512 prefixed hex value, bare hex or bare base64.
        /// null = nothing that can be verified; false = verifiably not this file.</summary>
        public static bool? ChecksumMatches(ReadOnlySpan<byte> data, string? checksum)
        {
            if (string.IsNullOrWhiteSpace(checksum))
                return null;
            var s = checksum.Trim();
            var tag = "";
            var m = s_checksumPrefix.Match(s);
            if (m is { Success: true })
            {
                tag = m.Groups["a"].Value.Replace("-", "").ToLowerInvariant();
                s = m.Groups["v"].Value.Trim();
            }
            byte[]? expected = null;
            // Hex is tried first, so a string that is valid as both hex and base64 is read as hex;
            // only an odd length or a non-hex character sends it to base64.
            if (s.Length % 2 == 0 && s.All(Uri.IsHexDigit))
                expected = Convert.FromHexString(s);
            else
                try { expected = Convert.FromBase64String(s); } catch (FormatException) { }
            if (expected is null)
                return null;

            // The algorithm is chosen from the decoded length, and a prefix only has to agree:
            // "md5:" followed by 40 hex digits decodes to 20 bytes, which means sha1, so the
            // result is null.
            var algo = expected.Length switch { 16 => "md5", 20 => "sha1", 32 => "sha256", 64 => "sha512", _ => "" };
            if (algo.Length == 0 || (tag.Length > 0 && tag != algo))
                return null;
            var actual = algo switch
            {
                "md5" => MD5.HashData(data),
                "sha1" => SHA1.HashData(data),
                "sha256" => SHA256.HashData(data),
                _ => SHA512.HashData(data),
            };
            // Compares in constant time; both arrays have the length picked above.
            return CryptographicOperations.FixedTimeEquals(actual, expected);
        }

        /// <summary>To avoid downloading firmware from untrusted URLs returned by the cloud.</summary>
        public static bool AllowedUrl(string url) =>
            Uri.TryCreate(url, UriKind.Absolute, out var u)
            && u.Scheme == Uri.UriSchemeHttps
            && DownloadHosts.Any(h => u.Host.Equals(h, StringComparison.OrdinalIgnoreCase) || u.Host.EndsWith("." + h, StringComparison.OrdinalIgnoreCase));

        private void Prune(string keep)
        {
            try
            {
                // Subdirectories are ordered newest first, keep is taken out, and one more is
                // skipped, so keep plus the newest other directory survive and older ones are
                // deleted.
                foreach (var d in new DirectoryInfo(_cacheDir).GetDirectories().OrderByDescending(d => d.LastWriteTimeUtc).ToList().Where(d => d.Name != keep).Skip(1))
                    d.Delete(recursive: true);
            }
            catch (IOException)
            {
                // A cache that cannot be pruned is left alone
            }
            catch (UnauthorizedAccessException)
            {
                // A cache that cannot be pruned is left alone
            }
        }

        // ---- alog ---------------------------------------------------------------------------------

        public const int PendingKeep = 20;
        /// <summary>
        /// Allows one ReportAsync at a time, so two drains never read and rewrite the queue file at
        /// once.
        /// </summary>
        private readonly SemaphoreSlim _reportGate = new(1, 1);
        private string PendingPath => Path.Combine(_cacheDir, "alog-pending.jsonl");

        public sealed record ReportItem(string ClientId, string Body);

        /// <summary>Stash-first drain: queue, try once oldest-first, stop at the first transport failure so
        /// the rest waits for the next chance. Bounded by <see cref="PendingKeep"/> (newest kept).</summary>
        public async Task<int> ReportAsync(ReportItem? item, IReadOnlyList<string> hosts, CancellationToken ct)
        {
            // Waiting honors the token; if it is cancelled here the gate is not held, so the
            // finally does not run a Release.
            await _reportGate.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                var items = ReadPending();
                if (item is not null)
                    items.Add(item);
                // Returns 0 when there is nothing to send or no host to send it to.
                if (items.Count == 0 || hosts.Count == 0)
                    return 0;
                var left = new List<ReportItem>();
                var sent = 0;
                foreach (var r in items)
                {
                    // Once one item fails, left is no longer empty and the && skips the post, so
                    // every later item is queued without a send: with five items and a failure on
                    // the third, two are sent and items three to five stay in their order.
                    var ok = left.Count == 0 && await PostReportAsync(r, hosts, ct).ConfigureAwait(false);
                    if (ok)
                        sent++;
                    else
                        left.Add(r);
                }
                // The file is rewritten from left, which replaces the old queue and holds the new
                // item if it was not sent.
                WritePending(left);
                return sent;
            }
            finally
            {
                _reportGate.Release();
            }
        }

        private async Task<bool> PostReportAsync(ReportItem r, IReadOnlyList<string> hosts, CancellationToken ct)
        {
            var body = Encoding.UTF8.GetBytes(r.Body);
            // Reports are signed with their own key pair, not the one used for the catalog.
            var (ak, sk) = _keys.Report;
            foreach (var host in hosts)
            {
                try
                {
                    var date = _clock().ToString("R", CultureInfo.InvariantCulture);
                    using var req = new HttpRequestMessage(HttpMethod.Post, "https://" + host + FirmwareReport.Path);
                    req.Content = new ByteArrayContent(body);
                    req.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
                    req.Headers.TryAddWithoutValidation("Authorization", "DORVIVIA " + ak + " " + Sign(sk, "POST", FirmwareReport.Path, body, date));
                    req.Headers.TryAddWithoutValidation("Web-Date", date);
                    req.Headers.TryAddWithoutValidation("sn", "");
                    req.Headers.TryAddWithoutValidation("client-id", r.ClientId);
                    using var resp = await _http.SendAsync(req, ct).ConfigureAwait(false);
                    // A non-success status falls through to the next host just as a thrown network
                    // error does; false means every host was tried.
                    if (resp.IsSuccessStatusCode)
                        return true;
                }
                catch (Exception e) when (e is HttpRequestException or TaskCanceledException or OperationCanceledException)
                {
                    // An unreachable host: try the next one
                }
            }
            return false;
        }

        private List<ReportItem> ReadPending()
        {
            var list = new List<ReportItem>();
            try
            {
                if (!File.Exists(PendingPath))
                    return list;
                foreach (var line in File.ReadLines(PendingPath))
                {
                    try
                    {
                        // Each line is one JSON record; a record with a null ClientId or Body is
                        // skipped like an empty line.
                        if (line.Length > 0 && JsonSerializer.Deserialize<ReportItem>(line) is { ClientId: not null, Body: not null } rec)
                            list.Add(rec);
                    }
                    catch (JsonException)
                    {
                        // A corrupt line is dropped, not allowed to poison the rest
                    }
                }
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                // Unreadable queue: start empty
            }
            return list;
        }

        private void WritePending(List<ReportItem> left)
        {
            try
            {
                // An empty queue is stored as no file, which ReadPending reads back as an empty
                // list.
                if (left.Count == 0)
                {
                    File.Delete(PendingPath);
                    return;
                }
                Directory.CreateDirectory(_cacheDir);
                // Only the last PendingKeep items are written: with 25 left, the first five are
                // skipped and the newest 20 kept.
                var kept = left.Skip(Math.Max(0, left.Count - PendingKeep)).Select(r => JsonSerializer.Serialize(r));
                // Records are newline-terminated and written as UTF-8 without a byte order mark,
                // one per line, matching how ReadPending reads them.
                File.WriteAllText(PendingPath, string.Join("\n", kept) + "\n", new UTF8Encoding(false));
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
            }
        }
    }
}
