using System.Text.Json;
using Xunit;

namespace BrowserSeguro.Tests;

public class CoreTests
{
    static PageEntry Page(string url, string title = "", int minutesAgo = 0) => new(url, title, "", DateTimeOffset.Now.AddMinutes(-minutesAgo));

    // ---- Policy ----

    [Theory]
    [InlineData("https://example.com/page", true)]
    [InlineData("http://example.com/", false)]
    [InlineData("https://example.com:8443/", false)]
    [InlineData("https://user:secret@example.com/", false)]
    [InlineData("https://93.184.216.34/", false)]
    [InlineData("https://localhost/", false)]
    [InlineData("/relative", false)]
    [InlineData("https://www.example.com/Casino-online", false)]
    [InlineData("https://stats.g.doubleclick.net/", false)]
    [InlineData("https://www.google-analytics.com/collect", false)]
    public void PersonalPolicyAllowsOnlyPlainHttpsToUnblockedHosts(string url, bool allowed) =>
        Assert.Equal(allowed, new Policy { BlockedKeywords = ["casino"] }.Allows(url));

    [Theory]
    [InlineData("https://example.com/", true)]
    [InlineData("https://docs.example.com/a", true)]
    [InlineData("https://notexample.com/", false)]
    [InlineData("https://x.private.example.com/", false)]
    [InlineData("https://doubleclick.net/", false)]
    public void CorporatePolicyNeedsTheAllowListAndBlockedWins(string url, bool allowed) =>
        Assert.Equal(allowed, new Policy { Corporate = true, Allowed = ["example.com", "doubleclick.net"], Blocked = ["private.example.com"] }.Allows(url));

    [Fact]
    public void PersonalProfileDerivedFromCorporateKeepsItsPersonalLists()
    {
        var personal = new Policy { Corporate = true, Allowed = ["example.com"], PersonalAllowed = ["personal.example"], PersonalBlocked = ["blocked.example"] }.Personal();
        Assert.False(personal.Allows("https://www.blocked.example/"));
        Assert.True(personal.Allows("https://other.example/"));
        Assert.Equal(["personal.example"], personal.Allowed);
    }

    [Fact]
    public void AdAndTrackerHostsPassWhenTheirBlockingIsOff()
    {
        var policy = new Policy { BlockAds = false, BlockTrackers = false };
        Assert.True(policy.Allows("https://ads.twitch.tv/"));
        Assert.True(policy.Allows("https://www.google-analytics.com/"));
        Assert.True(policy.AllowsResource("https://www.youtube.com/api/stats/ads"));
    }

    [Theory]
    [InlineData("https://www.youtube.com/api/stats/ads", false)]
    [InlineData("https://www.twitch.tv/api/ads", false)]
    [InlineData("https://www.youtube.com/watch?v=fixture", true)]
    public void AllowsResourceRefusesFirstPartyAdRequests(string url, bool allowed) =>
        Assert.Equal(allowed, new Policy().AllowsResource(url));

    [Theory]
    [InlineData("https://ads.twitch.tv/x", true)]
    [InlineData("https://www.twitch.tv/api/ads/1", true)]
    [InlineData("https://twitch.tv/ads/banner", true)]
    [InlineData("https://www.twitch.tv/api/adsx", false)]
    [InlineData("https://twitch.tv.example.com/api/ads", false)]
    [InlineData("https://example.com/ads/", false)]
    public void TwitchAdRequestsAreRecognised(string url, bool ad) => Assert.Equal(ad, TwitchAds.IsAdRequest(new Uri(url)));

    [Theory]
    [InlineData("https://example.com/upload", null, "POST", true)]
    [InlineData("https://other.org/", "https://docs.example.com/form", "put", true)]
    [InlineData("https://example.com/", null, "GET", false)]
    [InlineData("https://other.org/", "https://other.org/", "PATCH", false)]
    public void BlocksWriteStopsUploadsToOrFromListedSites(string url, string? page, string method, bool blocked) =>
        Assert.Equal(blocked, new Policy { DlpUploadDomains = ["example.com"] }.BlocksWrite(url, page, method));

