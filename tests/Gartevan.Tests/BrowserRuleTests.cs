/*
 * Exercises the browser's pure rule classes without any server: shortcut preferences (validate,
 * save, hide, restore, merge), per-tool assist request checks, search query and link checks, and
 * ad block host lists and preferences. The tests build immutable values directly and assert either
 * the returned value or the exception type and message. The Wav builder here is also used by the
 * service tests to produce a minimal PCM recording.
 */
using System.Text;
using Gartevan.Domain.Entities;

namespace Gartevan.Tests;

public class BrowserShortcutPreferencesTests
{
    static WebsiteShortcut Site(int n) => new($"S{n}", $"https://s{n}.example/");

    [Fact]
    public void ValidateTrimsAndNormalizes()
    {
        Assert.Equal(new WebsiteShortcut("Docs", "https://example.com/a"), BrowserShortcutPreferences.Validate("  Docs ", " https://Example.com/a "));
    }

    /// <summary>
    /// Covers a blank title, a URL with no scheme, a non-web scheme and a URL carrying user info;
    /// all four must raise ArgumentException.
    /// </summary>
    [Theory]
    [InlineData("  ", "https://example.com/")]
    [InlineData("x", "example.com")]
    [InlineData("x", "ftp://example.com/")]
    [InlineData("x", "https://user:pw@example.com/")]
    public void ValidateRefusesBadTitleOrUrl(string title, string url)
        => Assert.Throws<ArgumentException>(() => BrowserShortcutPreferences.Validate(title, url));

    [Fact]
    public void ValidateRefusesLongTitleAndLongUrl()
    {
        // A 101-character title is one past the longest accepted here.
        Assert.Throws<ArgumentException>(() => BrowserShortcutPreferences.Validate(new string('t', 101), "https://example.com/"));
        // The base URL is 20 characters, so this URL is 2,060 characters long.
        Assert.Throws<ArgumentException>(() => BrowserShortcutPreferences.Validate("x", "https://example.com/" + new string('a', 2040)));
    }

    [Fact]
    public void SaveEditReplacesOriginalDropsSameUrlAndHidesOldUrl()
    {
        // Starts with user entries s1 and s2, while s3 is hidden.
        var prefs = new BrowserShortcutPreferences([Site(1), Site(2)], ["https://s3.example/"]);
        // Editing the s1 entry into a new s3 entry removes the original, appends the edit at the
        // end and takes s3 out of the hidden list.
        var saved = prefs.Save(new("New", "https://s3.example/"), original: "https://s1.example/");
        Assert.Equal(["https://s2.example/", "https://s3.example/"], saved.User.Select(x => x.Url));
        // The replaced URL s1 becomes hidden, so a default at that address stays out of the merged
        // list.
        Assert.Equal(["https://s1.example/"], saved.Hidden);
        // Saving a new entry whose URL matches an existing one removes the old entry and appends
        // the new one at the end, giving s3 then s2.
        var again = saved.Save(new("Dup", "https://s2.example/"));
        Assert.Equal(["https://s3.example/", "https://s2.example/"], again.User.Select(x => x.Url));
    }

    [Fact]
    public void SaveRefusesEleventhEntryButAllowsEditingAtTheCap()
    {
        // Fills the list to its cap of ten user entries.
        var full = new BrowserShortcutPreferences([.. Enumerable.Range(1, 10).Select(Site)], []);
        Assert.Throws<ArgumentException>(() => full.Save(Site(11)));
        // With original set, the edit replaces an entry instead of adding one, so the count stays
        // at ten and no exception is thrown.
        Assert.Equal(10, full.Save(Site(11), original: Site(1).Url).User.Count);
    }

