/*
 * Checks Vault's round trip under a temporary XDG_CONFIG_HOME, which the constructor sets and
 * Dispose restores before deleting the folder. A saved state must load back with the same
 * selection, notice flag, update build, subscription URL and profile. The password must not appear
 * in the file's raw bytes. A folder with no saved file must load as a fresh state.
 */
using System.Text;
using Link.Core;
using Link.Windows;
using Xunit;

namespace Link.Tests.Windows;

/// <summary>
/// Vault under a temporary application-data folder (Mono takes it from XDG_CONFIG_HOME).
/// </summary>
public sealed class VaultTests : IDisposable
{
    readonly string? saved = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
    readonly string folder = Path.Combine(Path.GetTempPath(), "link-vault-" + Guid.NewGuid().ToString("N"));

    public VaultTests() => Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", folder);
    public void Dispose() { Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", saved); if (Directory.Exists(folder)) Directory.Delete(folder, true); }

    [Fact]
    public void A_saved_state_loads_again_and_is_kept_protected()
    {
        var profiles = Profiles.Parse("trojan://secret-password@vpn.example:443#Berlin");
        Vault.Save(new AppState { Subscriptions = [new() { Name = "Мои подключения", Url = "https://sub.example/x", Profiles = profiles }], Selected = profiles[0].Id, ConnectionNoticeAccepted = true, HighestAcceptedUpdateBuild = 21 });
        // Single requires that the save wrote exactly one file in the Link folder, which is the
        // file whose bytes are searched next.
        var file = Directory.GetFiles(Path.Combine(folder, "Link")).Single();
        Assert.DoesNotContain("secret-password", Encoding.UTF8.GetString(File.ReadAllBytes(file)));
        var state = Vault.Load();
        // Comparing tuples checks all three loaded fields in one assertion and shows every value
        // if one differs.
        Assert.Equal((profiles[0].Id, true, 21), (state.Selected, state.ConnectionNoticeAccepted, state.HighestAcceptedUpdateBuild));
        var profile = state.Subscriptions.Single().Profiles.Single();
        Assert.Equal(("Berlin", "secret-password", "https://sub.example/x"), (profile.Name, profile.Parameters["password"], state.Subscriptions[0].Url));
    }

    [Fact]
    public void Without_a_saved_file_the_state_is_fresh()
    {
        var state = Vault.Load();
        // With no file, Load must give no subscriptions, no selection and the notice not accepted.
        Assert.Equal((0, null, false), (state.Subscriptions.Count, state.Selected, state.ConnectionNoticeAccepted));
    }
}
