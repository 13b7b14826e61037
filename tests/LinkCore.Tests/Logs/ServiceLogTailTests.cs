/*
 * Checks ServiceLogTail. MarkStart skips text already in the log, and ReadNewLines returns only
 * lines that end in a newline. A log that is rewritten, or a path that does not exist, causes no
 * failure.
 */
using Link.Core.Logs;
using LinkCore.Tests.Hosts;
using Xunit;

namespace LinkCore.Tests.Logs;

public class ServiceLogTailTests
{
    [Fact]
    public void ReturnsOnlyCompleteNewLines()
    {
        var path = Path.Combine(TestEnvironment.NewDir("tail"), "dorvivia.log");
        File.WriteAllText(path, "old line\n");
        var tail = new ServiceLogTail(path);
        tail.MarkStart();
        // 9 is the byte length of "old line\n": 8 characters plus the newline.
        Assert.Equal(9, tail.StartOffset);

        // "sec" has no newline yet, so it is held back until "ond\n" completes it. The CRLF ending
        // comes back without its '\r'.
        File.AppendAllText(path, "first\r\nsec");
        Assert.Equal(["first"], tail.ReadNewLines());
        File.AppendAllText(path, "ond\n");
        Assert.Equal(["second"], tail.ReadNewLines());
        Assert.Empty(tail.ReadNewLines());
    }

    [Fact]
    public void StartsOverWhenTheLogIsReplaced()
    {
        var path = Path.Combine(TestEnvironment.NewDir("tail"), "dorvivia.log");
        File.WriteAllText(path, "a long first run line\n");
        var tail = new ServiceLogTail(path);
        Assert.Single(tail.ReadNewLines());
        File.WriteAllText(path, "new run\n");
        Assert.Equal(["new run"], tail.ReadNewLines());

        // The rewritten file "new run\n" is 8 bytes long, so seeking to 1000 clamps Offset to 8.
        tail.SeekTo(1000);
        Assert.Equal(8, tail.Offset);
        Assert.Empty(new ServiceLogTail(path + ".missing").ReadNewLines());
    }
}
