/*
 * Checks RecordingErrorText against sample recording error strings. Describe must pick the right
 * localized text, and IsFatal must say whether the error ends the recording.
 */
using Link.Core.Localization;
using Xunit;

namespace LinkCore.Tests.Localization;

public class RecordingErrorTextTests
{
    [Theory]
    [InlineData("failed recording what the left eye sees", "recording.error.camera", false)]
    [InlineData("cannot write to the Videos folder 0x80070005", "recording.error.folder", true)]
    [InlineData("Finalize failed", "recording.error.incomplete", true)]
    [InlineData("WriteSample returned 0x80004005", "recording.error.write", true)]
    [InlineData("MFStartup returned 0xC00D36B4", "recording.error.start", true)]
    [InlineData("something else", "recording.error.unknown", true)]
    [InlineData("  ", "", false)]
    public void NamesTheFailureAndWhetherItEndsTheRecording(string error, string key, bool fatal)
    {
        // The first 0x-prefixed eight-digit hex code in the error, or an empty string, is the
        // argument the expected text is formatted with. A blank error must describe as empty.
        var hresult = System.Text.RegularExpressions.Regex.Match(error, "0x[0-9a-fA-F]{8}").Value;
        Assert.Equal(key.Length == 0 ? "" : L.F(key, hresult), RecordingErrorText.Describe(error));
        Assert.Equal(fatal, RecordingErrorText.IsFatal(error));
    }
}