    [Theory]
    [InlineData("session")]
    [InlineData("version")]
    [InlineData("reauth")]
    [InlineData("keyword")]
    [InlineData("dlp")]
    [InlineData("extension")]
    [InlineData("noExtensions")]
    [InlineData("allowed")]
    public void ValidateRefusesAnInvalidPolicy(string change)
    {
        var policy = new Policy();
        Action<Policy> edit = change switch
        {
            "session" => p => p.SessionLockMinutes = 0,
            "version" => p => p.MinimumBrowserVersion = "1.0",
            "reauth" => p => p.RequireVaultReauth = false,
            "keyword" => p => p.ContentKeywords = [" "],
            "dlp" => p => p.DlpUploadDomains = ["Example.com"],
            "extension" => p => p.AllowedExtensionIds = ["abc"],
            "noExtensions" => p => p.BlockExtensions = false,
            _ => p => p.Allowed = ["https://example.com"]
        };
        edit(policy);
        Assert.Throws<FormatException>(policy.Validate);
    }

    [Fact]
    public void ValidateNormalisesTheDomainLists()
    {
        var id = new string('a', 32);
        var policy = new Policy { Allowed = [" Example.COM. ", "example.com", "Bücher.de"], Blocked = ["*.Ads.Example.com", "BAD.example.com"], AllowedExtensionIds = [id, id] };
        policy.Validate();
        Assert.Equal(["example.com", "xn--bcher-kva.de"], policy.Allowed);
        Assert.Equal(["*.ads.example.com", "bad.example.com"], policy.Blocked);
        Assert.Equal([id], policy.AllowedExtensionIds);
    }

    [Fact]
    public void ParseSplitsNormalisesAndDropsDuplicates() =>
        Assert.Equal(["a.com", "b.com", "c.org"], Policy.Parse("a.com, B.com;\nc.org\r\na.com"));

    [Theory]
    [InlineData("a.com, https://b.com")]
    [InlineData("example.com/path")]
    [InlineData("*.example.com")]
    [InlineData("intranet")]
    [InlineData("10.0.0.1")]
    public void ParseRefusesTheWholeListForOneBadEntry(string input) => Assert.Throws<FormatException>(() => Policy.Parse(input));

    // ---- WebFilter and page scripts ----

    [Theory]
    [InlineData(" *.Example.COM ", "*.example.com")]
    [InlineData("Example.com.", "example.com")]
    public void RuleKeepsTheWildcardPrefix(string input, string rule) => Assert.Equal(rule, WebFilter.Rule(input));

    [Theory]
    [InlineData("https://x.com")]
    [InlineData("*.com")]
    [InlineData("a.*.com")]
    public void RuleRefusesInvalidEntries(string input) => Assert.Throws<FormatException>(() => WebFilter.Rule(input));

    [Theory]
    [InlineData("https://example.com/Casino", new[] { "casino" }, true)]
    [InlineData("https://example.com/", new[] { "", " ", "poker" }, false)]
    [InlineData("https://example.com/", new string[0], false)]
    [InlineData("", new[] { "a" }, false)]
    [InlineData("https://example.com/", null, false)]
    public void MatchesLooksForAnyNonBlankKeyword(string? url, string[]? keywords, bool match) =>
        Assert.Equal(match, WebFilter.Matches(url!, keywords!));

    [Fact]
    public void FilterScriptEmbedsTheKeywordsAndIsInertWithoutThem()
    {
        var script = WebFilter.Script(new Policy { BlockedKeywords = ["Casino"], ContentKeywords = ["aposta"] });
        Assert.Contains("var words = [\"casino\",\"aposta\"], text = [\"aposta\"];", script);
        Assert.Contains("location.replace('https://browser-seguro.invalid/__web-filter-block')", script);
        var empty = WebFilter.Script(new Policy());
        Assert.Contains("var words = [], text = [];", empty);
        Assert.True(empty.IndexOf("if (!words.length) return;") < empty.IndexOf("location.replace"));
    }