    [Fact]
    public void HideRemovesUserEntryOnceAndRestoreBringsBackOnlyDefaults()
    {
        // Hiding the same URL twice must not add it to the hidden list twice, and the user entry
        // is removed on the first call.
        var prefs = new BrowserShortcutPreferences([Site(1), Site(2)], []).Hide(Site(1).Url).Hide(Site(1).Url);
        Assert.Equal([Site(2)], prefs.User);
        Assert.Equal([Site(1).Url], prefs.Hidden);
        // Restoring defaults clears the hidden list but keeps the user's own entries.
        var restored = prefs.RestoreDefaults();
        Assert.Empty(restored.Hidden);
        Assert.Equal([Site(2)], restored.User);
    }

    [Fact]
    public void MergePutsUserFirstAndLeavesOutHiddenOrShadowedDefaults()
    {
        // The user's "Mine" entry has the same URL as default S2, and S1 is hidden.
        var prefs = new BrowserShortcutPreferences([new("Mine", Site(2).Url)], [Site(1).Url]);
        // User entries come first; S1 is dropped as hidden and S2 is dropped because a user entry
        // has its URL, leaving Mine then S3.
        Assert.Equal([new("Mine", Site(2).Url), Site(3)], prefs.Merge([Site(1), Site(2), Site(3)]));
    }
}

public class BrowserAssistPolicyTests
{
    /// <summary>
    /// Writes a canonical 44-byte WAV header: a "fmt " chunk with format 1, one channel, the given
    /// rate, a byte rate of rate × 2, block align 2 and 16 bits per sample. A "data" chunk follows
    /// whose declared size can be made to differ from the bytes written. With withData false, an
    /// empty "LIST" chunk replaces it. The default 320 data bytes are 160 samples, which is 10 ms
    /// at 16 kHz.
    /// </summary>
    internal static byte[] Wav(uint rate = 16_000, int dataLength = 320, bool withData = true, int declaredData = -1)
    {
        var stream = new MemoryStream();
        var w = new BinaryWriter(stream);
        w.Write("RIFF"u8); w.Write(0u); w.Write("WAVE"u8);
        w.Write("fmt "u8); w.Write(16u); w.Write((ushort)1); w.Write((ushort)1); w.Write(rate); w.Write(rate * 2); w.Write((ushort)2); w.Write((ushort)16);
        if (withData) { w.Write("data"u8); w.Write((uint)(declaredData < 0 ? dataLength : declaredData)); w.Write(new byte[dataLength]); }
        else { w.Write("LIST"u8); w.Write(0u); }
        return stream.ToArray();
    }

    [Fact]
    public void ConsentMapsKnownToolsAndRefusesOthers()
    {
        // Consent returns the consent purpose, its version and the feature flag for a tool;
        // transcription falls under the search AI flag.
        Assert.Equal(("web_translation", "2", "feature.translate.enabled"), BrowserAssistPolicy.Consent("translate"));
        Assert.Equal(("voice_input", "2", "feature.search_ai.enabled"), BrowserAssistPolicy.Consent("transcribe"));
        Assert.Throws<ArgumentException>(() => BrowserAssistPolicy.Consent("chat"));
        // An unknown tool name is refused by Validate as well as by Consent.
        Assert.Throws<ArgumentException>(() => BrowserAssistPolicy.Validate("chat", "hi", "en", null));
    }

    [Fact]
    public void TextToolsAllowTextCountedInRunes()
    {
        // Each emoji is two UTF-16 chars, so this text is 12,000 chars but only 6,000 runes, and
        // it passes; the limit counts runes.
        BrowserAssistPolicy.Validate("translate", string.Concat(Enumerable.Repeat("😀", 6_000)), "km", null);
        // The support tool accepts a text with no target language.
        BrowserAssistPolicy.Validate("support", "help", null, null);
    }

    [Theory]
    [InlineData(" ", "en", false, "请输入不超过 6000 字的内容。")]
    [InlineData("long", "en", false, "请输入不超过 6000 字的内容。")]
    [InlineData("hi", "en", true, "此工具仅接收文字。")]
    [InlineData("hi", "xx", false, "请选择目标语言。")]
    public void TranslateRefuses(string? text, string? target, bool media, string message)
    {
        // The text is 6,001 runes long, one past the limit.
        if (text == "long") text = new string('a', 6_001);
        // Any non-null media array, even one byte, counts as an attachment for a text tool.
        var error = Assert.Throws<ArgumentException>(() => BrowserAssistPolicy.Validate("translate", text, target, media ? [1] : null));
        Assert.Equal(message, error.Message);
    }

