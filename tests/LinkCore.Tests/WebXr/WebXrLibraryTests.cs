using Link.Core;
using Link.Core.WebXr;
using Xunit;

namespace LinkCore.Tests.WebXr;

public sealed class WebXrLibraryTests : IDisposable
{
    readonly string dir = Directory.CreateTempSubdirectory("webxr-src").FullName;
    readonly WebXrLibrary library = new();
    /// <summary>
    /// Imports are copied into the real content directory, which is removed here as well.
    /// </summary>
    public void Dispose() { Directory.Delete(dir, true); if (Directory.Exists(LinkPaths.WebXrContentDir)) Directory.Delete(LinkPaths.WebXrContentDir, true); }

    [Fact]
    public void ListsTheSamplesBesideTheApp()
    {
        // Samples live under the webxr-host directory beside the app, and the "empty" folder has
        // no HTML, so it is not listed.
        var sample = Path.Combine(WebXrLibrary.SamplesDir, "cube");
        Directory.CreateDirectory(Path.Combine(sample, "pages"));
        Directory.CreateDirectory(Path.Combine(WebXrLibrary.SamplesDir, "empty"));
        File.WriteAllText(Path.Combine(sample, "pages", "b.html"), "");
        File.WriteAllText(Path.Combine(sample, "pages", "a.html"), "");
        try
        {
            var c = Assert.Single(library.Samples());
            Assert.Equal(("sample:cube", "cube", WebXrContentSource.Sample), (c.Id, c.Title, c.Source));
            // The entry is the first HTML file in name order, searching subfolders too.
            Assert.Equal(Path.Combine(sample, "pages", "a.html"), c.EntryFile);
            Assert.Equal(new Uri(c.EntryFile).AbsoluteUri, c.Target);
        }
        finally { Directory.Delete(Path.Combine(AppContext.BaseDirectory, "webxr-host"), true); }
    }

    [Fact]
    public void ImportsListsAndRemovesPages()
    {
        var folder = Directory.CreateDirectory(Path.Combine(dir, "My Scene", "js")).Parent!.FullName;
        File.WriteAllText(Path.Combine(folder, "index.html"), "<html>");
        File.WriteAllText(Path.Combine(folder, "js", "app.js"), "");
        var page = Path.Combine(dir, "solo.html");
        File.WriteAllText(page, "<html>");

        var a = library.Import(folder);
        // The pause keeps the two imports apart in time, since Imported lists newest first.
        Thread.Sleep(20);
        var b = library.Import(page, "Solo");
        Assert.Equal(("My Scene", WebXrContentSource.Imported), (a.Title, a.Source));
        // A folder import copies the whole tree, subfolders included.
        Assert.True(File.Exists(Path.Combine(Path.GetDirectoryName(a.EntryFile)!, "js", "app.js")));
        Assert.Equal([b.Id, a.Id], library.Imported().Select(c => c.Id));
        // A title passed to Import overrides the file name.
        Assert.Equal("Solo", library.All().First().Title);

        // Removing an id that is not present is not an error.
        library.Remove("sample:cube");
        library.Remove(b.Id);
        Assert.Equal([a.Id], library.All().Select(c => c.Id));
    }

    [Fact]
    public void ImportTakesOnlyHtml()
    {
        var text = Path.Combine(dir, "notes.txt");
        File.WriteAllText(text, "");
        // Only .html files import, and a folder without an index.html raises
        // FileNotFoundException.
        Assert.Throws<ArgumentException>(() => library.Import(text));
        Assert.Throws<FileNotFoundException>(() => library.Import(dir));
    }
}
