using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Link.Core.Updates;

/// <summary>Данные канала, разобранные из подписанного манифеста.</summary>
public sealed record UpdateManifest(
    string Channel, string Version, string? Released,
    IReadOnlyDictionary<string, string> Notes,
    IReadOnlyDictionary<string, UpdatePackage> Packages,
    IReadOnlyDictionary<string, string> Components)
{
    /// <summary>Формат манифеста, который принимает <see cref="Parse"/>.</summary>
    public const string Schema = "dorvivia-liquid-component/1";

    /// <summary>Компонент, установку которого описывает манифест.</summary>
    public string Component { get; init; } = LiquidComponent.App;

    /// <summary>Адрес, по которому этот манифест взяли.</summary>
    public Uri? Source { get; init; }

    /// <summary>Версии остальных пакетов, совместно с которыми ставится этот.</summary>
    public IReadOnlyDictionary<string, string> Requires { get; init; } = new Dictionary<string, string>();

    /// <summary>Дополнительные патчи для конкретных предыдущих версий.</summary>
    public IReadOnlyList<IReadOnlyDictionary<string, UpdatePackage>> Patches { get; init; } = [];

    /// <summary>Возвращает патч, собранный от установленной версии; если такого нет или нужен полный — полный пакет.</summary>
    public UpdatePackage PackageFor(bool developerBuild, string? installedVersion = null, bool fullOnly = false)
    {
        // Packages and patches are keyed by build flavour; "dev" and "user" are the only keys this
        // method asks for.
        string key = developerBuild ? "dev" : "user";
        // Without an installed version there is nothing to match a patch against, so only the full
        // package can apply.
        if (!fullOnly && installedVersion is not null)
        {
            foreach (var patches in Patches)
            {
                UpdatePackage? patch = patches.GetValueOrDefault(key);
                string? from = patch?.From;
                // The first patch whose source equals the installed version wins; later matching
                // entries are never reached.
                if (from is not null && LiquidComponent.Compare(Component, from, installedVersion) == 0) return patch!;
            }
        }
        // If the manifest has no package for this key, the result is null even though the return
        // type is non-nullable.
        return Packages.GetValueOrDefault(key);
    }

    /// <summary>Требования, которым установленные версии не удовлетворяют.</summary>
    /// <remarks>installedVersion возвращает null, если компонент не установлен; такое требование тоже не выполнено.</remarks>
    public IReadOnlyList<(string Component, string Need)> Unmet(Func<string, string?> installedVersion) =>
        Requires
            .Where(r => { string? h = installedVersion(r.Key); return h is null || LiquidComponent.Compare(r.Key, h, r.Value) < 0; })
            .Select(r => (r.Key, r.Value))
            .ToList();

    /// <summary>Примечания на языке пользователя: точный язык, затем zh-CN или en, затем первые из имеющихся.</summary>
    public string NotesFor(string language) =>
        Notes.GetValueOrDefault(language)
        ?? Notes.GetValueOrDefault(language.StartsWith("zh", StringComparison.OrdinalIgnoreCase) ? "zh-CN" : "en")
        ?? Notes.Values.FirstOrDefault()
        ?? "";

    /// <summary>Проверяет подпись манифеста открытым ключом в формате PEM.</summary>
    /// <remarks>ECDSA P-256, SHA-256, подпись в формате IEEE P1363 в Base64.
    /// Любая ошибка разбора ключа или подписи — false.</remarks>
    public static bool Verify(byte[] manifest, string signatureBase64, string publicKeyPem)
    {
        // Bad PEM, a wrong key type, bad Base64 or a wrong signature length all end up as false,
        // never as an exception.
        try
        {
            using var key = ECDsa.Create();
            key.ImportFromPem(publicKeyPem);
            // Only 256-bit keys are accepted, so a key of another curve size is rejected before
            // any signature check.
            if (key.KeySize != 256) return false;
            return key.VerifyData(manifest, Convert.FromBase64String(signatureBase64.Trim()),
                HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        }
        catch { return false; }
    }

    /// <summary>Разбирает манифест. Любое нарушение формата — FormatException.</summary>
    public static UpdateManifest Parse(byte[] manifest)
    {
        try
        {
            using var doc = JsonDocument.Parse(manifest);
            var root = doc.RootElement;
            // The schema must match exactly; a missing or differently versioned schema is rejected
            // before other fields are read.
            if (Str(root, "schema") != Schema) throw new FormatException("not a dorvivia-liquid-component/1 manifest");
            string component = Str(root, "component") ?? throw new FormatException("no component");
            string version = Str(root, "version") ?? throw new FormatException("no version");
            // Validity is checked against the declared component's own version scheme, so the
            // component is read first.
            if (!LiquidComponent.IsValidVersion(component, version)) throw new FormatException($"\"{version}\" is not a version of {component}");
            var requires = Strings(root, "requires");
            foreach (var (name, value) in requires)
                if (LiquidComponent.IsKnown(name) && !LiquidComponent.IsValidVersion(name, value)) throw new FormatException($"requires {name} \"{value}\": not a version of {name}");
            // Missing "packages" gives an empty map, so PackageFor can return null for such a
            // manifest.
            var packages = root.TryGetProperty("packages", out var pk) ? ReadPackages(pk, null) : new Dictionary<string, UpdatePackage>();
            var patches = new List<IReadOnlyDictionary<string, UpdatePackage>>();
            // A "patches" value that is not an array is silently ignored rather than rejected.
            if (root.TryGetProperty("patches", out var ps) && ps.ValueKind == JsonValueKind.Array)
                foreach (var patch in ps.EnumerateArray())
                {
                    // Every patch needs a source version; without it PackageFor could never select
                    // it.
                    string from = Str(patch, "from") ?? throw new FormatException("a patch without \"from\"");
                    if (!LiquidComponent.IsValidVersion(component, from)) throw new FormatException($"patch from \"{from}\" is not a version of {component}");
                    // Each patch's packages record its source version, which PackageFor compares
                    // with the installed one.
                    patches.Add(ReadPackages(patch, from));
                }
            // Channel defaults to empty; notes and components default to empty maps when absent or
            // not objects.
            return new UpdateManifest(Str(root, "channel") ?? "", version, Str(root, "released"),
                Strings(root, "notes"), packages, Strings(root, "components"))
            {
                Component = component, Requires = requires,
                Patches = patches
            };
        }
        catch (JsonException ex) { throw new FormatException("the manifest is not JSON: " + ex.Message, ex); }
    }

    /// <summary>Пакеты манифеста или патча; источник патча пуст везде, где патча нет.</summary>
    /// <remarks>Неполная запись (нет ссылки, нет положительного размера, нет
    /// 64-шестнадцатеричного SHA-256) прерывает весь разбор с FormatException.</remarks>
    static Dictionary<string, UpdatePackage> ReadPackages(JsonElement o, string? from)
    {
        // Package keys are compared ordinally, so "Dev" does not match the "dev" key used by
        // PackageFor.
        var result = new Dictionary<string, UpdatePackage>(StringComparer.Ordinal);
        if (o.ValueKind != JsonValueKind.Object) return result;
        foreach (var p in o.EnumerateObject())
            if (p.Value.ValueKind == JsonValueKind.Object)
            {
                var url = Str(p.Value, "url");
                // The hash is lowercased so later comparisons with a computed hex digest need not
                // ignore case.
                var sha256 = Str(p.Value, "sha256")?.ToLowerInvariant();
                // A missing, non-numeric or out-of-range size becomes -1 and then fails the
                // positive-size check.
                long size = p.Value.TryGetProperty("size", out var s) && s.TryGetInt64(out var v) ? v : -1;
                if (string.IsNullOrWhiteSpace(url) || size <= 0
                    || sha256 is null || sha256.Length != 64 || !sha256.All(Uri.IsHexDigit))
                    throw new FormatException($"package \"{p.Name}\"{(from is not null ? $" of the patch from {from}" : "")} is incomplete");
                // A duplicate package name keeps the last entry.
                result[p.Name] = new UpdatePackage(url, size, sha256, from);
            }
        return result;
    }

    /// <summary>
    /// Non-string values and non-object elements read as null, the same as a missing field.
    /// </summary>
    static string? Str(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString() : null;

    /// <summary>
    /// Entries whose values are not strings are dropped instead of failing the parse.
    /// </summary>
    static Dictionary<string, string> Strings(JsonElement root, string name)
    {
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        if (root.TryGetProperty(name, out var o) && o.ValueKind == JsonValueKind.Object)
            foreach (var p in o.EnumerateObject())
                if (p.Value.ValueKind == JsonValueKind.String)
                    result[p.Name] = p.Value.GetString()!;
        return result;
    }
}
