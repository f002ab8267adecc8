using System.Text.Json;
using System.Text.RegularExpressions;
using Gartevan.Data.Local;

namespace Gartevan.Tests;

public sealed partial class TextCatalogTests
{
    static readonly string[] Languages = ["zh-CN", "zh-TW", "en", "es", "ja", "ko"];

    // The app's text helpers and which argument of each is a catalogue key (found by following
    // every helper that passes its parameter on to WindowsClientText).
    static readonly Dictionary<string, int[]> Helpers = new()
    {
        ["L"] = [0], ["Loc"] = [0], ["LocalText"] = [0], ["LocalButton"] = [0], ["LocalDesignAction"] = [0],
        ["LocalBusinessButton"] = [0], ["LocalTemplate"] = [0], ["LocalTemplateParts"] = [0], ["LocalBrowserToolText"] = [0],
        ["WindowsClientText.Get"] = [0], ["WindowsClientText.Copy"] = [0], ["SetLocalAccountNotice"] = [0], ["BusinessNotice"] = [0],
        ["LocalBadge"] = [0], ["LocalActionRow"] = [0], ["LocalAccountError"] = [0], ["BrowserLocalText.Text"] = [0], ["AddCard"] = [0],
        ["RefreshNotice"] = [0], ["ShowInfo"] = [0], ["ShowNotice"] = [0], ["item"] = [0], ["LabeledControl"] = [0, 1], ["ShowAccountInfo"] = [0, 1],
        ["Tile"] = [1, 2], ["row"] = [1, 2], ["ActionIcon"] = [1], ["AddNodeFilter"] = [2], ["NodeRow"] = [7], ["StyleExpiryDialog"] = [1],
        ["SetLocalText"] = [1], ["SetLocalTemplate"] = [1], ["SetLocalTemplateParts"] = [1], ["SetLocalContent"] = [1], ["SetLocalHeader"] = [1],
        ["SetLocalPlaceholder"] = [1], ["SetLocalDialogTitle"] = [1], ["SetLocalDialogPrimary"] = [1], ["SetLocalDialogClose"] = [1],
        ["SetLocalToolTip"] = [1], ["SetLocalAutomationName"] = [1], ["SetLocalToolNotice"] = [1], ["WindowsClientText.Bind"] = [1],
        ["WindowsClientText.SetText"] = [1], ["BrowserLocalText.Content"] = [1], ["BrowserLocalText.SetText"] = [1],
        ["BrowserLocalText.Placeholder"] = [1], ["BrowserLocalText.Header"] = [1], ["BrowserLocalText.IconLabel"] = [1], ["BrowserLocalText.Menu"] = [1],
    };

    [Fact]
    public void EveryKeyTheAppPassesIsTranslatedInEachLanguageWithItsPlaceholders()
    {
        var keys = AppKeys();
        Assert.True(keys.Count > 500, $"only {keys.Count} keys found in the app's sources");
        var catalog = new ClientTextCatalog();
        foreach (var language in Languages)
        {
            var file = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Localization", language + ".json")))!;
            var missing = keys.Where(key => !file.ContainsKey(key)).ToArray();
            Assert.True(missing.Length == 0, $"{language} lacks: {string.Join(" | ", missing)}");
            var wrong = file.Where(x => !Placeholders(x.Key).SequenceEqual(Placeholders(x.Value))).Select(x => x.Key).ToArray();
            Assert.True(wrong.Length == 0, $"{language} placeholders differ: {string.Join(" | ", wrong)}");
            Assert.All(keys, key => Assert.True(catalog.ContainsKey(key)));
        }
        Assert.Equal("付款暂未完成", catalog.Text("zh-CN", "付款暂未完成"));
        Assert.Equal("付款暫未完成", catalog.Text("zh-TW", "付款暂未完成"));
    }

    [Fact]
    public void FormatFillsNamedValuesAndMissingEntriesFallBackToTheKey()
    {
        var catalog = new ClientTextCatalog();
        // Extra values are ignored and a value is never re-read as a placeholder.
        Assert.Equal("{minutes} min 5 s left", catalog.Format("en", "剩余 {minutes} 分 {seconds} 秒", new Dictionary<string, string> { ["seconds"] = "5", ["bonus"] = "1" }));
        Assert.Equal("30 days + {days} bonus days", catalog.Format("en", "{days} 天 + 赠送 {bonus} 天", new Dictionary<string, string> { ["days"] = "30", ["bonus"] = "{days}" }));
        Assert.Equal("服务器返回的文字", catalog.Text("ja", "服务器返回的文字"));
        Assert.False(catalog.ContainsKey("服务器返回的文字"));
        Assert.Equal("VPN 已连接", catalog.Text("ru", "VPN 已连接"));
        Assert.Equal("VPN 已连接", catalog.Text("../zh-TW", "VPN 已连接"));
    }

    static string[] Placeholders(string text) => [.. PlaceholderPattern().Matches(text).Select(x => x.Value).Order()];