    [Fact]
    public void VisionAllowsPngJpegAndWebp()
    {
        // The vision tool accepts an empty or null text and a null target when the media begins
        // with one of the three tested image headers.
        BrowserAssistPolicy.Validate("vision", "", null, [137, 80, 78, 71, 13, 10, 26, 10]);
        BrowserAssistPolicy.Validate("vision", null, null, [255, 216, 255]);
        BrowserAssistPolicy.Validate("vision", null, null, Encoding.ASCII.GetBytes("RIFF\0\0\0\0WEBP"));
    }

    [Fact]
    public void VisionRefusesTextTargetEmptyOversizedAndUnknownFormat()
    {
        // A file header the vision tool accepts, reused in the size checks below.
        byte[] png = [137, 80, 78, 71, 13, 10, 26, 10];
        Assert.Equal("此工具仅接收所选文件。", Assert.Throws<ArgumentException>(() => BrowserAssistPolicy.Validate("vision", "x", null, png)).Message);
        Assert.Equal("此工具仅接收所选文件。", Assert.Throws<ArgumentException>(() => BrowserAssistPolicy.Validate("vision", null, "en", png)).Message);
        // 6,291,457 bytes is 6 MiB plus one. The valid header is copied in so that only the size
        // can cause the refusal.
        var big = new byte[6_291_457]; png.CopyTo(big, 0);
        // An empty array and an oversized array both get the same size-and-format message.
        foreach (var media in new[] { [], big })
            Assert.Equal("请选择不超过 6 MB 的 PNG、JPEG 或 WebP 图片。", Assert.Throws<ArgumentException>(() => BrowserAssistPolicy.Validate("vision", null, null, media)).Message);
        // An unrecognised header gets a separate format message instead.
        Assert.Equal("图片格式不支持。", Assert.Throws<ArgumentException>(() => BrowserAssistPolicy.Validate("vision", null, null, [71, 73, 70, 56])).Message);
    }

    /// <summary>
    /// The default Wav() is 16 kHz mono PCM16 with 320 data bytes, and the policy expects it to
    /// pass.
    /// </summary>
    [Fact]
    public void TranscribeAllowsShortPcm16MonoWav() => BrowserAssistPolicy.Validate("transcribe", null, null, Wav());

    [Fact]
    public void TranscribeRefusesEachBadRecording()
    {
        void Refused(byte[] media, string message) =>
            Assert.Equal(message, Assert.Throws<ArgumentException>(() => BrowserAssistPolicy.Validate("transcribe", null, null, media)).Message);
        // Byte 8 is the first byte of the "WAVE" tag, so the RIFF form check fails.
        var notWave = Wav(); notWave[8] = (byte)'X';
        Refused(notWave, "请选择 30 秒以内的 WAV 录音。");
        // Cutting the file to 43 bytes leaves it one byte short of the 44-byte header.
        Refused(Wav()[..43], "请选择 30 秒以内的 WAV 录音。");
        // The data chunk claims 322 bytes, but only 320 follow it.
        Refused(Wav(declaredData: 322), "录音文件不完整。");
        Refused(Wav(withData: false), "录音文件不完整。");
        // 44.1 kHz is refused even though channels and bit depth are right.
        Refused(Wav(rate: 44_100), "录音需为 16 kHz 单声道 PCM16 WAV。");
        // 30 s at 16 kHz × 2 bytes is 960,000 bytes, so 960,002 is just over the duration limit.
        Refused(Wav(dataLength: 960_002), "录音需为 30 秒以内。");
        // Three bytes and zero bytes are refused with the same duration message as the overlong
        // recording.
        Refused(Wav(dataLength: 3), "录音需为 30 秒以内。");
        Refused(Wav(dataLength: 0), "录音需为 30 秒以内。");
    }
}

