// Stand-in for cp.cloudflare.com, the address of Tunnel's full-tunnel check: on 127.0.0.1 it answers
// GET /generate_204 with 204 No Content (anything else 404), until Enter or Ctrl+C.
// TunnelCheck [--port 8788]; point the app at it with LINK_TUNNEL_CHECK=http://127.0.0.1:8788/generate_204.
using System.Net;

var port = Array.IndexOf(args, "--port") is var i and >= 0 && i + 1 < args.Length ? int.Parse(args[i + 1]) : 8788;
using var listener = new HttpListener();
listener.Prefixes.Add($"http://127.0.0.1:{port}/");
listener.Start();
_ = Task.Run(async () =>
{
    while (listener.IsListening)
    {
        var context = await listener.GetContextAsync();
        var path = context.Request.Url!.AbsolutePath;
        context.Response.StatusCode = context.Request.HttpMethod == "GET" && path == "/generate_204" ? 204 : 404;
        Console.WriteLine($"{context.Request.HttpMethod} {path} {context.Response.StatusCode}");
        context.Response.Close();
    }
});
Console.WriteLine($"Tunnel check stand-in on http://127.0.0.1:{port}/: LINK_TUNNEL_CHECK=http://127.0.0.1:{port}/generate_204");
if (Console.IsInputRedirected) Thread.Sleep(Timeout.Infinite); else Console.ReadLine();
