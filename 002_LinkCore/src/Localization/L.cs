namespace Link.Core.Localization;

using System.Globalization;
using System.Reflection;
using System.Text.Json;

// The UI vocabulary the whole stack shares: one table per language, filled from embedded JSON maps.
//
// Resolution order: the word in the current language -> the same word in Chinese -> the key itself,
// so a missing key never shows a blank. Values may be format strings, see F.
//
// The tables are embedded resources named "strings/<language>/...": this assembly's own are read at
// start, and any other assembly adds its own through AddResources.
public static class L
{
    public const string Chinese = "zh-CN";
    public const string English = "en";

    // The languages this program offers, in the order a picker lists them; the first is the fallback.
    public static IReadOnlyList<string> Languages { get; private set; } = new[] { L.Chinese, L.English };

    /// <summary>
    /// Captured once when the type initializes, so a later change to the thread's UI culture does
    /// not move OsLanguage or SystemLanguage.
    /// </summary>
    private static readonly CultureInfo s_systemUiCulture = CultureInfo.CurrentUICulture;
    private static readonly object s_lock = new object();
    /// <summary>
    /// Language names match without case, so a resource folder "EN" fills the same table as "en";
    /// keys inside a table stay case-sensitive.
    /// </summary>
    private static readonly Dictionary<string, Dictionary<string, string>> s_tables = new Dictionary<string, Dictionary<string, string>>( StringComparer.OrdinalIgnoreCase );
    /// <summary>
    /// Holds each assembly whose resources were read, so a second AddResources call for it returns
    /// at once and never loads its tables twice.
    /// </summary>
    private static readonly HashSet<Assembly> s_loaded = new HashSet<Assembly>();

    static L()
    {
        // Loads this assembly's own tables before the first lookup, so T and Keys always see them.
        AddResources( typeof( L ).Assembly );
    }

    public static void Offer( params string[] languages )
    {
        // An empty list would leave Languages[ 0 ] with nothing to fall back to, so it is refused
        // before anything is replaced.
        if ( languages.Length == 0 )
        {
            throw new ArgumentException( "at least one language", nameof( languages ) );
        }

        // The array is kept as passed and not copied, so a caller that changes it later also
        // changes the offered list.
        Languages = languages;

        // Re-resolve the language we are already speaking against the new list.
        SetLanguage( Language );
    }

    // The resolved language: always one of `Languages`.
    public static string Language { get; private set; } = L.Chinese;
    public static event Action? LanguageChanged;

    // A language setting resolved to one that exists: either tag as written, anything else follows the system.
    public static string Resolve( string? setting )
    {
        // Any tag other than these two, null included, follows the system, so "fr" resolves like a
        // missing setting.
        string resolved = string.Equals( setting, L.Chinese, StringComparison.OrdinalIgnoreCase ) ? L.Chinese
            : string.Equals( setting, L.English, StringComparison.OrdinalIgnoreCase ) ? L.English
            : L.SystemLanguage;

        // A tag no longer offered falls back to the first entry; with only English offered,
        // "zh-CN" resolves to "en".
        return Languages.Contains( resolved ) ? resolved : Languages[ 0 ];
    }

    // The language this computer's UI culture speaks, as one of the two tags.
    public static string OsLanguage => s_systemUiCulture.TwoLetterISOLanguageName
        .Equals( "zh", StringComparison.OrdinalIgnoreCase ) ? L.Chinese : L.English;

    // The language this computer speaks, restricted to what we offer.
    public static string SystemLanguage
    {
        get
        {
            string system = OsLanguage;
            // With only English offered, a Chinese system still resolves to "en".
            return Languages.Contains( system ) ? system : Languages[ 0 ];
        }
    }

