/*
 * Uses temporary folders to check how logs written by other programs are found. It covers recent
 * Unity player logs under a LocalLow-style root, a player log located through a game's app.info,
 * and which WebXR console log path is preferred.
 */
using Link.Core;
using Link.Core.Logs;
using LinkCore.Tests.Hosts;
using Xunit;

namespace LinkCore.Tests.Logs;

public class AppLogsTests
{
    [Fact]
    public void FindsTheRecentUnityLogsAndTheExeThatWroteThem()
    {
        var localLow = TestEnvironment.NewDir("LocalLow");
        var product = Directory.CreateDirectory(Path.Combine(localLow, "Beat Games", "Beat Saber")).FullName;
        // The Mono path line points into the game's folder, and the expected exe name is taken
        // from that folder.
        File.WriteAllLines(Path.Combine(product, "Player.log"), ["Mono path[0] = 'C:/Games/Beat Saber/Beat Saber_Data/Managed'"]);
        var old = Path.Combine(product, "Player-prev.log");
        File.WriteAllText(old, "old");
        // This log is backdated two days, so it falls before the one-hour cutoff and is left out.
        // Only Player.log is found.
        File.SetLastWriteTimeUtc(old, DateTime.UtcNow.AddDays(-2));

        var log = Assert.Single(AppLogs.RecentUnity(localLow, DateTime.UtcNow.AddHours(-1)));
        Assert.Equal(("Beat Games - Beat Saber", "Beat Saber.exe"), (log.Name, log.ExeName));
        // A root that does not exist yields an empty list.
        Assert.Empty(AppLogs.RecentUnity(Path.Combine(localLow, "missing"), DateTime.MinValue));
    }

    [Fact]
    public void FindsAPlayersLogFromItsAppInfo()
    {
        var game = TestEnvironment.NewDir("game");
        var exe = Path.Combine(game, "Demo.exe");
        Directory.CreateDirectory(Path.Combine(game, "Demo_Data"));
        File.WriteAllLines(Path.Combine(game, "Demo_Data", "app.info"), ["My.Co", "Demo"]);
        var localLow = TestEnvironment.NewDir("LocalLow");
        // app.info holds the company on its first line and the product on its second. The company
        // with its dot replaced by an underscore comes first, then the company as written.
        Assert.Equal([("My_Co", "Demo"), ("My.Co", "Demo")], UnityPlayerLog.DirNames(exe));
        // No matching folder exists under LocalLow yet, so Find gives null.
        Assert.Null(UnityPlayerLog.Find(exe, localLow));

        var player = Path.Combine(Directory.CreateDirectory(Path.Combine(localLow, "My.Co", "Demo")).FullName, "Player.log");
        File.WriteAllText(player, "");
        Assert.Equal(player, UnityPlayerLog.Find(exe, localLow));
        // An exe without a matching _Data folder gives no candidate names.
        Assert.Empty(UnityPlayerLog.DirNames(Path.Combine(game, "NotUnity.exe")));
    }

    [Fact]
    public void TheWebXrLogUnderLinksDataWins()
    {
        var appData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "dorvivia-webxr-host", "webxr-console.log");
        var ours = Path.Combine(LinkPaths.LinkDataDir, "webxr-console.log");
        // The folder may not exist yet in a fresh test root, and File.Delete needs it.
        Directory.CreateDirectory(LinkPaths.LinkDataDir);
        File.Delete(ours);
        // While the file under LinkDataDir is absent, the ApplicationData path is returned. Once
        // that file exists, it wins.
        Assert.Equal(appData, AppLogs.WebXrConsoleLog);
        File.WriteAllText(ours, "");
        Assert.Equal(ours, AppLogs.WebXrConsoleLog);
        Assert.Equal(Path.Combine(LinkPaths.LinkDataDir, "webxr-console.prev.log"), AppLogs.WebXrConsolePrevious);
    }
}
