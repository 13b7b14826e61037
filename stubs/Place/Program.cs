// Stand-in for the region "place" services, run on its own:
//   Place --key AK=SK [--key ..] --country 127.0.0.1=CN [--country ..] [--port N] [--data DIR]
// See PlaceServer.cs. Set LIQUID_PLACE_URL to the printed URL and DORVIVIA_PLACE_HOST to the printed host.
using Stubs;

var port = 0; var data = Path.Combine(Environment.CurrentDirectory, "place");
var keys = new Dictionary<string, string>(); var countries = new Dictionary<string, string>();
for (var i = 0; i + 1 < args.Length; i += 2)
{
    var (k, _, v) = args[i + 1].Partition('=');
    switch (args[i])
    {
        case "--port": port = int.Parse(args[i + 1]); break;
        case "--data": data = args[i + 1]; break;
        case "--key": keys[k] = v; break;
        case "--country": countries[k] = v; break;
    }
}
await using var server = await PlaceServer.StartAsync(data, keys, countries, port);
Console.WriteLine($"place stand-in: LIQUID_PLACE_URL={server.Url} DORVIVIA_PLACE_HOST={server.Host}; certificate {Path.Combine(data, "place.crt")}");
await server.WaitForShutdownAsync();

static class Text
{
    public static (string, char, string) Partition(this string s, char c)
        => s.IndexOf(c) is var i and >= 0 ? (s[..i], c, s[(i + 1)..]) : (s, c, "");
}
