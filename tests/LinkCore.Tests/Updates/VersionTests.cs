using Link.Core.Updates;
using Xunit;

namespace LinkCore.Tests.Updates;

public sealed class VersionTests
{
    /// <summary>
    /// A leading "v", a pre-release and build metadata are ignored, and parts compare numerically.
    /// An unparseable version ranks below any valid one, and two unparseable ones compare equal.
    /// </summary>
    [Theory]
    [InlineData("1.2.3", "1.2.3", 0)]
    [InlineData("v1.2.3-beta+7", "1.2.3", 0)]
    [InlineData("1.10.0", "1.9.9", 1)]
    [InlineData("1.2.3.x", "1.2.3", 0)]
    [InlineData("1.2", "0.0.1", -1)]
    [InlineData("junk", "bad", 0)]
    public void AppVersionsCompare(string a, string b, int expected) => Assert.Equal(expected, Math.Sign(AppVersion.Compare(a, b)));

    /// <summary>
    /// The "-gHASH" suffix is ignored, and the commit count after the dash ranks a build above its
    /// plain tag.
    /// </summary>
    [Theory]
    [InlineData("1.1.1-255-gb33fbf4", "1.1.1-255-gdeadbee", 0)]
    [InlineData("1.1.1-255", "1.1.1", 1)]
    [InlineData("1.1.10", "1.1.9-999", 1)]
    [InlineData("v1.1.1", "0.0.0", 0)]
    public void RuntimeVersionsCompare(string a, string b, int expected)
        => Assert.Equal(expected, Math.Sign(LiquidComponent.Compare(LiquidComponent.Runtime, a, b)));

    [Fact]
    public void VersionsAreCheckedAndShownByComponent()
    {
        // Display trims, drops the build suffix and shows an unparseable value unchanged.
        Assert.Equal("1.1.1", RuntimeVersion.Display(" 1.1.1-255-gb33fbf4 "));
        Assert.Equal("odd", RuntimeVersion.Display("odd"));
        // Webspace accepts up to four parts, and an unknown component has no valid versions.
        Assert.True(LiquidComponent.IsValidVersion(LiquidComponent.Webspace, "1.2.3.4"));
        Assert.False(LiquidComponent.IsValidVersion(LiquidComponent.Webspace, "1.2.3.4.5"));
        Assert.False(LiquidComponent.IsValidVersion("other", "1.0.0"));
        Assert.Equal(1, LiquidComponent.Compare(LiquidComponent.Webspace, "1.10", "1.9.9"));
        // The running build's own version must parse as an app version.
        Assert.True(AppVersion.TryParse(AppVersion.Current, out _));
    }
}
