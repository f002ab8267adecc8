// Stand-in for the service's HTTP API: the browser's search (over the small document list in
// search-documents.json, which it loads at start), its search config, the consent records of search and of the
// assist tools, and the assist tools themselves, computed from the input in place of the model service behind them,
// which cannot be had. It also serves generated files, with and without range support, for the download queue.
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Gartevan.Stubs.ApiServer;

public sealed partial class ApiState
{
    /// <summary>The address bar's default search template the search config hands out.</summary>
    public string SearchTemplate { get; set; } = "https://duckduckgo.com/?q={query}";
    /// <summary>Whether summaries are offered at all, and how many each account may have a day.</summary>
    public bool SummaryEnabled { get; set; } = true;
    public int SummaryQuota { get; set; } = 20;
    /// <summary>How long an assist request takes (a model takes a while; zero answers at once).</summary>
    public TimeSpan AssistDelay { get; set; } = TimeSpan.Zero;
    /// <summary>Consent to web search and to the summary, by account.</summary>
    public Dictionary<string, (bool Web, bool Ai)> SearchConsents { get; } = [];
    public Dictionary<(string Uid, DateOnly Day), int> SummaryUsage { get; } = [];
    /// <summary>Accounts with an assist request running: a second one is refused with 2011.</summary>
    public HashSet<string> AssistRunning { get; } = [];
    /// <summary>Every file request, with its Range header ("" when none), in order.</summary>
    public List<(string Path, string Range)> FileRequests { get; } = [];
    public IReadOnlyList<SearchDocument> Documents { get; } = SearchDocument.Load();
}

public sealed record SearchDocument(string Title, string Url, string Text)
{
    public static IReadOnlyList<SearchDocument> Load() =>
        JsonSerializer.Deserialize<List<SearchDocument>>(File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "search-documents.json")),
            new JsonSerializerOptions(JsonSerializerDefaults.Web)) ?? [];

    public string[] Sentences => Text.Split([". ", "。"], StringSplitOptions.RemoveEmptyEntries);
}

public static class BrowserEndpoints
{
    public record SearchConsentBody(bool Web, bool Ai);
    public record ConsentBody(string Version);
    public record AssistBody(string Task, string? Text, string? Target, string? Media);

    private const int PageSize = 3;
    private static readonly Dictionary<string, string> Purposes = new()
    {
        ["translate"] = "web_translation", ["vision"] = "vision_processing", ["transcribe"] = "voice_input", ["support"] = "ai_processing",
    };

    public static void Map(WebApplication app)
    {
        app.MapGet("/api/desktop/search-config", (ApiState state) => { lock (state.Sync) return Results.Json(new { search_template = state.SearchTemplate }); });

        app.MapPut("/app/v1/browser/search/consent", (SearchConsentBody body, HttpRequest request, ApiState state) =>
            state.WithSession(request, (account, _) => { state.SearchConsents[account.Uid] = (body.Web, body.Ai); return Results.NoContent(); }));

        app.MapGet("/app/v1/browser/search", (string? q, int? page, bool? summary, HttpRequest request, ApiState state) =>
            state.WithSession(request, (account, _) => Search(state, account, q ?? "", page ?? 1, summary == true)));

        app.MapPut("/api/account/consents/{purpose}", (string purpose, ConsentBody body, HttpRequest request, ApiState state) =>
            !Purposes.ContainsValue(purpose) || string.IsNullOrEmpty(body.Version) ? ApiReplies.Invalid("不支持的用途")
                : state.WithSession(request, (account, _) => { state.Consents[(account.Uid, purpose)] = "granted"; return Results.NoContent(); }));

        app.MapPost("/app/v1/browser/assist", async (AssistBody body, HttpRequest request, ApiState state) =>
        {
            string? uid = null;
            var refused = state.WithSession(request, (account, _) =>
            {
                if (!Purposes.TryGetValue(body.Task, out var purpose)) return ApiReplies.Invalid("不支持的工具");
                if (state.Consents.GetValueOrDefault((account.Uid, purpose)) != "granted") return ApiReplies.Error(403, 1002, "请先同意本项内容处理", "consent");
                if (!state.AssistRunning.Add(account.Uid)) return ApiReplies.RateLimited(TimeSpan.FromSeconds(1));
                uid = account.Uid;
                return Results.Empty;
            });
            if (uid is null) return refused;
            try
            {
                await Task.Delay(state.AssistDelay, request.HttpContext.RequestAborted);
                var answer = Assist(state, body);
                return answer is null ? ApiReplies.Invalid("内容无法处理") : Results.Json(new { text = answer });
            }
            finally { lock (state.Sync) state.AssistRunning.Remove(uid); }
        });

        app.MapGet("/files/{name}", (string name, long? size, int? delayMs, HttpContext context, ApiState state) => ServeFile(context, state, name, size ?? 65536, delayMs ?? 0, true));
        app.MapGet("/files/plain/{name}", (string name, long? size, int? delayMs, HttpContext context, ApiState state) => ServeFile(context, state, name, size ?? 65536, delayMs ?? 0, false));
    }

