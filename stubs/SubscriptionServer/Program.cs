// Stand-in for a subscription server: serves a folder over https on 127.0.0.1 until Enter or Ctrl+C.
// SubscriptionServer [--port 8443] [--folder samples/subscriptions] [--tls stubs/SubscriptionServer/tls]
string? Arg(string name) => Array.IndexOf(args, name) is var i and >= 0 && i + 1 < args.Length ? args[i + 1] : null;
using var server = new Stubs.SubscriptionServer(Arg("--folder") ?? "samples/subscriptions", Arg("--tls") ?? "stubs/SubscriptionServer/tls", int.Parse(Arg("--port") ?? "8443"));
Console.WriteLine($"Subscription server stand-in on {server.Address}");
if (Console.IsInputRedirected) Thread.Sleep(Timeout.Infinite); else Console.ReadLine();
