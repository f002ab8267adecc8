/*
 * Checks the localization catalogue against the app's own sources. The .cs files directly in the
 * app's src folder are read with comments blanked, calls to known text helpers are found by regex,
 * and their argument lists are split by bracket depth. Literals are traced through locals, foreach
 * variables, arrays, tuple elements, ternaries, switch arms and the return statements of app
 * methods, up to a fixed recursion depth. Each key found must be in every language JSON file with
 * the same placeholders, and a second test checks ClientTextCatalog's formatting and fallback.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using Gartevan.Data.Local;

namespace Gartevan.Tests;

public sealed partial class TextCatalogTests
{
    /// <summary>
    /// Each entry names a JSON file under Localization in the test output folder, and the first
    /// test loads them in this order.
    /// </summary>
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
        ["CenteredLocalButton"] = [0], ["OperationsHeading"] = [0], ["AdBlockNoticeAsync"] = [0], ["AddSourceLink"] = [2],
        // Hands its argument on as the {operation} localized argument of the sign-in notice.
        ["OpenSidebarAccountDialog"] = [0],
    };

    // Helpers that take a localized-arguments dictionary, and its position: WindowsClientText renders each value of
    // that dictionary as a key and throws when it is not one.
    static readonly Dictionary<string, int> LocalizedArgumentHelpers = new()
    {
        ["BusinessNotice"] = 2, ["SetLocalAccountNotice"] = 2, ["LocalTemplateParts"] = 2, ["SetLocalTemplateParts"] = 3,
        ["SetLocalContent"] = 3, ["WindowsClientText.Bind"] = 5,
    };

    [Fact]
    public void EveryKeyTheAppPassesIsTranslatedInEachLanguageWithItsPlaceholders()
    {
        // The count floor catches a scanner that finds almost nothing, for example after the src
        // path or a pattern stops matching. Otherwise an empty key set would pass every later
        // check.
        var keys = AppKeys();
        Assert.True(keys.Count > 500, $"only {keys.Count} keys found in the app's sources");
        var catalog = new ClientTextCatalog();
        foreach (var language in Languages)
        {
            // Reads <language>.json beside the test assembly. A missing file or invalid JSON
            // throws and fails the test.
            var file = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Localization", language + ".json")))!;
            var missing = keys.Where(key => !file.ContainsKey(key)).ToArray();
            Assert.True(missing.Length == 0, $"{language} lacks: {string.Join(" | ", missing)}");
            // This check covers every entry in the file, not only the app's keys. Placeholders are
            // compared as sorted lists, so '{a} {b}' matches '{b} {a}' but not '{a}'.
            var wrong = file.Where(x => !Placeholders(x.Key).SequenceEqual(Placeholders(x.Value))).Select(x => x.Key).ToArray();
            Assert.True(wrong.Length == 0, $"{language} placeholders differ: {string.Join(" | ", wrong)}");
            // Beyond the JSON files, every key must also be known to ClientTextCatalog itself.
            Assert.All(keys, key => Assert.True(catalog.ContainsKey(key)));
        }
        // For zh-CN the text equals its key, while zh-TW maps the same key to its own entry.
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
        // A key that is not in the catalogue comes back unchanged, and ContainsKey reports it as
        // unknown.
        Assert.Equal("服务器返回的文字", catalog.Text("ja", "服务器返回的文字"));
        Assert.False(catalog.ContainsKey("服务器返回的文字"));
        // An unknown language code and a path-shaped code both return the key unchanged.
        Assert.Equal("VPN 已连接", catalog.Text("ru", "VPN 已连接"));
        Assert.Equal("VPN 已连接", catalog.Text("../zh-TW", "VPN 已连接"));
    }

    /// <summary>
    /// Sorting the {name} tokens lets SequenceEqual compare two texts by which placeholders they
    /// use, regardless of order.
    /// </summary>
    static string[] Placeholders(string text) => [.. PlaceholderPattern().Matches(text).Select(x => x.Value).Order()];

    static HashSet<string> AppKeys()
    {
        // Walks up from the test output folder until a directory holds a Gartevan folder. Reaching
        // the filesystem root makes root null, and the next FullName access throws.
        var root = new DirectoryInfo(AppContext.BaseDirectory);
        while (!Directory.Exists(Path.Combine(root.FullName, "Gartevan"))) root = root.Parent!;
        // Ordinal comparison keeps keys that differ in any character distinct, matching how the
        // deserialized JSON dictionary compares them.
        var keys = new HashSet<string>(StringComparer.Ordinal);
        // The Comments pattern matches string literals as well as comments, so a comment marker
        // inside a string is never stripped. Only matches beginning with '/' become a space, and
        // literals are written back as they were.
        var sources = Directory.GetFiles(Path.Combine(root.FullName, "Gartevan", "src"), "*.cs")
            .Select(path => Comments().Replace(File.ReadAllText(path), x => x.Value.StartsWith('/') ? " " : x.Value)).ToArray();
        foreach (var code in sources)
        {
            foreach (var (name, positions) in Helpers)
                foreach (Match call in Calls(code, name))
                {
                    // call.Index + call.Length - 1 is the '(' that the Calls pattern ends on, so
                    // Arguments splits that call's own argument list.
                    var arguments = Arguments(code, call.Index + call.Length - 1);
                    // Positions past the call's argument count are skipped. A helper listed with
                    // [1, 2] and called with two arguments yields only its second argument.
                    foreach (var position in positions.Where(x => x < arguments.Count)) keys.UnionWith(Sources(sources, code, call.Index, arguments[position], 0));
                }
            foreach (var (name, position) in LocalizedArgumentHelpers)
                foreach (Match call in Calls(code, name))
                {
                    var arguments = Arguments(code, call.Index + call.Length - 1);
                    // Only a dictionary written inline at the call is examined. A variable passed
                    // in that position contributes no keys.
                    if (position >= arguments.Count || !arguments[position].TrimStart().StartsWith("new Dictionary<string, string>", StringComparison.Ordinal)) continue;
                    var open = arguments[position].IndexOf('{');
                    // EntryName strips the ["name"] = prefix of each initializer entry, leaving
                    // the value expression to trace as a key.
                    foreach (var entry in open < 0 ? [] : Arguments(arguments[position], open))
                        keys.UnionWith(Sources(sources, code, call.Index, EntryName().Replace(entry, ""), 0));
                }
            // Group 1 of a notice match is a lone literal or a condition with two literal arms,
            // and TopLiterals keeps the arms.
            foreach (Match notice in NoticeAssignment().Matches(code)) keys.UnionWith(TopLiterals(notice.Groups[1].Value));
        }
        return keys;
    }

    /// <summary>
    /// The lookbehind stops a name from matching inside a longer identifier. For dotted names a
    /// preceding '.' is refused too, so WindowsClientText.Get does not match within
    /// X.WindowsClientText.Get.
    /// </summary>
    static MatchCollection Calls(string code, string name) =>
        new Regex((name.Contains('.') ? @"(?<![\w.])" : @"(?<!\w)") + Regex.Escape(name) + @"\s*\(").Matches(code);

    // The literals an expression hands on: its own (ternary arms included), the arms of a switch expression in it,
    // the elements of the array or the value that a local or foreach variable it names was last given before `at`,
    // and what a method of the app that it calls returns.
    static IEnumerable<string> Sources(string[] sources, string code, int at, string expression, int depth)
    {
        var found = new List<string>(TopLiterals(expression));
        // Past depth 4 only the expression's own literals count, which bounds chains of variables
        // and methods referring to one another.
        if (depth > 4) return found;
        // A parenthesized ternary arm, as in a ? (b ? "x" : "y") : "z".
        foreach (Match arm in ParenthesizedArm().Matches(expression))
            if (Arguments(expression, arm.Index + arm.Length - 1) is [var inner]) found.AddRange(Sources(sources, code, at, inner, depth + 1));
        // Each switch arm is cut at its first '=>' and only the result side is traced, so the
        // literals in the patterns are not taken as keys.
        foreach (Match arms in SwitchBody().Matches(expression))
            foreach (var arm in Arguments(expression, arms.Index + arms.Length - 1))
            {
                var result = arm.IndexOf("=>", StringComparison.Ordinal);
                if (result >= 0) found.AddRange(Sources(sources, code, at, arm[(result + 2)..], depth + 1));
            }
        // Handles a bare name, an indexed name or name.member. For items[i].Label the groups are
        // name items, index [i] and member Label.
        var reference = Reference().Match(expression.Trim());
        if (reference.Success)
        {
            var member = reference.Groups["member"].Success ? reference.Groups["member"].Value : null;
            // Only code before `at` is searched, and the last declaration whose block is still
            // open at `at` is used, so a same-named local from a closed block is passed over.
            var declaration = Declaration(reference.Groups["name"].Value).Matches(code[..at]).LastOrDefault(x => InScope(code, x.Index, at));
            // A name with no matching declaration adds nothing beyond the literals already
            // collected.
            if (declaration is null) return found;
            // For a foreach variable the value runs to the ')' that closes the header, which is
            // the collection expression.
            var value = ValueAt(code, declaration.Index + declaration.Length, declaration.Groups["each"].Success);
            var array = ArrayOpen().Match(value);
            if (array.Success)
            {
                // A named tuple element is found by the names of the tuple type, ItemN by its number.
                var statement = code.LastIndexOfAny([';', '{', '}'], declaration.Index) + 1;
                var names = TupleNames().Match(code[statement..(declaration.Index + declaration.Length)] + array.Value);
                // index is -1 with no member, which takes every literal of each element. ItemN
                // gives N-1, and a named member gives its position in the tuple type or -1 if
                // absent. It is -2, taking nothing, when there is a member but no tuple type. For
                // (string Key, string Label)[] and .Label the index is 1.
                var index = member is null ? -1 : member.StartsWith("Item", StringComparison.Ordinal) && int.TryParse(member[4..], out var n) ? n - 1
                    : names.Success ? Array.IndexOf(names.Groups[1].Value.Split(',').Select(x => x.Trim().Split(' ')[^1]).ToArray(), member) : -2;
                // array.Length - 1 is the '{' or '[' that the ArrayOpen match ends on, so
                // Arguments splits the array's elements.
                foreach (var element in Arguments(value, array.Length - 1))
                {
                    var tuple = element.Trim();
                    if (index == -1) found.AddRange(TopLiterals(element));
                    else if (index >= 0 && tuple.StartsWith('(') && Arguments(tuple, 0) is var parts && index < parts.Count) found.AddRange(TopLiterals(parts[index]));
                }
            }
            // A variable that holds an element of another, as in var item = items[index] or foreach (var item in items).
            else if (Reference().Match(value.Trim()) is { Success: true, Groups: var inner })
                found.AddRange(Sources(sources, code, declaration.Index, inner["name"].Value
                    + (inner["index"].Success || declaration.Groups["each"].Success ? "[0]" : "") + (member is null ? "" : "." + member), depth + 1));
            else if (member is null) found.AddRange(Sources(sources, code, declaration.Index, value, depth + 1));
            return found;
        }
        // A leading call is followed into every source file that declares a method of that name,
        // overloads included.
        var invocation = Invocation().Match(expression.Trim());
        if (invocation.Success)
            foreach (var source in sources)
                foreach (Match method in MethodDeclaration(invocation.Groups[1].Value).Matches(source))
                {
                    // start is just past the '=>' or '{' of the signature and the whitespace after
                    // it.
                    var start = method.Index + method.Length;
                    // An arrow body ends at its ';'. For a block body, ValueAt with each set
                    // ignores ';' and runs to the unmatched '}', so every return inside the
                    // method, nested lambdas included, is traced.
                    if (method.Groups["arrow"].Success) found.AddRange(Sources(sources, source, start, ValueAt(source, start, false), depth + 1));
                    else
                        foreach (Match returned in Return().Matches(ValueAt(source, start, true)))
                            found.AddRange(Sources(sources, source, start, ValueAt(source, start + returned.Index + returned.Length, false), depth + 1));
                }
        return found;
    }

    // Whether code[from..to] stays inside the block it starts in, so that a local declared at `from` is still seen at `to`.
    static bool InScope(string code, int from, int to)
    {
        var depth = 0;
        // Counts braces from the declaration to the use, skipping literals. A '}' that closes more
        // than was opened means the declaring block ended first: from inside { int x = 1; } to a
        // point after it, depth reaches -1.
        for (var i = from; i < to; i++)
        {
            if (code[i] is '"' or '\'') { i = SkipLiteral(code, i) - 1; continue; }
            if (code[i] == '{') depth++;
            else if (code[i] == '}' && --depth < 0) return false;
        }
        return true;
    }

    // The expression that starts at code[start]: up to the ';' (or, for a foreach, the ')') that ends it.
    static string ValueAt(string code, int start, bool each)
    {
        var depth = 0;
        // All bracket kinds nest together. The value ends at a closing bracket never opened here
        // or, when each is false, at a top-level ';'. If nothing ends it, the rest of the text is
        // returned.
        for (var i = start; i < code.Length; i++)
        {
            if (code[i] is '"' or '\'') { i = SkipLiteral(code, i) - 1; continue; }
            if (code[i] is '(' or '[' or '{') depth++;
            else if (code[i] is ')' or ']' or '}' && --depth < 0 || code[i] == ';' && depth == 0 && !each) return code[start..i];
        }
        return code[start..];
    }

    // Splits the list that opens at code[open] (a '(', '[' or '{') by top-level commas.
    static List<string> Arguments(string code, int open)
    {
        var result = new List<string>();
        var depth = 0;
        // The scan starts on the opening bracket itself, so depth becomes 1 there. From the '(' of
        // "f(a, g(b, c))" the pieces are "a" and " g(b, c)", with leading spaces kept.
        var start = open + 1;
        for (var i = open; i < code.Length; i++)
        {
            if (code[i] is '"' or '\'') { i = SkipLiteral(code, i) - 1; continue; }
            // The commas of a generic type's arguments, as in Dictionary<string, string>, do not split.
            if (code[i] == '<' && i > 0 && char.IsLetterOrDigit(code[i - 1]) && TypeArguments().Match(code, i) is { Success: true } type) { i += type.Length - 1; continue; }
            if (code[i] is '(' or '[' or '{') depth++;
            else if (code[i] is ')' or ']' or '}' && --depth == 0) { result.Add(code[start..i]); return result; }
            else if (code[i] == ',' && depth == 1) { result.Add(code[start..i]); start = i + 1; }
        }
        // If the list never closes, only the pieces split at commas are returned.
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
            // Char, interpolated and verbatim literals are skipped whole, so only regular "..."
            // literals can become keys.
            if (c == '\'' || c == '"' && i > 0 && argument[i - 1] is '$' or '@') { i = SkipLiteral(argument, i) - 1; continue; }
            if (c == '"')
            {
                var end = SkipLiteral(argument, i);
                var literal = argument[(i + 1)..(end - 1)];
                // A literal counts only at depth 0, when it is non-empty and is not an operand of
                // ==, !=, is, case, or, and, an indexer or +, nor followed by ==, !=, => or +. In
                // x == "a" ? "b" : "c" only b and c are kept.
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
        // A raw literal ends at the next triple quote, with no escapes or holes considered.
        if (quote == '"' && string.CompareOrdinal(code, i, "\"\"\"", 0, 3) == 0) return code.IndexOf("\"\"\"", i + 3, StringComparison.Ordinal) + 3;
        var prefix = code[Math.Max(0, i - 2)..i];
        // The two characters before the quote decide the kind, so both @$"..." and $@"..." are
        // verbatim and interpolated.
        bool verbatim = prefix.EndsWith('@') || prefix == "@$", interpolated = prefix.EndsWith('$') || prefix == "$@";
        // holes counts open interpolation braces. Inside a hole, nested literals are skipped
        // recursively and braces nest, so a '}' inside a hole's string does not close it.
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
        // An unterminated literal runs to the end of the text.
        return code.Length;
    }

    [GeneratedRegex(@"""""""[\s\S]*?""""""|@""(?:[^""]|"""")*""|""(?:[^""\\\n]|\\.)*""|'(?:[^'\\\n]|\\.)*'|//[^\n]*|/\*[\s\S]*?\*/")]
    private static partial Regex Comments();

    /// <summary>
    /// Group 1 is either a lone literal or condition ? "a" : "b", where the condition may contain
    /// no ';' or quote.
    /// </summary>
    [GeneratedRegex(@"(?:[Nn]otice\s*=|(?<![\w.])(?:notice|Report|ShowNotice|ShowCurrentPageNotice)\s*\()\s*((?:[^;""]*?\?\s*)?""[^""]*""(?:\s*:\s*""[^""]*"")?)")]
    private static partial Regex NoticeAssignment();

    /// <summary>
    /// Anchored at the end of the text before a literal, so only the token just before it, after
    /// whitespace, counts.
    /// </summary>
    [GeneratedRegex(@"(==|!=|\bis|\bcase|\bor|\band|\[|\+)\s*$")]
    private static partial Regex OperandBefore();

    [GeneratedRegex(@"^\s*(==|!=|=>|\+)")]
    private static partial Regex OperandAfter();

    /// <summary>
    /// {days} and {0} match; {0:N2} does not.
    /// </summary>
    [GeneratedRegex(@"\{\w+\}")]
    private static partial Regex PlaceholderPattern();

    [GeneratedRegex(@"^\s*\[[^\]]*\]\s*=")]
    private static partial Regex EntryName();

    /// <summary>
    /// \G pins the match to the '&lt;' that Arguments is examining. Names may hold dots and ?, as
    /// in Dictionary&lt;string, int?&gt;.
    /// </summary>
    [GeneratedRegex(@"\G<[\w.?]+(?:\s*,\s*[\w.?]+)*>")]
    private static partial Regex TypeArguments();

    /// <summary>
    /// A '?' or ':' followed by '(' marks a parenthesized ternary arm, and the match ends on that
    /// '('.
    /// </summary>
    [GeneratedRegex(@"[?:]\s*\(")]
    private static partial Regex ParenthesizedArm();

    [GeneratedRegex(@"\bswitch\s*\{")]
    private static partial Regex SwitchBody();

    /// <summary>
    /// Accepts row.Title or items[i] but not a.b.c or items[i + 1], since the index holds only word
    /// characters and at most one member is allowed.
    /// </summary>
    [GeneratedRegex(@"^(?<name>[A-Za-z_]\w*)(?<index>\[\w+\])?(?:\.(?<member>\w+))?$")]
    private static partial Regex Reference();

    [GeneratedRegex(@"^([A-Za-z_]\w*)\s*\(")]
    private static partial Regex Invocation();

    /// <summary>
    /// Recognizes new[] {, new T[] {, a tuple array new (..)[] { and a collection expression [ at
    /// the start of a value.
    /// </summary>
    [GeneratedRegex(@"^(?:new\s*(?:\([^)]*\)|\w+)?\s*\[\]\s*\{|\[)")]
    private static partial Regex ArrayOpen();

    /// <summary>
    /// Needs at least two elements of the form 'Type name', each type being a single word, followed
    /// by [].
    /// </summary>
    [GeneratedRegex(@"\(((?:\s*\w+\s+\w+\s*,)+\s*\w+\s+\w+\s*)\)\s*\[\]")]
    private static partial Regex TupleNames();

    [GeneratedRegex(@"\breturn\s+")]
    private static partial Regex Return();

    /// <summary>
    /// Matches a foreach (var name in header, or name = after a word, ']', ')', '&gt;' or '?' plus
    /// whitespace, as in string name = or (string, int)[] name =. The lookahead rejects == and
    /// =&gt;.
    /// </summary>
    static Regex Declaration(string name) => new(@"(?<each>\bforeach\s*\(\s*var\s+" + name + @"\s+in\s+)|[\w\])>?]\s+" + name + @"\s*=(?![=>])\s*");

    /// <summary>
    /// A return-type character, the name, a parameter list with no nested parentheses or braces,
    /// then =&gt; or {. Trailing whitespace is consumed so the match ends where the body begins.
    /// </summary>
    static Regex MethodDeclaration(string name) => new(@"[\w>\]?]\s+" + name + @"\s*\([^;{}()]*\)\s*(?:(?<arrow>=>)|\{)\s*");
}
