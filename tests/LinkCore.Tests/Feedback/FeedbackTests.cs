/*
 * Builds feedback packages from a report, trims them to an upload size budget, and submits them
 * through CmsFeedbackTransport to a local FeedbackServer. Server points DORVIVIA_FEEDBACK_HOST at
 * the server it starts, and Transport trusts only that server's certificate. Send tests therefore
 * start a server first and then build a transport for it. Package writes into a fresh directory on
 * each call and passes FeedbackPackager a callback that fills the diagnostics folder, so every
 * test gets its own zip.
 */
using System.IO.Compression;
using System.Text.Json.Nodes;
using Link.Core.Cloud;
using Link.Core.Feedback;
using LinkCore.Tests.Hosts;
using Stubs;
using Xunit;

namespace LinkCore.Tests.Feedback;

/// <summary>Feedback packaged, trimmed and sent to the feedback stand-in (DORVIVIA_FEEDBACK_ENV=test, DORVIVIA_FEEDBACK_HOST).</summary>
public sealed class FeedbackTests
{
    /// <summary>
    /// The first field, 2.1.0, reappears in the "[Liquid 2.1.0]" prefix of the issues text that the
    /// send test checks.
    /// </summary>
    static readonly FeedbackContext Context = new("2.1.0", "en", "5.3.7", "Windows 11", new FeedbackGlasses("1101", "DORVIVIA Luma Ultra", "1.2"));

    static FeedbackPackage Package(FeedbackKind kind = FeedbackKind.Problem, int logBytes = 1000)
    {
        var dir = TestEnvironment.NewDir("feedback");
        var log = Path.Combine(dir, "app.log");
        File.WriteAllText(log, "app log");
        // The summary is padded with spaces to check trimming. The attachment list names the same
        // log twice plus a path that does not exist, yet the zip holds a single
        // attachments/app.log.
        var report = new FeedbackReport(kind, "  Glasses go dark  ", "The picture drops out.", "Plug in, wait", FeedbackFrequency.Sometimes, "me@example.com", [log, log, Path.Combine(dir, "missing.txt")]);
        // The callback is handed the directory to fill, and everything written there lands under
        // diagnostics/ in the zip. logBytes sets the size of the random log, which the trimming
        // test raises.
        return FeedbackPackager.Build(report, Context, Path.Combine(dir, "out"), d =>
        {
            Directory.CreateDirectory(Path.Combine(d, "logs"));
            File.WriteAllText(Path.Combine(d, "state.json"), "{}");
            // Random bytes do not compress, so the log keeps its size in the zip.
            File.WriteAllBytes(Path.Combine(d, "logs", "dorvivia.log"), System.Security.Cryptography.RandomNumberGenerator.GetBytes(logBytes));
        });
    }

    /// <summary>
    /// maxBytes defaults to 1 &lt;&lt; 20, which is 1,048,576 bytes. sources is the set of source
    /// ids the server accepts, and the refusal test uses it to reject the transport's source.
    /// </summary>
    static async Task<FeedbackServer> Server(long maxBytes = 1 << 20, params int[] sources)
    {
        var server = await FeedbackServer.StartAsync(TestEnvironment.NewDir("feedback-server"), "cloud-ak", new HashSet<int>(sources), maxBytes);
        Environment.SetEnvironmentVariable("DORVIVIA_FEEDBACK_HOST", server.Host);
        return server;
    }

    /// <summary>
    /// A null budget is passed through as is. The resolver gets CloudKeys.Empty and a display
    /// language fixed to zh-CN.
    /// </summary>
    static CmsFeedbackTransport Transport(FeedbackServer server, long? budget = null)
        => new("cloud-ak", new RegionResolver(CloudKeys.Empty, displayLanguage: () => "zh-CN"), StubTls.Trusting(server.Certificate), budget) { TestEnvironment = true };

    [Fact]
    public void PackagesTheReportWithItsAttachmentsAndDiagnostics()
    {
        var package = Package();
        using var zip = ZipFile.OpenRead(package.ZipPath);
        // Entry names are normalised to forward slashes and sorted, so the check does not depend
        // on the separator or order in which the zip was written.
        Assert.Equal(["attachments/app.log", "diagnostics/logs/dorvivia.log", "diagnostics/state.json", "feedback.json"], zip.Entries.Select(e => e.FullName.Replace('\\', '/')).Order());
        var json = JsonNode.Parse(zip.GetEntry("feedback.json")!.Open())!;
        // The JSON stores kind and frequency in lower case and the trimmed summary. diagnostics is
        // true because a diagnostics callback filled the folder.
        Assert.Equal(("problem", "sometimes", "Glasses go dark", true), ((string?)json["kind"], (string?)json["frequency"], (string?)json["summary"], (bool?)json["diagnostics"]));
        Assert.Equal("Glasses go dark", package.Report!.Summary);
    }