public class BrowserSearchPolicyTests
{
    [Fact]
    public void ValidateAllowsQueryOfUpTo512RunesOnPages1To10()
    {
        // 512 emoji are 512 runes but 1,024 chars, and this is accepted on page 10, the highest
        // page allowed.
        BrowserSearchPolicy.Validate(string.Concat(Enumerable.Repeat("😀", 512)), 10);
        // The page argument can be omitted.
        BrowserSearchPolicy.Validate("q");
    }

    [Theory]
    [InlineData(" ", 1)]
    [InlineData("long", 1)]
    [InlineData("q", 0)]
    [InlineData("q", 11)]
    public void ValidateRefuses(string query, int page)
        => Assert.Throws<ArgumentException>(() => BrowserSearchPolicy.Validate(query == "long" ? new string('a', 513) : query, page));

    [Theory]
    [InlineData("https://example.com/a?b=1")]
    [InlineData("http://1.1.1.1/")]
    [InlineData("https://[2606:4700::1]/")]
    public void PublicLinkAllowsPublicHosts(string raw) => Assert.True(BrowserSearchPolicy.PublicLink(raw, out _));

    [Theory]
    [InlineData("/relative")]
    [InlineData("ftp://example.com/")]
    [InlineData("https://u@example.com/")]
    [InlineData("https://example.com:8443/")]
    [InlineData("http://localhost/")]
    [InlineData("http://app.localhost/")]
    [InlineData("http://printer.local/")]
    [InlineData("http://intranet/")]
    [InlineData("http://localhost./")]
    [InlineData("http://printer.local./")]
    [InlineData("http://intranet./")]
    [InlineData("http://127.0.0.1/")]
    [InlineData("http://0.0.0.0/")]
    [InlineData("http://10.1.2.3/")]
    [InlineData("http://172.16.0.1/")]
    [InlineData("http://192.168.1.1/")]
    [InlineData("http://169.254.1.1/")]
    [InlineData("http://224.0.0.1/")]
    [InlineData("http://[::1]/")]
    [InlineData("http://[::]/")]
    [InlineData("http://[fe80::1]/")]
    [InlineData("http://[ff02::1]/")]
    [InlineData("http://[fd00::1]/")]
    [InlineData("http://[::ffff:192.168.1.1]/")]
    public void PublicLinkRefusesLocalPrivateAndOddLinks(string raw) => Assert.False(BrowserSearchPolicy.PublicLink(raw, out _));
}

public class BrowserAdBlockTests
{
    /// <summary>
    /// Parses a host list from text through a TextReader.
    /// </summary>
    static BrowserAdBlockRules Rules(string text) => BrowserAdBlockRules.Read(new StringReader(text));

    [Fact]
    public void PreferencesCanonicalizeDedupAndToggleSites()
    {
        // 200 spellings of the same host fold into one canonical entry: lowercased, with the
        // trailing dot dropped.
        var prefs = new BrowserAdBlockPreferences(true, [.. Enumerable.Repeat("Example.COM.", 200)]);
        Assert.Equal(["example.com"], prefs.Exceptions);
        // Allowing a site adds its canonical host; disallowing with a differently cased name
        // removes the matching entry.
        var changed = prefs.WithSiteAllowed("news.example", true).WithSiteAllowed("EXAMPLE.com", false);
        Assert.Equal(["news.example"], changed.Exceptions);
        Assert.True(changed.Enabled);
    }

    [Fact]
    public void PreferencesRefuseTooManyOrInvalidHosts()
    {
        // The limit applies to the supplied entries before duplicates collapse: 201 copies of one
        // host are refused, though 200 are accepted.
        Assert.Throws<ArgumentException>(() => new BrowserAdBlockPreferences(true, [.. Enumerable.Repeat("a.com", 201)]));
        Assert.Throws<ArgumentException>(() => new BrowserAdBlockPreferences(true, ["a.com", "bad host"]));
        // A URL is not accepted in place of a bare host name.
        Assert.Throws<ArgumentException>(() => new BrowserAdBlockPreferences().WithSiteAllowed("https://a.com", true));
    }

