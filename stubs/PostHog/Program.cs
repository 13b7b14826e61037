// Stand-in for the PostHog batch endpoint, run on its own: PostHog --key KEY [--key KEY2] [--port N] [--data DIR].
// See PostHogServer.cs. Point AnalyticsEndpoints' hosts at the address it prints.
using Stubs;

var port = 0; var data = Path.Combine(Environment.CurrentDirectory, "posthog"); var keys = new List<string>();
for (var i = 0; i + 1 < args.Length; i += 2)
    switch (args[i])
    {
        case "--port": port = int.Parse(args[i + 1]); break;
        case "--data": data = args[i + 1]; break;
        case "--key": keys.Add(args[i + 1]); break;
    }
await using var server = await PostHogServer.StartAsync(data, keys, port);
Console.WriteLine($"PostHog stand-in on {server.Address}, events in {server.EventsPath}");
await server.WaitForShutdownAsync();
