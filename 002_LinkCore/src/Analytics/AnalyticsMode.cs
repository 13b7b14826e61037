using System;

namespace Link.Core.Analytics;

/// <summary>Analytics switches read from the environment.</summary>
public static class AnalyticsMode
{
    /// <summary>The trimmed, lower-cased <c>LIQUID_ANALYTICS</c> value; null when unset or empty.</summary>
    public static string? Env
    {
        get
        {
            // Trimmed and lower-cased, so values such as " OFF " or "Dev" still match.
            var v = Environment.GetEnvironmentVariable("LIQUID_ANALYTICS")?.Trim().ToLowerInvariant();
            return string.IsNullOrEmpty(v) ? null : v;
        }
    }

    /// <summary>Analytics switched off entirely.</summary>
    public static bool Off => Env == "off";

    /// <summary>"dev" or "user": the env forces one, otherwise the build decides.</summary>
    public static string BuildKind(bool developerBuild) => Env switch
    {
        "dev"  => "dev",
        "prod" => "user",
        _      => developerBuild ? "dev" : "user"
    };

    /// <summary>Internal use marker (<c>LIQUID_INTERNAL=1</c>).</summary>
    public static bool Internal => Environment.GetEnvironmentVariable("LIQUID_INTERNAL")?.Trim() == "1";
}
