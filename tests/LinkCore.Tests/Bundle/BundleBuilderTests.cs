/*
 * Tests BundleBuilder, PrivacyScrubber and CrashEvidence. Session builds a host with Luma Ultra
 * glasses and a glasses display and starts a tail of the service log. It records events out of
 * time order, a timeline entry with a user-profile path and an email address, and one render-log
 * block; SessionAnalyzerTests reuses it. The bundle test checks the zip's entries, what
 * SessionReport reads back, and that paths and addresses are scrubbed from the written files.
 */
using System.IO.Compression;
using Link.Core;
using Link.Core.Benchmark;
using Link.Core.Bundle;
using Link.Core.Checks;
using Link.Core.Hosts;
using Link.Core.Logs;
using Link.Core.Monitoring;
using Link.Core.Reports;
using Link.Core.Runtime;
using LinkCore.Tests.Benchmark;
using LinkCore.Tests.Hosts;
using Xunit;

namespace LinkCore.Tests.Bundle;

public sealed class BundleBuilderTests
{
    /// <summary>A session as DiagnosticSession leaves it: events, a timeline and the service log's tail.</summary>
    internal static (TestDeviceHost Host, SessionRecord Record, ServiceLogTail Tail) Session(string id, SessionOutcome outcome = SessionOutcome.Completed)
    {
        var host = new TestDeviceHost();
        host.Usb.Add(TestDeviceHost.LumaUltra());
        host.Displays.Add(new DisplayInfo(@"\\.\DISPLAY2", "DORVIVIA Luma", 3840, 1200, 60, false, "GPU A"));
        SessionFixture.ServiceLog("service start");
        var tail = new ServiceLogTail(LinkPaths.ServiceLog);
        // MarkStart falls between the first service log line and the render-log line that follows
        // it.
        tail.MarkStart();
        var start = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var record = new SessionRecord { SessionId = id, Plan = TestPlan.Standard(), Runtime = SessionFixture.Runtime, Outcome = outcome, EndedUtc = DateTime.UtcNow.AddSeconds(30) };
        // The unplug is stamped 2 s after start but added before the launch at 1 s. The report is
        // expected to list events by time.
        record.Events.Add(new SessionEvent(start + 2000, "glasses.usb", "glasses unplugged", true, "glasses.usb.unplugged"));
        record.Events.Add(new SessionEvent(start + 1000, "app", "Device Benchmark started", false, "app.launched", new Dictionary<string, string> { ["app"] = "Device Benchmark" }));
        // The logged path lies under the user profile and the text holds an email, and both must
        // be scrubbed from timeline.jsonl.
        record.Log("launch", Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "apps", "bench.exe") + " by someone@example.com");
        SessionFixture.ServiceLog("[RENDER_LOG] app fps=60");
        record.RenderLog.Feed(["[RENDER_LOG] ===== BEGIN #1 12:00:01 =====", "[RENDER_LOG] app fps=60 late=0 ontime=90", "[RENDER_LOG] ===== END #1 ====="]);
        return (host, record, tail);
    }

    [Fact]
    public void BuildsTheSessionFolderAndZipThatTheReportReads()
    {
        var (host, record, tail) = Session("bundle-" + Guid.NewGuid().ToString("N")[..6]);
        var checks = new Dictionary<string, CheckResult> { ["port.command"] = CheckResult.Pass("free") };
        host.Power = new PowerInfo(true, false, 40, "Power saver", PowerPlanKind.PowerSaver);
        var exe = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "apps", "tool.exe");
        // Events[0] is the unplug at start + 2000, so this launch failure at start + 2001 sorts
        // last. Together with the unplug it gives the two problem events the KPIs count.
        record.Events.Add(new SessionEvent(record.Events[0].EpochMs + 1, "app", $"{exe} could not start for someone@example.com", true, "app.launchFailed", new Dictionary<string, string> { ["exe"] = exe }));

        var result = new BundleBuilder(host, new LinkSettings { InstallId = "install-1" })
            .Build(record, new RuntimeSnapshot(null, null, []), checks, tail, "felt fine", new UserFeedback(true, null, false));

        // Inside the zip, every entry sits under a folder named after the session id.
        using (var zip = ZipFile.OpenRead(result.ZipPath))
            foreach (var name in new[] { "summary.json", "device.json", "runtime.json", "events.jsonl", "timeline.jsonl", "note.txt", "analysis.json" })
                Assert.Contains(zip.Entries, e => e.FullName == $"{record.SessionId}/{name}");
        var report = SessionReport.Load(result.Directory, imported: false);
        Assert.Equal(["app.launched", "glasses.usb.unplugged", "app.launchFailed"], report.Events.Select(e => e.Code));
        Assert.Equal(("completed", 2, "felt fine"), (report.Outcome, report.Kpis!.ProblemEvents, report.Note));
        Assert.Equal(new UserFeedback(true, null, false), report.Feedback);
        Assert.Equal(("test", "DORVIVIA Luma Ultra", "PowerSaver"), (report.Os, report.GlassesModel, report.PowerPlan));
        // The host has one display, and it is expected to be recognized as the glasses.
        Assert.True(Assert.Single(report.Displays).IsGlasses);
        Assert.NotNull(result.Analysis);

        // The profile path and email came in through the timeline entry and the launch-failure
        // event, so both files are checked.
        foreach (var name in new[] { "timeline.jsonl", "events.jsonl" })
        {
            var text = File.ReadAllText(Path.Combine(result.Directory, name));
            Assert.DoesNotContain(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), text);
            Assert.DoesNotContain("someone@example.com", text);
        }

        // Without a service log tail the bundle is still built, with no service log in it.
        var untailed = new BundleBuilder(host, new LinkSettings()).Build(record, new RuntimeSnapshot(null, null, []), null, null, "");
        Assert.True(File.Exists(untailed.ZipPath));
    }

    [Theory]
    [InlineData(@"C:\Users\alice\AppData\Local\x.log", @"C:\Users\<user>\AppData\Local\x.log")]
    [InlineData(@"{""p"":""C:\\Users\\alice\\x""}", @"{""p"":""C:\\Users\\<user>\\x""}")]
    [InlineData("/home/alice/.config", "/home/<user>/.config")]
    [InlineData("mail bob.smith@corp.example now", "mail <email> now")]
    public void TheScrubberTakesOutUserNamesAndAddresses(string text, string scrubbed) => Assert.Equal(scrubbed, PrivacyScrubber.Scrub(text));

    [Fact]
    public void CrashEvidenceCountsTheEventsOfTheSessionWindow()
    {
        var (host, record, _) = Session("crash-" + Guid.NewGuid().ToString("N")[..6], SessionOutcome.Failed);
        // The event log answers only the Application log's Application Error query, with two
        // events, and every other query gets null. The summary therefore expects 2 and zeros
        // elsewhere.
        host.EventLog = (log, xpath) => log == "Application" && xpath.Contains("Application Error")
            ? "<Events><Event><System/></Event><Event><System/></Event></Events>" : null;
        var dir = TestEnvironment.NewDir("crash");

        var evidence = CrashEvidence.Collect(host, record, dir);

        Assert.Equal(new CrashEvidenceSummary(2, 0, 0, 0, 0), evidence);
        // Collect writes its evidence files under a crash folder inside the directory it is given.
        Assert.True(File.Exists(Path.Combine(dir, "crash", "application-events.xml")));
    }
}
