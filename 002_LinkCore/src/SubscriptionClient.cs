/*
 * Downloads a subscription body over HTTPS and returns it as text. Fetch checks the address, then
 * follows redirects itself so that every hop can be checked again. It reads the body in chunks
 * under a 4 MB cap and then decodes it as strict UTF-8. Rejected input raises
 * ProfileImportException with a message for the user.
 */
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace Link.Core;
public static class SubscriptionClient
{
    public static async Task<string> Fetch(string url, CancellationToken cancel = default)
    {
        if (!Uri.TryCreate(Profiles.Unwrap(url), UriKind.Absolute, out var uri) || uri.Scheme != "https" || uri.UserInfo.Length > 0) throw new ProfileImportException("Для подписки нужна HTTPS-ссылка без логина и пароля в адресе.");
        // Automatic redirects are off so that the loop below can reject any hop that leaves HTTPS
        // or carries credentials.
        using var handler = new HttpClientHandler { AllowAutoRedirect = false, AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate, UseProxy = false };
        using var client = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(30) };
        client.DefaultRequestHeaders.UserAgent.ParseAdd("Link-Windows/0.2.0");
        // The loop makes at most five requests, so four redirects followed by a success works,
        // while a fifth redirect ends at the final throw.
        for (var redirect = 0; redirect < 5; redirect++)
        {
            using var response = await client.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, cancel);
            var status = (int)response.StatusCode;
            // A 3xx response without a Location header falls through and fails the success check.
            if (status >= 300 && status < 400 && response.Headers.Location is not null)
            {
                // A relative Location is resolved against the current URI.
                uri = new Uri(uri, response.Headers.Location);
                if (uri.Scheme != "https" || uri.UserInfo.Length > 0) throw new ProfileImportException("Небезопасное перенаправление подписки.");
                continue;
            }
            if (!response.IsSuccessStatusCode) throw new ProfileImportException($"Сервер подписки ответил HTTP {status}. Проверьте, что ссылка действующая.");
            // The cap is checked again while reading, because the declared length may be missing
            // or wrong.
            if (response.Content.Headers.ContentLength is > 4 * 1024 * 1024) throw new ProfileImportException("Подписка больше 4 МБ.");
            using var stream = await response.Content.ReadAsStreamAsync();
            using var data = new MemoryStream();
            var buffer = new byte[8192];
            for (int read; (read = await stream.ReadAsync(buffer, 0, buffer.Length, cancel)) > 0;)
            {
                if (data.Length + read > 4 * 1024 * 1024) throw new ProfileImportException("Подписка больше 4 МБ.");
                await data.WriteAsync(buffer, 0, read, cancel);
            }
            // The second argument makes invalid UTF-8 throw instead of being replaced.
            return new UTF8Encoding(false, true).GetString(data.ToArray());
        }
        throw new ProfileImportException("Слишком много перенаправлений подписки.");
    }
}
