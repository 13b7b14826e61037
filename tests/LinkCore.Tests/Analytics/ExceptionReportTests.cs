/*
 * Tests ExceptionReport and ExceptionLimiter. A .NET exception becomes $exception properties with
 * a fingerprint, and the limiter lets only PerFingerprint reports of one fingerprint through. The
 * message of an exception thrown from framework code rather than Link.Core is blanked. Thrown runs
 * an action and returns what it throws, failing if nothing is thrown.
 */
using Link.Core.Analytics;
using Link.Core.Feedback;
using Xunit;

namespace LinkCore.Tests.Analytics;

public sealed class ExceptionReportTests
{
    static Exception Thrown(Action a) { try { a(); } catch (Exception e) { return e; } throw new InvalidOperationException("did not throw"); }

    [Fact]
    public void ReportsAnExceptionUntilItsFingerprintIsLimited()
    {
        using var a = new AnalyticsFixture("http://127.0.0.1:9");
        var limiter = new ExceptionLimiter(() => a.Now);
        // A blank summary makes FeedbackPackager.Build throw an ArgumentException. Its type and
        // throwing method begin the fingerprint.
        var ours = Thrown(() => FeedbackPackager.Build(new FeedbackReport(FeedbackKind.Problem, " ", "text"), new FeedbackContext("1.0", "en", "", "", new FeedbackGlasses("", "", "")), "."));

        var props = ExceptionReport.FromDotNet(ours, handled: true, source: "hub");
        var fingerprint = ExceptionReport.Fingerprint(props);
        var sent = 0;
        // The loop makes two calls past the limit, which checks that the limiter stops the extra
        // reports. The limiter reads the fixture's Now, which does not move here.
        for (var i = 0; i < ExceptionLimiter.PerFingerprint + 2; i++)
            if (limiter.Allow(fingerprint, out _) && a.Engine.Track("$exception", props)) sent++;

        Assert.Equal(ExceptionLimiter.PerFingerprint, sent);
        Assert.StartsWith("System.ArgumentException|Link.Core.Feedback.FeedbackPackager.Build|", fingerprint);
        Assert.Equal("feedback needs a summary and a description", (string?)props["$exception_list"]![0]!["value"]);
        Assert.Contains("\"$exception_list\"", a.Engine.Recent()[0].Properties);
    }

    [Fact]
    public void AMessageFromCodeThatIsNotOursIsLeftOut()
    {
        // Reading a missing file throws FileNotFoundException from framework code. Its type is
        // kept, but its message, which names the file path, is expected to be empty.
        var foreign = Thrown(() => File.ReadAllText(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "no-such-file")));
        var item = ExceptionReport.FromDotNet(foreign, handled: false, source: "hub")["$exception_list"]![0]!;
        Assert.Equal(("System.IO.FileNotFoundException", ""), ((string?)item["type"], (string?)item["value"]));
    }
}
