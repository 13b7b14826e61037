// Stand-in for the glasses firmware cloud, run on its own: FirmwareCloud [--port N] [--data DIR]. See FirmwareCloudServer.cs.
using FirmwareCloud;

var port = 0; var data = Path.Combine(Environment.CurrentDirectory, "firmware-cloud");
for (var i = 0; i + 1 < args.Length; i += 2)
    if (args[i] == "--port") port = int.Parse(args[i + 1]);
    else if (args[i] == "--data") data = args[i + 1];
await using var server = await FirmwareCloudServer.StartAsync(data, port);
Console.WriteLine($"firmware cloud stand-in on https://{server.Host} (DORVIVIA_FW_HOSTS={server.Host}); certificate {Path.Combine(data, "cloud.crt")}");
await Task.Delay(Timeout.Infinite);
