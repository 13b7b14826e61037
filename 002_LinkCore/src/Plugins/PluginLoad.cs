namespace Link.Core.Plugins;

/// <summary>Whether a browser profile has the plugin loaded, and enabled.</summary>
public enum PluginLoad { NotLoaded, Loaded, Disabled }
