namespace Link.Core.Localization;

using System.Text.RegularExpressions;

// What a failed recording says in this machine's language, and which failures end the recording.
public static class RecordingErrorText
{
    // Every error ends the recording except the camera one.
    public static bool IsFatal( string? error ) =>
        !string.IsNullOrWhiteSpace( error ) && !error.Contains( "recording what the left eye sees", StringComparison.OrdinalIgnoreCase );

    /// <summary>
    /// Order matters: the first phrase found decides the text, so the camera check is ahead of the
    /// others and a specific cause beats the generic HRESULT case.
    /// </summary>
    public static string Describe( string? error )
    {
        if ( string.IsNullOrWhiteSpace( error ) )
        {
            // Empty input gives an empty string and not the unknown-error text, matching IsFatal,
            // which calls a blank error non-fatal.
            return "";
        }

        if ( error.Contains( "recording what the left eye sees", StringComparison.OrdinalIgnoreCase ) )
        {
            return L.T( "recording.error.camera" );
        }

        if ( error.Contains( "Videos folder", StringComparison.OrdinalIgnoreCase ) )
        {
            return L.T( "recording.error.folder" );
        }

        if ( error.Contains( "encoder stopped answering", StringComparison.OrdinalIgnoreCase )
            || error.Contains( "Finalize", StringComparison.OrdinalIgnoreCase ) )
        {
            return L.T( "recording.error.incomplete" );
        }

        if ( error.Contains( "Liquid stopped answering", StringComparison.OrdinalIgnoreCase ) )
        {
            return L.T( "recording.error.hub" );
        }

        // Any other HRESULT: the code is shown as written, split into write and start failures.
        string hresult = Regex.Match( error, "0x[0-9a-fA-F]{8}" ).Value;

        if ( hresult.Length > 0 )
        {
            return L.F(
                error.Contains( "WriteSample", StringComparison.OrdinalIgnoreCase ) ? "recording.error.write" : "recording.error.start",
                hresult );
        }

        return L.T( "recording.error.unknown" );
    }
}
