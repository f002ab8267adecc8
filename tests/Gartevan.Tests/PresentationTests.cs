/*
 * Unit tests for the presentation layer's pure helpers: shell navigation and route titles, mapping
 * promotion keys to routes, parsing typed text into browser addresses, choosing between navigating
 * and a templated search, and checking WebView runtime version strings. Each test builds its
 * subject itself or calls static methods, so no state is shared between tests.
 */
using Gartevan.Presentation.Shell;
using Gartevan.Presentation.Browser;
using Gartevan.Presentation.Search;

namespace Gartevan.Tests;

public class ShellStateTests
{
    [Fact]
    public void NavigateSetsRouteAndTitleAndRefusesUndeclaredRoutes()
    {
        var state = new ShellState();
        state.Navigate(ShellRoute.Speedtest);
        Assert.Equal("网络测速", state.Title);
        // A value outside the declared enum throws, and the next assertion shows that the failed
        // call leaves the previously set route in place.
        Assert.Throws<ArgumentOutOfRangeException>(() => state.Navigate((ShellRoute)99));
        Assert.Equal(ShellRoute.Speedtest, state.Route);
    }

    [Fact]
    public void EveryDeclaredRouteHasATitleIncludingTerms()
    {
        var state = new ShellState();
        // Enum.GetValues yields every declared member, so adding a route without a title fails
        // inside this loop.
        foreach (var route in Enum.GetValues<ShellRoute>()) { state.Navigate(route); Assert.NotEmpty(state.Title); }
        state.Navigate(ShellRoute.Terms);
        Assert.Equal("用户协议", state.Title);
    }
}

public class PromotionDestinationTests
{
    /// <summary>
    /// Only known promotion keys map to a route; an unrecognized key such as the third row yields
    /// null instead of a default route.
    /// </summary>
    [Theory]
    [InlineData("home", ShellRoute.Vpn)]
    [InlineData("invite", ShellRoute.Account)]
    [InlineData("devices", null)]
    public void ResolveMapsKnownKeysOnly(string value, ShellRoute? expected) => Assert.Equal(expected, PromotionDestination.Resolve(value));
}

public class BrowserAddressTests
{
    /// <summary>
    /// Surrounding spaces are trimmed and bare hosts get https. System.Uri's AbsoluteUri adds a
    /// trailing slash when the path is empty, as the protocol-relative and port rows show.
    /// </summary>
    [Theory]
    [InlineData(" https://example.com/a ", "https://example.com/a")]
    [InlineData("example.com/path?q=1", "https://example.com/path?q=1")]
    [InlineData("//example.com", "https://example.com/")]
    [InlineData("example.com:8080", "https://example.com:8080/")]
    [InlineData("127.0.0.1:8080", "https://127.0.0.1:8080/")]
    public void ParseTakesUrlsAndBareHosts(string input, string expected) => Assert.Equal(expected, BrowserAddress.Parse(input)?.AbsoluteUri);

    /// <summary>
    /// The rows cover a control character, a backslash, a single-label host, a non-numeric port, a
    /// space, a non-http scheme, embedded credentials and a script URI. Each must give null, not a
    /// best-effort Uri.
    /// </summary>
    [Theory]
    [InlineData("")]
    [InlineData("a\u0001.com")]
    [InlineData("example.com\\a")]
    [InlineData("localhost")]
    [InlineData("example.com:abc")]
    [InlineData("a b.com")]
    [InlineData("ftp://example.com")]
    [InlineData("user:pw@example.com")]
    [InlineData("javascript:alert(1)")]
    public void ParseRefusesWhatIsNotANavigableAddress(string input) => Assert.Null(BrowserAddress.Parse(input));

    [Fact]
    public void ParseRefusesOverlongInput() => Assert.Null(BrowserAddress.Parse("example.com/" + new string('a', 4090)));
}

public class BrowserSearchTests
{
    [Theory]
    [InlineData(BrowserSearch.DefaultTemplate)]
    [InlineData("https://s.example/find?x=1&q={query}")]
    public void ValidTemplateAllowsOneQueryPlaceholderOverHttps(string template) => Assert.True(BrowserSearch.ValidTemplate(template));

    /// <summary>
    /// The 'long' row is replaced by a valid template padded to 2051 characters, because InlineData
    /// only takes constants. The other rows use a repeated placeholder, plain http, a placeholder
    /// in the path, a fragment, an extra brace pair, user info and a backslash.
    /// </summary>
    [Theory]
    [InlineData(null)]
    [InlineData("https://s.example/?q={query}&r={query}")]
    [InlineData("http://s.example/?q={query}")]
    [InlineData("https://s.example/{query}")]
    [InlineData("https://s.example/?q={query}#top")]
    [InlineData("https://s.example/?q={query}&{x}")]
    [InlineData("https://u@s.example/?q={query}")]
    [InlineData("https://s.example\\?q={query}")]
    [InlineData("long")]
    public void ValidTemplateRefuses(string? template)
        => Assert.False(BrowserSearch.ValidTemplate(template == "long" ? "https://s.example/?q={query}&p=" + new string('a', 2020) : template));

    [Fact]
    public void ResolveNavigatesAddressesAndSearchesTextWithValidTemplate()
    {
        Assert.Equal("https://example.com/", BrowserSearch.Resolve("example.com")!.AbsoluteUri);
        // Text that is not an address is trimmed and escaped into the default template: the space
        // becomes %20 and the slash %2F, giving q=a%20b%2Fc.
        Assert.Equal("https://www.google.com/search?q=a%20b%2Fc", BrowserSearch.Resolve(" a b/c ")!.AbsoluteUri);
        Assert.Equal("https://s.example/?q=cats", BrowserSearch.Resolve("cats", "https://s.example/?q={query}")!.AbsoluteUri);
        // A template that fails validation (plain http here) falls back to the default search
        // instead of failing the resolve.
        Assert.Equal("https://www.google.com/search?q=cats", BrowserSearch.Resolve("cats", "http://s.example/?q={query}")!.AbsoluteUri);
    }

    [Theory]
    [InlineData(" ")]
    [InlineData("long")]
    [InlineData("a\u0007b")]
    [InlineData("a\\b")]
    [InlineData("//x")]
    [InlineData("ftp://x y")]
    [InlineData("mailto:me")]
    [InlineData("me@example")]
    [InlineData("foo/bar")]
    [InlineData("a_b:c")]
    public void ResolveDropsBrokenAddressesAndUnsearchableText(string input)
        => Assert.Null(BrowserSearch.Resolve(input == "long" ? new string('a', 257) : input));
}

public class WebViewRuntimePolicyTests
{
    /// <summary>
    /// A four-part numeric version with a non-zero part is accepted. The refused rows are null, all
    /// zeros, three parts, a letter suffix and an empty part.
    /// </summary>
    [Fact]
    public void IsInstalledVersionAllowsFourPartNonZeroVersions() => Assert.True(WebViewRuntimePolicy.IsInstalledVersion("120.0.2210.91"));

    [Theory]
    [InlineData(null)]
    [InlineData("0.0.0.0")]
    [InlineData("1.2.3")]
    [InlineData("1.2.3.4a")]
    [InlineData("1..2.3")]
    public void IsInstalledVersionRefusesOthers(string? value) => Assert.False(WebViewRuntimePolicy.IsInstalledVersion(value));
}
