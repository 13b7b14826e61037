using System.Security.Cryptography;
using System.Text.Json;
using Link.Core;

namespace Link.Windows;

/// <summary>
/// Keeps AppState in the user's application-data folder, protected with ProtectedData for the
/// current user, and the folders the AmneziaWG service reads its sessions from.
/// </summary>
static class Vault
{
    static string StatePath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Link", "state.bin");
    /// <summary>
    /// The folder under which AmneziaService expects session-&lt;guid N&gt;/amnezia.conf.
    /// </summary>
    public static string ServiceRoot => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Link", "Service");

    /// <summary>
    /// A missing file gives a fresh state.
    /// </summary>
    public static AppState Load() => File.Exists(StatePath)
        ? JsonSerializer.Deserialize<AppState>(ProtectedData.Unprotect(File.ReadAllBytes(StatePath), null, DataProtectionScope.CurrentUser)) ?? new()
        : new();

    public static void Save(AppState state)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(StatePath)!);
        File.WriteAllBytes(StatePath, ProtectedData.Protect(JsonSerializer.SerializeToUtf8Bytes(state), null, DataProtectionScope.CurrentUser));
    }

    /// <summary>
    /// Creates a folder for the service (a session folder under ServiceRoot, or one inside it).
    /// </summary>
    public static string ServiceDirectory(string path) => Directory.CreateDirectory(path).FullName;
}
