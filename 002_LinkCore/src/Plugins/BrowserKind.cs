namespace Link.Core.Plugins;

/// <summary>The Chromium browsers the Webspace plugin is installed into.</summary>
public enum BrowserKind { Edge, Chrome }
