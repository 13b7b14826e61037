/*
 * Exercises the L localization table: lookups by key and language, formatting with F, language
 * switching and its LanguageChanged event, fallbacks, resolving a setting to an offered language,
 * and joining sentences. The static constructor registers this assembly's resources once, before
 * any test in the class reads L.
 */
using Link.Core.Localization;
using Xunit;

namespace LinkCore.Tests.Localization;

/// <summary>L reads the test assembly's embedded strings/&lt;language&gt;/test.json maps.</summary>
public class LTests
{
    static LTests() => L.AddResources(typeof(LTests).Assembly);

    [Fact]
    public void LooksUpTextAndSwitchesLanguage()
    {
        Assert.Equal("Glasses ready", L.T("test.ready", L.English));
        Assert.Equal("眼镜就绪", L.T("test.ready", L.Chinese));
        Assert.Contains("test.ready", L.Keys(L.English));

        // L.Language is global state. The test saves it, then restores it in finally with the
        // handler removed, so other tests still see the default.
        var before = L.Language;
        var changes = 0;
        void Count() => changes++;
        L.LanguageChanged += Count;
        try
        {
            L.SetLanguage(L.English);
            var afterFirst = changes;
            // Setting "en" while English is already active raises no event, so the count stays the
            // same.
            L.SetLanguage("en");
            Assert.Equal(afterFirst, changes);
            Assert.Equal("Runtime 2.4 on port 7", L.F("test.format", "2.4", 7));
            // The library's own table, read at start, answers as well.
            Assert.Equal("Service restarted (PID 4 -> 9)", L.F("session.event.serviceRestarted", 4, 9));
            // A template whose arguments do not fit is shown as written.
            Assert.Equal("Runtime {0} on port {1}", L.F("test.format", "2.4"));
            // Switching to Chinese is a real change and raises LanguageChanged exactly once.
            L.SetLanguage(L.Chinese);
            Assert.Equal(afterFirst + 1, changes);
            Assert.Equal("运行时 2.4，端口 7", L.F("test.format", "2.4", 7));
        }
        finally { L.LanguageChanged -= Count; L.SetLanguage(before); }
    }

    [Fact]
    public void TheLibraryStartsInChineseWithEveryEnglishTextAndItsPlaceholders()
    {
        // No test leaves SetLanguage changed, so this is the language a caller gets without one.
        Assert.Equal(L.Chinese, L.Language);
        Assert.Equal("端口 7777 已被 server（PID 42）占用。", L.F("session.fail.portBusy", 7777, "server", 42));
        // Collects the {n} placeholders of a key's text and sorts them. The two languages must
        // then use the same set, in any order.
        string Placeholders(string key, string language) => string.Join(" ", System.Text.RegularExpressions.Regex.Matches(L.T(key, language), @"\{\d+\}").Select(m => m.Value).Order());
        Assert.All(L.Keys(L.English), key =>
        {
            Assert.Contains(key, L.Keys(L.Chinese));
            Assert.Equal(Placeholders(key, L.English), Placeholders(key, L.Chinese));
        });
    }

    [Fact]
    public void AMissingWordFallsBackToChineseThenToTheKey()
    {
        // The English table lacks this key, so the Chinese text is returned. A key found in
        // neither table comes back as the key itself.
        Assert.Equal("只有中文", L.T("test.chineseOnly", L.English));
        Assert.Equal("test.nowhere", L.T("test.nowhere", L.English));
    }

    [Theory]
    [InlineData("EN", L.English)]
    [InlineData("zh-cn", L.Chinese)]
    public void ResolvesALanguageSettingToOneOffered(string setting, string language) => Assert.Equal(language, L.Resolve(setting));

    /// <summary>
    /// Chinese sentences join with no space and English ones with a single space. An empty first
    /// sentence leaves just the next one.
    /// </summary>
    [Theory]
    [InlineData("准备好了。", "下一步", "准备好了。下一步")]
    [InlineData("Ready.", "Next", "Ready. Next")]
    [InlineData("", "Next", "Next")]
    public void JoinsTwoSentences(string first, string next, string joined) => Assert.Equal(joined, L.Then(first, next));
}