    [Fact]
    public void ASuggestionCarriesNoStepsOrFrequency()
    {
        var package = Package(FeedbackKind.Suggestion);
        Assert.Equal((null, null), (package.Report!.Steps, package.Report.Frequency));
        // For the Problem kind the send test finds "How often: Sometimes" in this text. For a
        // suggestion the line is absent and both fields are null.
        Assert.DoesNotContain("How often", CmsFeedbackTransport.IssuesText(package.Report, Context));
    }

    [Fact]
    public void TrimsThePackageToTheUploadBudget()
    {
        // 500 KiB of random bytes cannot fit a 64 KiB budget of 65,536 bytes, so the big log has
        // to be cut while the three small entries survive.
        var package = Package(logBytes: 500 * 1024);
        var target = Path.Combine(TestEnvironment.NewDir("upload"), "upload.zip");

        var upload = FeedbackUpload.Build(package.ZipPath, target, 64 * 1024);

        Assert.True(new FileInfo(target).Length <= 64 * 1024);
        // The big log may be truncated or dropped, so the two lists are joined. The assertion only
        // requires that it is the sole entry touched.
        Assert.Equal(["diagnostics/logs/dorvivia.log"], upload.Truncated.Concat(upload.Dropped));
        using var zip = ZipFile.OpenRead(target);
        Assert.All(new[] { "feedback.json", "attachments/app.log", "diagnostics/state.json" }, name => Assert.NotNull(zip.GetEntry(name)));
    }

    [Fact]
    public async Task SendsThePackageAndGetsItsReference()
    {
        await using var server = await Server(1 << 20, CmsFeedbackTransport.LiquidSource);
        var package = Package();

        // The server numbers stored reports from FB-000001 in its fresh data directory and writes
        // each one as a JSON file of that name.
        var outcome = await FeedbackChannel.SubmitAsync(package, Transport(server));

        Assert.Equal((true, "FB-000001", null), (outcome.Delivered, outcome.Reference, outcome.SendError));
        var stored = JsonNode.Parse(File.ReadAllText(Path.Combine(server.DataDir, "FB-000001.json")))!;
        Assert.Equal(("me@example.com", 7), ((string?)stored["email"], (int?)stored["source"]));
        // The issues text starts with the app tag, the kind in brackets and the trimmed summary.
        Assert.StartsWith("[Liquid 2.1.0] [Problem] Glasses go dark", (string?)stored["issues"]);
        Assert.Contains("How often: Sometimes", (string?)stored["issues"]);
        // The deployed transport is made from the stored cloud key; without one there is none.
        Assert.Equal(CloudKeys.Shared["cloud.ak"] is null, FeedbackChannel.Transport is null);
    }

    /// <summary>
    /// A 100-byte server limit makes any package Oversized. A server that takes only WindowsSource
    /// refuses the Liquid-sourced upload as SourceNotSupported. In both cases SendError is set and
    /// nothing is stored.
    /// </summary>
    [Theory]
    [InlineData(100, CmsFeedbackTransport.LiquidSource, FeedbackSendFailure.Oversized)]
    [InlineData(1 << 20, CmsFeedbackTransport.WindowsSource, FeedbackSendFailure.SourceNotSupported)]
    public async Task RefusalsComeBackAsTheirKindOfFailure(long maxBytes, int takes, FeedbackSendFailure failure)
    {
        await using var server = await Server(maxBytes, takes);

        var outcome = await FeedbackChannel.SubmitAsync(Package(), Transport(server));

        Assert.Equal((false, failure), (outcome.Delivered, ((FeedbackSendException)outcome.Error!).Failure));
        Assert.NotNull(outcome.SendError);
        Assert.Empty(Directory.GetFiles(server.DataDir, "FB-*"));
    }

    [Fact]
    public async Task WithoutATransportNothingIsSent()
    {
        // With no transport, the outcome is not delivered but carries neither a reference nor a
        // send error.
        var outcome = await FeedbackChannel.SubmitAsync(Package(), null);
        Assert.Equal((false, null, null), (outcome.Delivered, outcome.Reference, outcome.SendError));
    }
}