    [Fact]
    public void GuardScriptEmbedsItsLists()
    {
        var script = EnterpriseGuard.Script(new Policy { SensitiveDomains = ["example.com"], DlpClipboardDomains = ["docs.example"] });
        Assert.Contains("listed([\"docs.example\"])", script);
        Assert.Contains("listed([\"example.com\"])", script);
        Assert.Contains("CONFIDENCIAL · Browser Seguro", script);
    }

    // ---- BrowserUpdate ----

    static JsonElement Manifest(string url, string hash = "", long bytes = 1024) => JsonSerializer.SerializeToElement(new
    {
        version = "1.2.3",
        files = new[] { new { file = "Browser_Seguro-Setup-1.2.3.exe", url, sha256 = hash.Length > 0 ? hash : new string('a', 64), bytes } }
    });

    const string Installer = "https://updates.example/downloads/browser-seguro/Browser_Seguro-Setup-1.2.3.exe";

    [Fact]
    public void UpdateParseAcceptsTheInstallerOnTheUpdateHost() =>
        Assert.Equal(new BrowserUpdate("1.2.3", Installer, new string('a', 64), 1024), BrowserUpdate.Parse(Manifest(Installer)));

    [Theory]
    [InlineData("https://other.example/downloads/browser-seguro/Browser_Seguro-Setup-1.2.3.exe", "", 1024)]
    [InlineData("http://updates.example/downloads/browser-seguro/Browser_Seguro-Setup-1.2.3.exe", "", 1024)]
    [InlineData(Installer + "?x=1", "", 1024)]
    [InlineData("https://updates.example/other/Browser_Seguro-Setup-1.2.3.exe", "", 1024)]
    [InlineData(Installer, "ABC", 1024)]
    [InlineData(Installer, "", 0)]
    public void UpdateParseRefusesAnythingElse(string url, string hash, long bytes) =>
        Assert.Throws<FormatException>(() => BrowserUpdate.Parse(Manifest(url, hash, bytes)));

    // ---- TranslationLanguages ----

    [Fact]
    public void TranslationTargetDropsQueryAndFragment()
    {
        Assert.Equal("Português", TranslationLanguages.All["pt"]);
        Assert.Equal("https://translate.google.com/translate?sl=auto&tl=en&u=https%3A%2F%2Fexample.com%2Fa",
            TranslationLanguages.Target("https://example.com/a?token=1#part", "en"));
        Assert.Throws<FormatException>(() => TranslationLanguages.Target("https://example.com/", "xx"));
    }

    // ---- SettingsPreferences ----

    [Fact]
    public void PreferencesValidateResetsEachInvalidField()
    {
        var preferences = new SettingsPreferences { BackgroundColor = "red", BackgroundImage = "not base64!", SearchEngine = "yahoo", DefaultZoom = 3, HomePage = "http://example.com/" };
        preferences.Validate();
        Assert.Equal(JsonSerializer.Serialize(new SettingsPreferences()), JsonSerializer.Serialize(preferences));
        preferences.HomePage = "example.com";
        preferences.DefaultZoom = double.NaN;
        preferences.Validate();
        Assert.Equal(("", 1.0), (preferences.HomePage, preferences.DefaultZoom));
    }

    [Fact]
    public void PreferencesValidateKeepsValidValues()
    {
        var preferences = new SettingsPreferences { BackgroundColor = "#202124", BackgroundImage = "iVBORw0KGgo=", SearchEngine = "bing", DefaultZoom = 0.5, HomePage = "https://example.com/saved-home?view=portal" };
        var before = JsonSerializer.Serialize(preferences);
        preferences.Validate();
        Assert.Equal(before, JsonSerializer.Serialize(preferences));
    }

    [Theory]
    [InlineData("duckduckgo", "https://duckduckgo.com/?q=a%20b%26c", "https://duckduckgo.com/")]
    [InlineData("unknown", "https://www.google.com/search?q=a%20b%26c", "https://www.google.com/")]
    public void SearchAndHomeUseTheEngineTable(string engine, string search, string home)
    {
        Assert.Equal(search, SettingsPreferences.Search("a b&c", engine));
        Assert.Equal(home, SettingsPreferences.Home(engine));
    }

