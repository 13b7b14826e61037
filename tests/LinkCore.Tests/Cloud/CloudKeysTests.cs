/*
 * Tests CloudKeys both from a keys file named by the DORVIVIA_CLOUD_KEYS environment variable and
 * from its encoded embedded form. The first test sets that variable for the process and puts back
 * its earlier value in finally, so later tests see the environment as it was.
 */
using Link.Core.Cloud;
using LinkCore.Tests.Hosts;
using Xunit;

namespace LinkCore.Tests.Cloud;

public sealed class CloudKeysTests
{
    [Fact]
    public void LoadsTheKeysFileTheEnvironmentNames()
    {
        var file = Path.Combine(TestEnvironment.NewDir("keys"), CloudKeys.FileName);
        // The text mixes a comment line, CRLF and LF endings, an upper-case key, spaces around
        // '=', a blank line and a line with no '='. The load must still yield ak-1 and sk-1 and
        // must not fail on the bad line.
        File.WriteAllText(file, "# cloud\r\nCLOUD.AK = ak-1\r\ncloud.sk=sk-1\r\n\r\nplace.ak=pa\nbroken line\n");
        var before = Environment.GetEnvironmentVariable("DORVIVIA_CLOUD_KEYS");
        Environment.SetEnvironmentVariable("DORVIVIA_CLOUD_KEYS", file);
        try
        {
            var keys = CloudKeys.Load();
            Assert.Equal((file, "ak-1", "sk-1"), (keys.Source, keys[CloudKeys.CloudAk], keys[CloudKeys.CloudSk]));
            Assert.True(keys.Has(CloudKeys.CloudAk, CloudKeys.CloudSk));
            // place.ak is present but its partner is not, so PlacePair stays null instead of being
            // half-filled.
            Assert.Null(keys.PlacePair);   // place.sk is missing
        }
        finally { Environment.SetEnvironmentVariable("DORVIVIA_CLOUD_KEYS", before); }
    }

    [Fact]
    public void TheEmbeddedFormDecodesToTheSameTable()
    {
        // Encode then Decode round-trips the same key table, and Source reads "assembly" for the
        // decoded form. Input that is not valid base64 gives null rather than an exception.
        var keys = CloudKeys.Decode(CloudKeys.Encode("place.ak=pa\r\nplace.sk=ps\r\n"))!;
        Assert.Equal(("assembly", ("pa", "ps")), (keys.Source, keys.PlacePair!.Value));
        Assert.Null(CloudKeys.Decode("not base64!"));
    }
}
