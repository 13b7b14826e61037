namespace Link.Core.Updates;

/// <summary>
/// Raised when an update manifest or installer exists but fails verification. Distinct from
/// an ordinary network or parse failure so callers can fail closed without matching on
/// message text.
/// </summary>
public sealed class UpdateIntegrityException : Exception
{
    /// <summary>
    /// Carries only a message, so the error code depends on the type and never on this text.
    /// </summary>
    public UpdateIntegrityException(string message) : base(message) { }
}
