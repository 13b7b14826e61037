namespace Link.Core.Runtime;

/// <summary>What <see cref="GlassesViewReader.Poll"/> finds the glasses showing.</summary>
public enum GlassesViewState { NoRuntime, NoPicture, Showing, Paused }
