/*
 * Checks the language files, live relabelling and the main view model's news feed. The constructor
 * points the data, API and release roots at a temp folder and a local ReleaseServer through
 * environment variables. It saves the old values so Dispose can restore them, switch back to
 * English and stop the server.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Headless.XUnit;
using Avalonia.Platform;
using GallaVan.Models;
using GallaVan.Services;
using GallaVan.ViewModels;
using Xunit;
using static GallaVan.Services.MarkdownBlockKind;

namespace GallaVan.Tests;

public sealed class LanguageNewsTests : IDisposable
{
    private static readonly string[] Codes = ["en", "tr", "fr", "de", "es", "pt-BR", "pl", "ru"];
    private readonly ReleaseServer _server = new();
    /// <summary>
    /// Each name is set once per test, so this keeps the value from before the test, or null if the
    /// variable was unset, in which case restoring deletes it.
    /// </summary>
    private readonly Dictionary<string, string?> _savedEnv = new();

    public LanguageNewsTests()
    {
        SetEnv("XDG_DATA_HOME", Directory.CreateTempSubdirectory("gv-lang-").FullName);
        SetEnv("GALLAVAN_API_ROOT", _server.Root);
        SetEnv("GALLAVAN_RELEASES_ROOT", _server.Root);
    }

    private void SetEnv(string name, string value)
    {
        _savedEnv[name] = Environment.GetEnvironmentVariable(name);
        Environment.SetEnvironmentVariable(name, value);
    }

    public void Dispose()
    {
        LocalizationService.Instance.ChangeLanguage("en");
        foreach (var (name, value) in _savedEnv) Environment.SetEnvironmentVariable(name, value);
        _server.Dispose();
    }

    private static Dictionary<string, string> Language(string code)
    {
        using var stream = AssetLoader.Open(new Uri($"avares://GallaVan/Assets/I18n/{code}.json"));
        return JsonSerializer.Deserialize<Dictionary<string, string>>(stream)!;
    }

    /// <summary>
    /// Reduces a text to its sorted {n} placeholders joined by commas, so "{1} of {0}" gives
    /// "{0},{1}". Word order may differ between languages, but the set of placeholders must match.
    /// </summary>
    private static string Placeholders(string text) => string.Join(",", Regex.Matches(text, @"\{\d+\}").Select(m => m.Value).Order());

    [AvaloniaFact]
    public void EveryLanguageFile_HasExactlyTheEnglishKeys_WithTheSamePlaceholders()
    {
        var en = Language("en");
        foreach (var code in Codes)
        {
            var lang = Language(code);
            // Lists the keys missing from either side, each prefixed with its language code so a
            // failure names the file.
            Assert.Empty(en.Keys.Except(lang.Keys).Concat(lang.Keys.Except(en.Keys)).Select(k => $"{code}: {k}"));
            // Also rejects any translation that is blank after trimming.
            Assert.Empty(en.Where(p => Placeholders(p.Value) != Placeholders(lang[p.Key]) || lang[p.Key].Trim() == "")
                .Select(p => $"{code}: {p.Key}"));
        }
    }

    [AvaloniaFact]
    public void KeysTheCodeComputes_HaveEnglishText()
    {
        var en = Language("en");
        // These keys are built at runtime from enum values and tab or category names, so each
        // computed key is checked against English.
        var keys = Enum.GetValues<AuthErrorCode>().Select(AuthErrors.LocaleKey)
            .Concat(Enum.GetValues<InstallLocationError>().Select(InstallLocationGuard.LocaleKey))
            .Concat(new[] { "notice", "update", "event" }.Select(tab => "news.tab." + tab))
            .Concat(new[] { "notice", "update", "patch", "event", "dev" }.Select(feed => "news.cat." + feed));
        Assert.All(keys, k => Assert.True(en.ContainsKey(k), k));
    }

    [AvaloniaFact]
    public void Language_PersistedChoiceStarts_SwitchRelabelsAndPersists_UnknownFallsBack()
    {
        // German is persisted before the view model exists, so the test covers whether the saved
        // choice is applied at start.
        InstallService.PersistLanguage("de");
        var vm = new MainWindowViewModel();
        var loc = LocalizationService.Instance;
        var label = new TextBlock();
        // The binding is made only once, so the label texts asserted below show it updating live
        // on each language change.
        label.Bind(TextBlock.TextProperty, (IBinding)new TrExtension("settings.title").ProvideValue(null!));

        Assert.Equal("de", vm.CurrentLanguage.Code);
        Assert.Equal(Language("de")["settings.title"], label.Text);

        vm.CurrentLanguage = vm.Languages.Single(l => l.Code == "ru");
        Assert.Equal(Language("ru")["settings.title"], label.Text);
        Assert.Equal(Language("ru")["region.eu"], vm.Regions[0].LocalizedDisplayName);
        Assert.Equal("ru", InstallService.GetPersistedLanguage());

        // An unknown code falls back to English, and a missing key reads back as the key itself.
        loc.ChangeLanguage("xx");
        Assert.Equal("en", loc.CurrentCode);
        Assert.Equal(Language("en")["settings.title"], label.Text);
        Assert.Equal("no.such.key", loc["no.such.key"]);
    }

    [AvaloniaFact]
    public async Task NewsFeed_ReplacesSeedOnlyWhenItHasRows()
    {
        var vm = new MainWindowViewModel();
        var seed = vm.NewsItems.ToList();
        // The constructor fetches once itself (answered 404); wait for it before changing the answer.
        for (var i = 0; !_server.Requests.Contains("api/v1/news") && i < 500; i++) await Task.Delay(10);

        // Both a 404 and an empty array must leave the seeded items in place.
        await vm.RefreshNewsAsync();
        Assert.Equal(seed, vm.NewsItems);
        _server.Files["api/v1/news"] = ReleaseServer.Utf8("[]");
        await vm.RefreshNewsAsync();
        Assert.Equal(seed, vm.NewsItems);

        _server.Files["api/v1/news"] = ReleaseServer.Utf8("""
            [{"category":"notice","title":"N","date":"2026-05-01","url":null,"body":"# Hi"},
             {"category":"dev","title":"D","date":"2026-05-01","url":"https://site.example/d","body":null},
             {"category":"update","title":"U","date":"2026-05-02","url":null,"body":null},
             {"category":"patch","title":"P","date":"2026-05-03","url":null,"body":null},
             {"category":"event","title":"E","date":"2026-05-04","url":null,"body":null}]
            """);
        await vm.RefreshNewsAsync();
        Assert.Equal(["N", "D", "U", "P", "E"], vm.NewsItems.Select(n => n.Title));
        // The category becomes a news.cat. key, while the url and body come through unchanged.
        Assert.Equal(("news.cat.notice", "https://site.example/d", "# Hi"),
            (vm.NewsItems[0].CategoryKey, vm.NewsItems[1].Url, vm.NewsItems[0].Body));

        // With the answer removed, the fetch fails again and the five items from before remain.
        _server.Files.TryRemove("api/v1/news", out _);
        await vm.RefreshNewsAsync();
        Assert.Equal(5, vm.NewsItems.Count);
    }

    [Fact]
    public void PatchNotes_HeadingsBulletsParagraphsBoldAndOnlyWebLinks()
    {
        // "first\r\nsecond" joins into one paragraph despite the CR, and the blank line then
        // starts a separate paragraph for the links.
        var blocks = PatchNotesMarkdown.Parse(
            "# One\n## Two\n### Three\n- a **b**\n* c\nfirst\r\nsecond\n\nsee [site](https://x.example/p) or [mail](mailto:a@b.example)");

        Assert.Equal([Heading1, Heading2, Heading3, ListItem, ListItem, Paragraph, Paragraph], blocks.Select(b => b.Kind));
        Assert.Equal(["One", "Two", "Three", "a b", "c", "first second"], blocks.Take(6).Select(b => b.Text));
        Assert.Equal([new("a ", false, null), new MarkdownInline("b", true, null)], blocks[3].Inlines);
        // The mailto link keeps its label but loses its URL, because only web URLs stay clickable.
        Assert.Equal([new("see ", false, null), new("site", false, "https://x.example/p"), new(" or ", false, null),
            new MarkdownInline("mail", false, null)], blocks[6].Inlines);
    }

    /// <summary>
    /// A relative path and a file URL must both be refused.
    /// </summary>
    [Theory]
    [InlineData("relative/page")]
    [InlineData("file:///etc/passwd")]
    public void UrlOpener_RefusesAnythingButAbsoluteWebUrls(string? url) => Assert.False(UrlOpener.TryOpen(url));
}
