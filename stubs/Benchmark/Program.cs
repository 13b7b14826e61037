// Stand-in for the Device Benchmark program that Link.Core.Benchmark.DiagnosticSession launches and drives over
// BenchmarkClient's TCP line protocol: one command line in, one reply line out, one connection per command, on
// 127.0.0.1:<port> (BENCHMARK_PORT, default 7777 as LinkSettings.BenchmarkPort). Written from what the session sends:
//   status            -> "OK mode=<Idle|Auto|Manual> stage=<..> wl=i/n rung=r/m load=N fps=F stageSec=S done=D unsaved=yes|no panelHz=H"
//   auto              -> starts the scored run: every workload climbs its load rungs, one step each BENCHMARK_STEP_MS (1000)
//   mixed|burn|quest N, split N D [B] -> a manual load; stop -> back to idle; quit -> writes the report and exits
// The report is JSON in BENCHMARK_REPORTS (default: the folder the runtime keeps reports in), named in the quit reply
// as "OK wrote <path>", in the shape BenchmarkReportFile reads: the baseline stage's fps and, per workload of the
// auto run, its rungs and knee (the last load that held 85% of the baseline). Unknown or malformed commands answer "ERR ...".
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;

var port = int.TryParse(Environment.GetEnvironmentVariable("BENCHMARK_PORT"), out var p) ? p : 7777;
var stepMs = int.TryParse(Environment.GetEnvironmentVariable("BENCHMARK_STEP_MS"), out var s) ? s : 1000;
var reports = Environment.GetEnvironmentVariable("BENCHMARK_REPORTS") is { Length: > 0 } r ? r
    : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DORVIVIA", "Liquid", "Runtime", "reports");
string[] workloads = ["cpu", "gpu", "mixed"];
const int Rungs = 2;
const int PanelHz = 90;

var gate = new object();
var mode = "Idle"; var stage = "idle"; var load = 0; var done = 0; var unsaved = false;
var clock = Stopwatch.StartNew(); var stageStart = TimeSpan.Zero; var autoStart = TimeSpan.Zero;
var results = new List<object>();
double? baselineFps = null;

// Where the auto run stands: step k of workloads × rungs, measured since "auto".
(int Wl, int Rung, bool Finished) AutoPosition()
{
    var step = (int)((clock.Elapsed - autoStart).TotalMilliseconds / stepMs);
    return step >= workloads.Length * Rungs ? (workloads.Length, Rungs, true) : (step / Rungs + 1, step % Rungs, false);
}
double Fps(int atLoad) => Math.Round(PanelHz - atLoad * 0.3, 1);   // the heavier the load, the slower the frame rate
int RungLoad(int rung) => 100 * (rung + 1) / Rungs;

// One workload as the auto run climbed it: each rung's load and frame times, and where it stopped holding the baseline.
object Workload(string name)
{
    var rungs = Enumerable.Range(0, Rungs).Select(RungLoad).Select(l => new { load = l, appFps = Fps(l), frameP50Ms = Math.Round(1000 / Fps(l), 2), frameP99Ms = Math.Round(1250 / Fps(l), 2), bottleneck = name.ToUpperInvariant() }).ToList();
    var held = rungs.TakeWhile(g => g.appFps >= baselineFps * 0.85).ToList();
    var knee = held.LastOrDefault();
    return new { id = name, displayName = name, unit = "%", phase = name, kneeLoad = held.Count < rungs.Count ? knee?.load ?? 0 : (int?)null, bottleneckAtKnee = knee?.bottleneck, rungs };
}

string Status()
{
    lock (gate)
    {
        var wl = 0; var rung = 0;
        if (mode == "Auto")
        {
            var (w, rg, finished) = AutoPosition();
            if (finished)
            {
                // The run ends: the scored results wait to be written by quit.
                baselineFps = Fps(RungLoad(0));
                foreach (var name in workloads) results.Add(Workload(name));
                done = workloads.Length; mode = "Idle"; stage = "idle"; unsaved = true; load = 0; stageStart = clock.Elapsed;
            }
            else { wl = w; rung = rg; load = RungLoad(rg); stage = rg == 0 && w == 1 ? "baseline" : "sweep"; done = w - 1; }
        }
        var workload = wl > 0 ? workloads[wl - 1] : "-";
        return string.Create(CultureInfo.InvariantCulture,
            $"OK mode={mode} stage={stage} workload={workload} wl={wl}/{(mode == "Auto" ? workloads.Length : 0)} rung={rung}/{(mode == "Auto" ? Rungs : 0)} load={load} fps={(mode == "Idle" ? "-" : Fps(load).ToString(CultureInfo.InvariantCulture))} stageSec={(int)(clock.Elapsed - stageStart).TotalSeconds} done={done} unsaved={(unsaved ? "yes" : "no")} panelHz={PanelHz}");
    }
}

string Manual(string kind, string[] a, int min, int max)
{
    if (a.Length - 1 < min || a.Length - 1 > max || !a.Skip(1).All(x => int.TryParse(x, out var n) && n is >= 0 and <= 100000))
        return $"ERR usage: {kind}";
    lock (gate) { mode = "Manual"; stage = kind; load = Math.Min(100, int.Parse(a[1])); stageStart = clock.Elapsed; }
    return "OK";
}

string WriteReport()
{
    lock (gate)
    {
        Directory.CreateDirectory(reports);
        var path = Path.Combine(reports, $"benchmark-{DateTime.Now:yyyyMMdd-HHmmss}.json");
        File.WriteAllText(path, JsonSerializer.Serialize(new { schemaVersion = 1, timestampUtc = DateTime.UtcNow, xr = new { refreshHz = PanelHz }, budgetMs = Math.Round(1000.0 / PanelHz, 2), baseline = new { appFps = baselineFps }, workloads = results }));
        unsaved = false;
        return path;
    }
}

var listener = new TcpListener(IPAddress.Loopback, port);
listener.Start();
var quit = new CancellationTokenSource();
while (!quit.IsCancellationRequested)
{
    using var client = await listener.AcceptTcpClientAsync(quit.Token);
    using var stream = client.GetStream();
    using var reader = new StreamReader(stream);
    using var writer = new StreamWriter(stream) { AutoFlush = true, NewLine = "\n" };
    var line = (await reader.ReadLineAsync())?.Trim() ?? "";
    var a = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    var reply = a.FirstOrDefault()?.ToLowerInvariant() switch
    {
        "status" => Status(),
        "auto" => Run(() => { mode = "Auto"; autoStart = stageStart = clock.Elapsed; done = 0; results.Clear(); baselineFps = null; }),
        "mixed" or "burn" or "quest" => Manual(a[0].ToLowerInvariant(), a, 1, 1),
        "split" => Manual("split", a, 2, 3),
        "stop" => Run(() => { mode = "Idle"; stage = "idle"; load = 0; stageStart = clock.Elapsed; }),
        "quit" => "OK wrote " + WriteReport(),
        null => "ERR empty command",
        _ => "ERR unknown command " + a[0],
    };
    await writer.WriteLineAsync(reply);
    if (reply.StartsWith("OK wrote")) quit.Cancel();
}
listener.Stop();

string Run(Action change) { lock (gate) change(); return "OK"; }