    /// <summary>Documents scored by how often the query's words occur (a title hit counts three times), paged by three.</summary>
    private static IResult Search(ApiState state, Account account, string query, int page, bool summary)
    {
        if (string.IsNullOrWhiteSpace(query) || query.Length > 2048 || page is < 1 or > 10) return ApiReplies.Invalid("请输入关键词");
        var consent = state.SearchConsents.GetValueOrDefault(account.Uid);
        if (!consent.Web) return ApiReplies.Error(403, 1002, "请先同意网页检索", "consent");
        if (summary && !consent.Ai) return ApiReplies.Error(403, 1002, "请先同意来源摘要", "consent");
        var terms = Words(query).Where(t => t.Length > 0).Distinct().ToArray();
        var hits = state.Documents
            .Select(d => (Doc: d, Score: terms.Sum(t => 3 * Count(d.Title, t) + Count(d.Text, t))))
            .Where(x => x.Score > 0).OrderByDescending(x => x.Score).Select(x => x.Doc).ToList();
        var items = hits.Skip((page - 1) * PageSize).Take(PageSize).ToList();
        string status = "off";
        object? answer = null;
        if (summary)
        {
            var key = (account.Uid, DateOnly.FromDateTime(state.Now.UtcDateTime));
            if (!state.SummaryEnabled) status = "disabled";
            else if (state.SummaryUsage.GetValueOrDefault(key) >= state.SummaryQuota) status = "quota_exceeded";
            else
            {
                status = "ok";
                if (items.Count > 0)
                {
                    state.SummaryUsage[key] = state.SummaryUsage.GetValueOrDefault(key) + 1;
                    answer = new
                    {
                        text = string.Join(" ", items.Select((d, i) => $"{d.Sentences[0].TrimEnd('.', '。')} [{i + 1}]")),
                        source_indexes = Enumerable.Range(1, items.Count).ToArray(),
                    };
                }
            }
        }
        return Results.Json(new
        {
            items = items.Select(d => new { title = d.Title, url = d.Url, snippet = Snippet(d, terms) }),
            suggestions = hits.Select(d => d.Title).Take(5),
            has_more = hits.Count > page * PageSize,
            ai_status = status,
            answer,
        });
    }

    private static string[] Words(string text) => Regex.Split(text.ToLowerInvariant(), @"[^\p{L}\p{Nd}]+");

    private static int Count(string text, string term)
    {
        int count = 0, at = 0;
        while ((at = text.IndexOf(term, at, StringComparison.OrdinalIgnoreCase)) >= 0) { count++; at += term.Length; }
        return count;
    }

    private static string Snippet(SearchDocument document, string[] terms) =>
        document.Sentences.FirstOrDefault(s => terms.Any(t => s.Contains(t, StringComparison.OrdinalIgnoreCase))) ?? document.Sentences[0];

    /// <summary>What stands in for the model: an answer worked out from the input itself; null when it cannot be read.</summary>
    private static string? Assist(ApiState state, AssistBody body)
    {
        byte[]? media;
        try { media = body.Media is null ? null : Convert.FromBase64String(body.Media); }
        catch (FormatException) { return null; }
        switch (body.Task)
        {
            case "translate" when !string.IsNullOrWhiteSpace(body.Text) && !string.IsNullOrEmpty(body.Target):
                return $"[{body.Target}] {body.Text.Trim()}";
            case "vision" when media is { Length: > 0 }:
                return ImageSize(media) is var (format, width, height) ? $"{format} 图片，{width} × {height} 像素，{media.Length / 1024.0:0.#} KB。" : null;
            case "transcribe" when media is { Length: >= 44 }:
                return Recording(media);
            case "support" when !string.IsNullOrWhiteSpace(body.Text):
                var terms = Words(body.Text).Where(t => t.Length > 1).ToArray();
                var best = state.Documents.MaxBy(d => terms.Sum(t => Count(d.Title, t) * 3 + Count(d.Text, t)));
                return best is not null && terms.Sum(t => Count(best.Title, t) + Count(best.Text, t)) > 0
                    ? $"{Snippet(best, terms)}（参考：{best.Title}）" : "暂时没有找到相关说明，请在客服中心提交问题。";
            default:
                return null;
        }
    }