    // ---- UserProfile ----

    [Theory]
    [InlineData("ana maria  silva", "AS")]
    [InlineData("  joão ", "J")]
    [InlineData("", "")]
    public void InitialsComeFromTheFirstAndLastWord(string name, string initials) =>
        Assert.Equal(initials, new UserProfile { Name = name }.Initials);

    [Theory]
    [InlineData(" ana@example.com ", "ana@example.com")]
    [InlineData("Ana <ana@example.com>", "")]
    [InlineData("sem e-mail", "")]
    public void ProfileValidateEmptiesAnInvalidEmail(string email, string kept)
    {
        var profile = new UserProfile { Email = email };
        profile.Validate();
        Assert.Equal(kept, profile.Email);
    }

    [Fact]
    public void ProfileValidateTrimsCapsAndClamps()
    {
        var blank = new UserProfile { Name = "   ", Color = -1 };
        blank.Validate();
        Assert.Equal(("Usuário", 0), (blank.Name, blank.Color));
        var wide = new UserProfile { Name = " " + new string('n', 80), Color = 99 };
        wide.Validate();
        Assert.Equal((60, UserProfile.Colors.Length - 1), (wide.Name.Length, wide.Color));
    }

    // ---- SiteSuggestions ----

    static readonly Policy Work = new() { Corporate = true, Allowed = ["example.com", "other.org"], AllowHistory = true };

    [Fact]
    public void SuggestionsListFavouritesThenHistoryOncePerAllowedHost()
    {
        var rows = SiteSuggestions.Find("", Work,
            [Page("https://example.com/a?secret=1"), Page("https://blocked.net/")],
            [Page("https://example.com/b"), Page("https://recent.example.com/private?secret=token", minutesAgo: 5), Page("https://other.org/", minutesAgo: 1)], false);
        Assert.Equal([
            new SiteSuggestion("example.com", "https://example.com", "Favorito"),
            new SiteSuggestion("other.org", "https://other.org", "Histórico"),
            new SiteSuggestion("recent.example.com", "https://recent.example.com", "Histórico")], rows);
    }

    [Theory]
    [InlineData(true, false, 1)]
    [InlineData(true, true, 0)]
    [InlineData(false, false, 0)]
    public void HistoryIsSuggestedOnlyWhenKeptAndNotIncognito(bool allowHistory, bool incognito, int count) =>
        Assert.Equal(count, SiteSuggestions.Find("", new Policy { AllowHistory = allowHistory }, [], [Page("https://example.com/")], incognito).Length);

    [Fact]
    public void SuggestionsStopAtEightRows() =>
        Assert.Equal(8, SiteSuggestions.Find("", new Policy { AllowHistory = true }, [], Enumerable.Range(0, 12).Select(i => Page($"https://site{i}.example/")), false).Length);

    [Fact]
    public void TypedTextMatchesHostTitleAndAllowedSites()
    {
        Assert.Equal([new SiteSuggestion("example.com", "https://example.com", "Site permitido")], SiteSuggestions.Find("EXAM", Work, [], [], false));
        Assert.Equal("other.org", Assert.Single(SiteSuggestions.Find("relat", Work, [Page("https://other.org/r", "Relatório")], [], false)).Host);
        Assert.DoesNotContain(SiteSuggestions.Find("", Work, [], [], false), s => s.Source == "Site permitido");
    }

    // ---- SessionActivity ----

    [Fact]
    public void ActivityExpiresAtTheTimeoutAndNeverMovesBack()
    {
        var activity = new SessionActivity { Timeout = 1000 };
        activity.Reset(5000);
        activity.Observe(4000);
        Assert.False(activity.Expired(5999));
        Assert.True(activity.Expired(6000));
        activity.Observe(5500);
        Assert.False(activity.Expired(6499));
        Assert.True(activity.Expired(6500));
    }
}
