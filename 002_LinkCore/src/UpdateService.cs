using System.Diagnostics;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Link.Core;

/// <summary>
/// What the update line shows. Idle is the state before the first check.
/// </summary>
public enum UpdateState { Idle, Checking, Current, Downloading, Ready, Error }

/// <summary>
/// Checks the update server for a newer Link build, downloads it in the background and starts its
/// installer when the user asks. The server serves updates/windows.json ({"build", "version",
/// "installer", "size", "sha256"}) and updates/windows.json.sig: the base64 RSA PKCS#1 SHA-256
/// signature of the manifest bytes (Mono has no ECDSA). The installer is trusted through the
/// size and SHA-256 that the signed manifest names.
/// </summary>
public sealed class UpdateService(int highestAcceptedBuild, Action<int> save) : IDisposable
{
    /// <summary>
    /// The build of this app (Link 0.2.0). A build is offered only above this and the highest
    /// accepted one.
    /// </summary>
    public const int Build = 20;
    const string PublicKey = "<RSAKeyValue><Modulus>tjMsFBzGoxik9lqRiHw/TnabxW5bAC52We3sjlTR+dKgN7YNZ7prBUsQuINqlPnG98GhMgCXgntSsIwBSbBuy54ZqPzEZZMTcRp5U1Z2G9OC+qij6grJhmTFOfnXFKs8bOvn/L5rwpGf1m6QXoNcaxyY9hTWmLpLKZcp2VUXOP4zrl0f3IBBnLyY8A2wKk988m8mtRD9kkU6IjeIK1wKM9ATxehazJXCouvJ2mzpO97ii7uCYMUBaAeDaeg9jFEKvn75svsD/UtsLp3YeVuIQ4ERoc3FxgACr1+401aW/30jVquQi6jMI2Gz9hXDXhElAK074YmugJfc5hJ5tNmTqQ==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
    // The server is a setting: LINK_UPDATE_SERVER (an address ending in /) replaces the default.
    readonly Uri server = new(Environment.GetEnvironmentVariable("LINK_UPDATE_SERVER") ?? "https://link.zalrevio.ru/");
    readonly HttpClient client = new() { Timeout = TimeSpan.FromSeconds(30), DefaultRequestHeaders = { { "User-Agent", "Link-Windows/0.2.0" } } };
    // Changed is posted to the context the service was made on (MainForm's UI thread).
    readonly SynchronizationContext? context = SynchronizationContext.Current;
    readonly CancellationTokenSource stop = new();
    string? installer, sha;
    int readyBuild;

    public event Action? Changed;
    public UpdateState State { get; private set; }
    public string Message { get; private set; } = "";
    public int Progress { get; private set; }

    /// <summary>
    /// Never throws: ends Current, Ready (after Downloading) or Error. A check or download under
    /// way goes on alone, and a verified download stays ready for the button.
    /// </summary>
    public async Task Check()
    {
        if (State is UpdateState.Checking or UpdateState.Downloading or UpdateState.Ready) return;
        Set(UpdateState.Checking, "Проверяем обновления…");
        try
        {
            var address = new Uri(server, "updates/windows.json");
            var manifest = await Get(address);
            var signature = Convert.FromBase64String(Encoding.ASCII.GetString(await Get(new Uri(server, "updates/windows.json.sig"))));
            using (var rsa = RSA.Create())
            {
                rsa.FromXmlString(PublicKey);
                if (!rsa.VerifyData(manifest, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)) throw new InvalidDataException("Подпись обновления не прошла проверку.");
            }
            using var json = JsonDocument.Parse(manifest);
            var root = json.RootElement;
            var build = root.GetProperty("build").GetInt32();
            if (build <= Math.Max(Build, highestAcceptedBuild)) { Set(UpdateState.Current, "Установлена последняя версия Link."); return; }
            var (version, size) = (root.GetProperty("version").GetString(), root.GetProperty("size").GetInt64());
            // Each download gets a file of its own, so another Link or test never writes into it.
            var file = Path.Combine(Path.GetTempPath(), $"Link-{build}-setup-{Guid.NewGuid():N}.exe");
            Progress = 0;
            Set(UpdateState.Downloading, $"Загрузка Link {version}");
            using (var response = await client.GetAsync(new Uri(address, root.GetProperty("installer").GetString()), HttpCompletionOption.ResponseHeadersRead, stop.Token))
            {
                response.EnsureSuccessStatusCode();
                using var body = await response.Content.ReadAsStreamAsync();
                using var output = File.Create(file);
                var buffer = new byte[81920];
                for (int read; (read = await body.ReadAsync(buffer, 0, buffer.Length, stop.Token)) > 0;)
                {
                    // The size is enforced while reading, so an oversized download stops early.
                    if (output.Length + read > size) throw new InvalidDataException("Размер обновления не совпадает с подписанным.");
                    await output.WriteAsync(buffer, 0, read, stop.Token);
                    // Changed fires once per percent, not per buffer.
                    if ((int)(output.Length * 100 / size) is var percent && percent != Progress) { Progress = percent; Raise(); }
                }
                if (output.Length != size) throw new InvalidDataException("Размер обновления не совпадает с подписанным.");
            }
            var expected = root.GetProperty("sha256").GetString()!.ToLowerInvariant();
            // Hashed off the UI thread, so a large installer does not freeze the window.
            if (await Task.Run(() => Sha256(file)) != expected) throw new InvalidDataException("SHA-256 обновления не совпадает с подписанным.");
            (installer, sha, readyBuild) = (file, expected, build);
            Set(UpdateState.Ready, $"Link {version} загружен, подпись и SHA-256 проверены.");
        }
        catch (Exception error)
        {
            Set(UpdateState.Error, error switch
            {
                InvalidDataException => error.Message,
                HttpRequestException or OperationCanceledException or IOException => "Сервер обновлений недоступен. Проверьте интернет.",
                _ => "Сервер обновлений прислал неверный ответ."
            });
        }
    }

    /// <summary>
    /// Starts the verified installer and returns; the installer replaces and restarts Link. The
    /// build is saved as accepted, so an older build is never offered again.
    /// </summary>
    public Task Install()
    {
        // The file is hashed again, so a file changed since the download is never started.
        if (installer == null || Sha256(installer) != sha) throw new IOException("Файл обновления изменён после проверки.");
        // Shell execute lets Windows ask for administrator rights.
        Process.Start(new ProcessStartInfo(installer) { UseShellExecute = true })?.Dispose();
        save(readyBuild);
        return Task.CompletedTask;
    }

    public void Dispose() { stop.Cancel(); client.Dispose(); }

    async Task<byte[]> Get(Uri address)
    {
        using var response = await client.GetAsync(address, stop.Token);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadAsByteArrayAsync();
    }

    static string Sha256(string file)
    {
        using var hash = SHA256.Create();
        using var stream = File.OpenRead(file);
        return BitConverter.ToString(hash.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
    }

    void Set(UpdateState state, string message) { State = state; Message = message; Raise(); }
    void Raise() { if (context == null) Changed?.Invoke(); else context.Post(_ => Changed?.Invoke(), null); }
}
