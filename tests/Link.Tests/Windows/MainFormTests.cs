/*
 * Checks that MainForm's background refresh moves on past a subscription it cannot reach. Two
 * overdue subscriptions are saved through Vault: one at localhost port 1 and one at a local
 * listener. The test fires the form's private refresh timer by reflection until the listener sees
 * a connection. The constructor points XDG_CONFIG_HOME at a fresh temporary folder, and Dispose
 * restores the old value and deletes the folder.
 */
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Windows.Forms;
using Link.Core;
using Link.Windows;
using Xunit;

namespace Link.Tests.Windows;

/// <summary>The main window under Xvfb, with its state in a temporary application-data folder.</summary>
public sealed class MainFormTests : IDisposable
{
    readonly string? saved = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
    readonly string folder = Path.Combine(Path.GetTempPath(), "link-form-" + Guid.NewGuid().ToString("N"));

    public MainFormTests() => Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", folder);
    public void Dispose() { Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", saved); if (Directory.Exists(folder)) Directory.Delete(folder, true); }

    [Fact]
    public void A_subscription_that_fails_to_refresh_does_not_hold_up_the_next_one()
    {
        var server = new TcpListener(IPAddress.Loopback, 0);
        server.Start();
        var overdue = DateTime.Now.AddHours(-2);
        Vault.Save(new AppState { Subscriptions = [new() { Name = "down", Url = "https://localhost:1/", Updated = overdue }, new() { Name = "up", Url = $"https://localhost:{((IPEndPoint)server.LocalEndpoint).Port}/", Updated = overdue }] });
        using var form = new MainForm();
        // OnTick is protected, so reflection is the only way the test can raise a tick without
        // waiting on the timer's real interval.
        var refresh = (System.Windows.Forms.Timer)typeof(MainForm).GetField("refresh", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(form);
        var tick = typeof(System.Windows.Forms.Timer).GetMethod("OnTick", BindingFlags.NonPublic | BindingFlags.Instance)!;

        // Background ticks, one a second: the first tries "down", which is refused; the next must go on to "up".
        var asked = server.AcceptTcpClientAsync();
        for (var i = 0; i < 100 && !asked.IsCompleted; i++)
        {
            // At 50 ms a step, i % 20 fires a tick about once a second, at most five ticks in the
            // five-second loop. DoEvents lets the form's queued work run on this thread between
            // them.
            if (i % 20 == 0) tick.Invoke(refresh, [EventArgs.Empty]);
            Application.DoEvents();
            Thread.Sleep(50);
        }
        server.Stop();
        Assert.True(asked.IsCompleted);
    }
}