    static HashSet<string> AppKeys()
    {
        var root = new DirectoryInfo(AppContext.BaseDirectory);
        while (!Directory.Exists(Path.Combine(root.FullName, "001_Gartevan"))) root = root.Parent!;
        var keys = new HashSet<string>(StringComparer.Ordinal);
        foreach (var path in Directory.GetFiles(Path.Combine(root.FullName, "001_Gartevan", "src"), "*.cs"))
        {
            var code = Comments().Replace(File.ReadAllText(path), x => x.Value.StartsWith('/') ? " " : x.Value);
            foreach (var (name, positions) in Helpers)
                foreach (Match call in new Regex((name.Contains('.') ? @"(?<![\w.])" : @"(?<!\w)") + Regex.Escape(name) + @"\s*\(").Matches(code))
                {
                    var arguments = Arguments(code, call.Index + call.Length - 1);
                    foreach (var position in positions.Where(x => x < arguments.Count)) keys.UnionWith(TopLiterals(arguments[position]));
                }
            foreach (Match notice in NoticeAssignment().Matches(code)) keys.UnionWith(TopLiterals(notice.Groups[1].Value));
        }
        return keys;
    }

    // Splits the argument list that opens at code[open] == '(' by top-level commas.
    static List<string> Arguments(string code, int open)
    {
        var result = new List<string>();
        var depth = 0;
        var start = open + 1;
        for (var i = open; i < code.Length; i++)
        {
            if (code[i] is '"' or '\'') { i = SkipLiteral(code, i) - 1; continue; }
            if (code[i] is '(' or '[' or '{') depth++;
            else if (code[i] is ')' or ']' or '}' && --depth == 0) { result.Add(code[start..i]); return result; }
            else if (code[i] == ',' && depth == 1) { result.Add(code[start..i]); start = i + 1; }
        }
        return result;
    }

    // Plain literals of an argument outside nested calls, without the operands of comparisons
    // and concatenations (those are not keys as written).
    static IEnumerable<string> TopLiterals(string argument)
    {
        var depth = 0;
        for (var i = 0; i < argument.Length; i++)
        {
            var c = argument[i];
            if (c == '\'' || c == '"' && i > 0 && argument[i - 1] is '$' or '@') { i = SkipLiteral(argument, i) - 1; continue; }
            if (c == '"')
            {
                var end = SkipLiteral(argument, i);
                var literal = argument[(i + 1)..(end - 1)];
                if (depth == 0 && literal.Length > 0 && !OperandBefore().IsMatch(argument[..i]) && !OperandAfter().IsMatch(argument[end..]))
                    yield return Regex.Unescape(literal);
                i = end - 1;
                continue;
            }
            if (c is '(' or '[' or '{') depth++;
            else if (c is ')' or ']' or '}') depth--;
        }
    }

    // Index after the literal that starts at code[i]; holes of interpolated strings may hold literals.
    static int SkipLiteral(string code, int i)
    {
        var quote = code[i];
        if (quote == '"' && string.CompareOrdinal(code, i, "\"\"\"", 0, 3) == 0) return code.IndexOf("\"\"\"", i + 3, StringComparison.Ordinal) + 3;
        var prefix = code[Math.Max(0, i - 2)..i];
        bool verbatim = prefix.EndsWith('@') || prefix == "@$", interpolated = prefix.EndsWith('$') || prefix == "$@";
        var holes = 0;
        for (var j = i + 1; j < code.Length; j++)
        {
            if (holes > 0)
            {
                if (code[j] is '"' or '\'') j = SkipLiteral(code, j) - 1;
                else if (code[j] == '{') holes++;
                else if (code[j] == '}') holes--;
            }
            else if (interpolated && code[j] == '{') { if (code[j + 1] == '{') j++; else holes++; }
            else if (!verbatim && code[j] == '\\') j++;
            else if (code[j] == quote) { if (verbatim && j + 1 < code.Length && code[j + 1] == '"') j++; else return j + 1; }
        }
        return code.Length;
    }

    [GeneratedRegex(@"""""""[\s\S]*?""""""|@""(?:[^""]|"""")*""|""(?:[^""\\\n]|\\.)*""|'(?:[^'\\\n]|\\.)*'|//[^\n]*|/\*[\s\S]*?\*/")]
    private static partial Regex Comments();

    [GeneratedRegex(@"(?:[Nn]otice\s*=|(?<![\w.])(?:notice|Report|ShowNotice|ShowCurrentPageNotice|Toast)\s*\()\s*((?:[^;""]*?\?\s*)?""[^""]*""(?:\s*:\s*""[^""]*"")?)")]
    private static partial Regex NoticeAssignment();

    [GeneratedRegex(@"(==|!=|\bis|\bcase|\bor|\band|\[|\+)\s*$")]
    private static partial Regex OperandBefore();

    [GeneratedRegex(@"^\s*(==|!=|=>|\+)")]
    private static partial Regex OperandAfter();

    [GeneratedRegex(@"\{\w+\}")]
    private static partial Regex PlaceholderPattern();
}
