// Stand-in for the feedback route, run on its own: Feedback --ak AK [--source N ..] [--port N] [--data DIR] [--max-bytes N].
// See FeedbackServer.cs. Point the transport at it with DORVIVIA_FEEDBACK_ENV=test and DORVIVIA_FEEDBACK_HOST=<printed host>.
using Stubs;

var port = 0; var data = Path.Combine(Environment.CurrentDirectory, "feedback"); var ak = ""; var sources = new HashSet<int>(); long max = 1 << 20;
for (var i = 0; i + 1 < args.Length; i += 2)
    switch (args[i])
    {
        case "--port": port = int.Parse(args[i + 1]); break;
        case "--data": data = args[i + 1]; break;
        case "--ak": ak = args[i + 1]; break;
        case "--source": sources.Add(int.Parse(args[i + 1])); break;
        case "--max-bytes": max = long.Parse(args[i + 1]); break;
    }
if (sources.Count == 0) sources = [2, 7];
await using var server = await FeedbackServer.StartAsync(data, ak, sources, max, port);
Console.WriteLine($"feedback stand-in: DORVIVIA_FEEDBACK_ENV=test DORVIVIA_FEEDBACK_HOST={server.Host}; certificate {Path.Combine(data, "feedback.crt")}");
await server.WaitForShutdownAsync();