    [Fact]
    public void ReadSkipsCommentsAndBlanksAndCountsDistinctHosts()
        => Assert.Equal(2, Rules("# list\n\n \tAds.Example.COM. \nads.example.com\ntrack.example\n").Count);

    [Theory]
    [InlineData("# only a comment\n\n")]
    [InlineData("ads.example\nnot a host\n")]
    [InlineData("localhost\n")]
    [InlineData("10.0.0.1\n")]
    [InlineData("long")]
    [InlineData("lines")]
    [InlineData("rules")]
    public void ReadRefusesBadInput(string text)
    {
        // "long" is a 513-character name. "lines" is one rule followed by 40,000 comment lines, so
        // comment lines count toward a line limit. "rules" is 20,001 distinct hosts.
        text = text switch
        {
            "long" => new string('a', 509) + ".com",
            "lines" => "a.com\n" + string.Concat(Enumerable.Repeat("#\n", 40_000)),
            "rules" => string.Join('\n', Enumerable.Range(0, 20_001).Select(i => $"h{i}.com")),
            _ => text
        };
        // A list with no hosts, a single bad line, localhost or an IP literal fails the whole read
        // instead of being skipped.
        Assert.Throws<InvalidDataException>(() => Rules(text));
    }

    [Fact]
    public void ShouldBlockOnlyListedHostsSubresourcesOverHttp()
    {
        var rules = Rules("ads.example\n");
        // Scheme and host are matched without regard to case or a trailing dot, so this request to
        // a listed host is blocked.
        Assert.True(rules.ShouldBlock("HTTPS", "ADS.example.", false, false, true, false));
        // Matching is by exact host only, so a subdomain of a listed host is not blocked.
        Assert.False(rules.ShouldBlock("https", "x.ads.example", false, false, true, false));
    }

    [Theory]
    [InlineData("wss", false, false, true, false)]
    [InlineData("https", true, false, true, false)]
    [InlineData("https", false, true, true, false)]
    [InlineData("https", false, false, false, false)]
    [InlineData("https", false, false, true, true)]
    public void ShouldBlockSparesPagesPlayerDisabledAllowedAndOtherSchemes(string scheme, bool mainFrame, bool player, bool enabled, bool allowed)
        => Assert.False(Rules("ads.example\n").ShouldBlock(scheme, "ads.example", mainFrame, player, enabled, allowed));

    [Fact]
    public void CanonicalHostLowersAndDropsOneTrailingDot()
    {
        Assert.Equal("ab-c.com", BrowserAdBlockRules.CanonicalHost("Ab-c.COM."));
        // Three 63-character labels, three dots and a 61-character label make 253 characters. With
        // the trailing dot the input is 254 characters and is still accepted.
        var longest = string.Join('.', Enumerable.Repeat(new string('a', 63), 3)) + "." + new string('b', 61);
        Assert.Equal(longest, BrowserAdBlockRules.CanonicalHost(longest + "."));
    }

    [Theory]
    [InlineData(null)]
    [InlineData("")]
    [InlineData(".")]
    [InlineData("a..b")]
    [InlineData("-a.com")]
    [InlineData("a-.com")]
    [InlineData("a_b.com")]
    [InlineData("label64")]
    [InlineData("name254")]
    public void CanonicalHostRefusesNonLdhNames(string? host)
    {
        // "label64" has one label over 63 characters; "name254" is 254 characters without a
        // trailing dot.
        host = host switch
        {
            "label64" => new string('a', 64) + ".com",
            "name254" => string.Join('.', Enumerable.Repeat(new string('a', 63), 3)) + "." + new string('b', 62),
            _ => host
        };
        // Null, empty, a lone dot, an empty label, a leading or trailing hyphen and an underscore
        // all yield null instead of throwing.
        Assert.Null(BrowserAdBlockRules.CanonicalHost(host));
    }
}