    private static (string, int, int)? ImageSize(byte[] data)
    {
        if (data.Length >= 24 && data[0] == 137 && data[1] == 80 && data[2] == 78 && data[3] == 71)
            return ("PNG", BigEndian(data, 16), BigEndian(data, 20));
        if (data.Length >= 30 && Encoding.ASCII.GetString(data, 0, 4) == "RIFF" && Encoding.ASCII.GetString(data, 8, 4) == "WEBP")
        {
            var chunk = Encoding.ASCII.GetString(data, 12, 4);
            if (chunk == "VP8X") return ("WebP", 1 + (data[24] | data[25] << 8 | data[26] << 16), 1 + (data[27] | data[28] << 8 | data[29] << 16));
            if (chunk == "VP8L") return ("WebP", 1 + (data[21] | (data[22] & 0x3F) << 8), 1 + (data[22] >> 6 | data[23] << 2 | (data[24] & 0x0F) << 10));
            if (chunk == "VP8 ") return ("WebP", (data[26] | data[27] << 8) & 0x3FFF, (data[28] | data[29] << 8) & 0x3FFF);
            return null;
        }
        // JPEG: walk the markers to the first start-of-frame, which holds height then width.
        for (int at = 2; data.Length >= 4 && data[0] == 0xFF && data[1] == 0xD8 && at + 9 < data.Length;)
        {
            if (data[at] != 0xFF) return null;
            var marker = data[at + 1];
            if (marker is >= 0xC0 and <= 0xCF and not 0xC4 and not 0xC8 and not 0xCC)
                return ("JPEG", data[at + 7] << 8 | data[at + 8], data[at + 5] << 8 | data[at + 6]);
            at += 2 + (data[at + 2] << 8 | data[at + 3]);
        }
        return null;
    }

    private static int BigEndian(byte[] data, int at) => data[at] << 24 | data[at + 1] << 16 | data[at + 2] << 8 | data[at + 3];

    /// <summary>The recording's length and loudness, read from its 16-bit samples.</summary>
    private static string? Recording(byte[] wav)
    {
        for (int at = 12; at + 8 <= wav.Length;)
        {
            var length = (int)Math.Min(BitConverter.ToUInt32(wav, at + 4), (uint)(wav.Length - at - 8));
            if (Encoding.ASCII.GetString(wav, at, 4) == "data")
            {
                double sum = 0;
                for (int i = at + 8; i + 1 < at + 8 + length; i += 2) sum += Math.Pow(BitConverter.ToInt16(wav, i) / 32768.0, 2);
                var samples = length / 2;
                var level = samples == 0 || sum == 0 ? double.NegativeInfinity : 10 * Math.Log10(sum / samples);
                return level < -60 ? $"录音 {samples / 16000.0:0.0} 秒，没有识别到语音。" : $"录音 {samples / 16000.0:0.0} 秒，平均音量 {level:0} dBFS。";
            }
            at += 8 + length + (length & 1);
        }
        return null;
    }

    /// <summary>
    /// A generated file of <paramref name="size"/> bytes, its content fixed by its name. With range support it
    /// names its version (ETag) and answers "Range: bytes=N-" (or N-M) with 206 unless If-Range names another
    /// version; without it, it always sends the whole file. <paramref name="delayMs"/> slows each 16 KB.
    /// </summary>
    private static async Task ServeFile(HttpContext context, ApiState state, string name, long size, int delayMs, bool ranges)
    {
        var request = context.Request;
        var response = context.Response;
        var range = request.Headers.Range.ToString();
        lock (state.Sync) state.FileRequests.Add((request.Path.Value ?? "", range));
        if (size is < 0 or > 64 << 20) { response.StatusCode = 400; return; }
        var seed = name.Aggregate(17, (h, c) => h * 31 + c);
        var etag = $"\"{seed:x8}-{size}\"";
        long start = 0, end = size - 1;
        if (ranges)
        {
            response.Headers.AcceptRanges = "bytes";
            response.Headers.ETag = etag;
            var ifRange = request.Headers.IfRange.ToString();
            if (range.StartsWith("bytes=", StringComparison.Ordinal) && !range.Contains(',') && (ifRange.Length == 0 || ifRange == etag))
            {
                var bounds = range[6..].Split('-');
                if (bounds.Length != 2 || !long.TryParse(bounds[0], out start) || start >= size)
                {
                    response.StatusCode = 416;
                    response.Headers.ContentRange = $"bytes */{size}";
                    return;
                }
                if (bounds[1].Length > 0 && long.TryParse(bounds[1], out var last)) end = Math.Min(last, size - 1);
                response.StatusCode = 206;
                response.Headers.ContentRange = $"bytes {start}-{end}/{size}";
            }
        }
        response.ContentType = "application/octet-stream";
        response.ContentLength = end - start + 1;
        var buffer = new byte[16384];
        for (var at = start; at <= end;)
        {
            var count = (int)Math.Min(buffer.Length, end - at + 1);
            for (var i = 0; i < count; i++) buffer[i] = (byte)((at + i) * 131 + seed + ((at + i) >> 9));
            await response.Body.WriteAsync(buffer.AsMemory(0, count), context.RequestAborted);
            await response.Body.FlushAsync(context.RequestAborted);
            at += count;
            if (delayMs > 0 && at <= end) await Task.Delay(delayMs, context.RequestAborted);
        }
    }
}
