namespace Link.Core;

/// <summary>
/// An import that cannot go on; the message is shown to the user as it is.
/// </summary>
public sealed class ProfileImportException(string message) : FormatException(message);