    public static void SetLanguage( string language )
    {
        // Resolving first keeps Language within Languages whatever the caller passes.
        language = Resolve( language );

        // LanguageChanged fires only on a real change, so Offer calling back in with the same
        // language raises nothing.
        if ( language == Language )
        {
            return;
        }

        Language = language;
        // Handlers run after Language is set, so they read the new value.
        LanguageChanged?.Invoke();
    }

    public static string T( string key ) => Lookup( key, Language );

    public static string T( string key, string language ) => Lookup( key, Resolve( language ) );

    private static string Lookup( string key, string language )
    {
        lock ( s_lock )
        {
            // The lock keeps a lookup from reading a table while AddResources is filling it on
            // another thread.
            if ( s_tables.TryGetValue( language, out Dictionary<string, string>? table ) && table.TryGetValue( key, out string? value ) )
            {
            return value;
            }

            // Chinese is the second choice even when it is no longer offered; a key absent there
            // too returns the key itself.
            if ( s_tables.TryGetValue( L.Chinese, out Dictionary<string, string>? fallback ) && fallback.TryGetValue( key, out string? translated ) )
            {
                return translated;
            }
        }

        return key;
    }

    // Values are format strings; an argument that does not fit shows the template, not an exception in a UI.
    public static string F( string key, params object[] args )
    {
        string template = L.T( key );

        try
        {
            // Invariant culture keeps numbers and dates looking the same whatever the machine's
            // locale.
            return string.Format( CultureInfo.InvariantCulture, template, args );
        }
        catch ( FormatException )
        {
            // A template naming {2} with only two arguments shows as written instead of throwing
            // into the UI.
            return template;
        }
    }

    // Two sentences one after the other: after a full-width closing mark the next follows without a space.
    public static string Then( string first, string next ) =>
        string.IsNullOrEmpty( next ) ? first
        : string.IsNullOrEmpty( first ) ? next
        : "。！？；：）」".Contains( first[ ^ 1 ] ) ? first + next
        : first + " " + next;

    // Reads every embedded "strings/<language>/..." map of an assembly, once; later entries overwrite earlier ones.
    public static void AddResources( Assembly assembly )
    {
        lock ( s_lock )
        {
            // Add returns false for an assembly already read, and that keeps the load to once per
            // assembly.
            if ( !s_loaded.Add( assembly ) )
            {
                return;
            }

            foreach ( string name in assembly.GetManifestResourceNames() )
            {
                if ( !name.StartsWith( "strings/", StringComparison.OrdinalIgnoreCase ) )
                {
                    continue;
                }

                // "strings/en/ui.json" gives parts [ "en", "ui.json" ]; parts[ 0 ] names the
                // table.
                string[] parts = name[ "strings/".Length.. ].Split( '/', '\\' );

                // A resource directly under "strings/" names no language and is skipped.
                if ( parts.Length < 2 )
                {
                    continue;
                }

                using Stream? stream = assembly.GetManifestResourceStream( name );

                if ( stream == null )
                {
                    continue;
                }

                Dictionary<string, string> entries = JsonSerializer.Deserialize<Dictionary<string, string>>( stream ) ?? new Dictionary<string, string>();

                if ( !s_tables.TryGetValue( parts[ 0 ], out Dictionary<string, string>? table ) )
                {
                    // Keys match with exact case, unlike the language names.
                    s_tables[ parts[ 0 ] ] = table = new Dictionary<string, string>( StringComparer.Ordinal );
                }

                foreach ( KeyValuePair<string, string> entry in entries )
                {
                    // A key seen again overwrites the earlier value, so the last map read for a
                    // language wins.
                    table[ entry.Key ] = entry.Value;
                }
            }
        }
    }

    // Every key the given language's table holds.
    public static IReadOnlyCollection<string> Keys( string language )
    {
        lock ( s_lock )
        {
            // Returns a copy, so a caller can iterate it while other assemblies are still adding
            // keys.
            return s_tables.TryGetValue( language, out Dictionary<string, string>? table ) ? table.Keys.ToArray() : Array.Empty<string>();
        }
    }
}
