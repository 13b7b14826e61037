namespace Link.Core.WebXr;

/// <summary>Where an engine comes from; <see cref="WebXrEngineLocator"/> lists them in this order.</summary>
public enum WebXrEngineSource { Bundled, Downloaded, Custom }

/// <summary>Where a page in the <see cref="WebXrLibrary"/> comes from.</summary>
public enum WebXrContentSource { Sample, Imported }

/// <summary>A page of the content library: a folder with an entry <c>.html</c>.</summary>
public sealed class WebXrContent
{
    public required string Id { get; init; }
    public required string Title { get; init; }
    public WebXrContentSource Source { get; init; }
    public required string EntryFile { get; init; }
    public string? Description { get; init; }
    public DateTime? ImportedUtc { get; init; }

    /// <summary>What the engine opens (its <c>WEBXR_CONTENT</c>): the entry file as a file URL.</summary>
    public string Target => new Uri(EntryFile).AbsoluteUri;
}
