// Stand-in for Link's update server: offers the installer stand-in on 127.0.0.1 until Enter or Ctrl+C.
// UpdateServer [--port 8787] [--build 21] [--version 0.2.1] [--installer stubs/Installer/bin/Debug/Installer.exe] [--tamper]
// --build 20 (the app's own build) offers no newer build; --tamper changes the installer after signing.
string? Arg(string name) => Array.IndexOf(args, name) is var i and >= 0 && i + 1 < args.Length ? args[i + 1] : null;
var installer = File.ReadAllBytes(Arg("--installer") ?? "stubs/Installer/bin/Debug/Installer.exe");
using var server = new Stubs.UpdateServer(int.Parse(Arg("--port") ?? "8787"));
server.Publish(int.Parse(Arg("--build") ?? "21"), Arg("--version") ?? "0.2.1", installer);
if (args.Contains("--tamper")) server.Files["updates/Link-setup.exe"][installer.Length / 2] ^= 1;
Console.WriteLine($"Update server stand-in on {server.Address}: LINK_UPDATE_SERVER={server.Address}");
if (Console.IsInputRedirected) Thread.Sleep(Timeout.Infinite); else Console.ReadLine();
