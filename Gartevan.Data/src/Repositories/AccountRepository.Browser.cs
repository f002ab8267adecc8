using System.Text.Json;
using Gartevan.Data.Local;
using Gartevan.Data.Network;
using Gartevan.Domain.Entities;

namespace Gartevan.Data.Repositories;

/// <summary>
/// The browser's calls in the account's name: the search template, BYD search with its consent, and the assist
/// tools (translate, image description, voice input, support question) with theirs.
///
/// Consent comes first. A search is refused here, before anything is sent, unless this session has recorded
/// the user's consent to web search (and to the summary when one is asked for) with the service. An assist
/// request is refused unless this machine holds the user's consent to the tool's purpose and version: it is kept
/// in the secure store under "browser-assist-consent" as JSON {uid: {purpose: {"version", "granted"}}}, written
/// only after the service recorded it, and a withdrawal is kept here before it is sent, so a withdrawal whose
/// sending failed still blocks uploads. The service keeps its own record (PUT/GET/DELETE
/// /api/account/consents/{purpose}) and refuses a tool without it.
///
/// Wire: PUT /app/v1/browser/search/consent {"web", "ai"}; GET /app/v1/browser/search?q=&amp;page=&amp;summary=
/// answers {"items": [{"title", "url", "snippet"}], "suggestions", "has_more", "ai_status", "answer":
/// {"text", "source_indexes"}|null} (source indexes are 1-based within items); POST /app/v1/browser/assist
/// {"task", "text", "target", "media" (base64)} answers {"text"}, or 2011 while another of the account's requests
/// is running; GET /api/desktop/search-config answers {"search_template"}. The service answers a request without
/// its consent with 1002, reason "consent".
/// </summary>
public sealed partial class AccountRepository
{
    private const string AssistConsentName = "browser-assist-consent";
    private readonly SemaphoreSlim assistConsentGate = new(1, 1);
    private SearchConsent? searchConsent;

    /// <summary>The address bar's search template: the user's choice, else the service's, else the built-in one.</summary>
    public Task<string> BrowserSearchTemplateAsync(CancellationToken ct) =>
        SearchTemplateResolver.ResolveAsync(BrowserSettings.Load(), () => Client.GetAsync("/api/desktop/search-config", ct), ct);

    /// <summary>
    /// Records consent to web search and to the AI summary for <paramref name="uid"/>'s session of
    /// <paramref name="generation"/> (InvalidOperationException when that is no longer the session). A narrower
    /// choice takes effect here before it is sent.
    /// </summary>
    public async Task SetBrowserSearchConsentAsync(bool webConsent, bool aiConsent, string uid, int generation, CancellationToken ct)
    {
        lock (sync)
        {
            CheckOwner(uid, generation);
            searchConsent = searchConsent is { } held && held.Uid == uid && held.Generation == generation
                ? held with { Web = held.Web && webConsent, Ai = held.Ai && aiConsent } : null;
        }
        await SessionSendAsync(HttpMethod.Put, "/app/v1/browser/search/consent", new { web = webConsent, ai = aiConsent }, generation, null, ct);
        lock (sync)
            if (Current?.Uid == uid && SessionGeneration == generation) searchConsent = new SearchConsent(uid, generation, webConsent, aiConsent);
    }

    /// <summary>
    /// One page (1–10) of BYD search for <paramref name="query"/>, with the AI summary when <paramref name="summary"/>.
    /// Refused before sending without recorded consent; a reply with a link that is not public or a source index
    /// outside the items is refused as invalid (InvalidDataException).
    /// </summary>
    public async Task<BrowserSearchResponse> BrowserSearchAsync(string query, int page, bool summary, string uid, int generation, CancellationToken ct)
    {
        BrowserSearchPolicy.Validate(query, page);
        lock (sync)
        {
            CheckOwner(uid, generation);
            if (searchConsent is not { Web: true } held || held.Uid != uid || held.Generation != generation || (summary && !held.Ai))
                throw new InvalidOperationException("请先明确同意网页检索。");
        }
        var path = $"{BrowserSearchPolicy.SearchPath}?q={Uri.EscapeDataString(query)}&page={page}&summary={(summary ? "true" : "false")}";
        var response = ApiJson.Read<BrowserSearchResponse>(await SessionSendAsync(HttpMethod.Get, path, null, generation, null, ct));
        if (response.Items is null || response.Suggestions is null || response.AIStatus is null
            || response.Items.Any(x => x?.Title is null || x.Snippet is null || x.Url is null || !BrowserSearchPolicy.PublicLink(x.Url.OriginalString, out _))
            || response.Answer is { } answer && (answer.Text is null || answer.SourceIndexes is null || answer.SourceIndexes.Any(i => i < 1 || i > response.Items.Count)))
            throw new InvalidDataException("Invalid search reply.");
        return response;
    }

    /// <summary>Whether the signed-in user's consent to <paramref name="task"/>'s purpose is held here and by the service.</summary>
    public async Task<bool> BrowserAssistConsentAsync(string task, CancellationToken ct)
    {
        var (purpose, version, _) = BrowserAssistPolicy.Consent(task);
        var uid = Current?.Uid;
        if (uid is null || !HeldConsent(await ReadAssistConsentsAsync(ct), uid, purpose, version)) return false;
        return (await Client.ContentConsentAsync(purpose)).State == "granted";
    }

    /// <summary>
    /// Gives or withdraws consent to <paramref name="task"/>'s purpose for the session of <paramref name="generation"/>.
    /// A grant is kept here once the service recorded it; a withdrawal is kept here first, then sent.
    /// </summary>
    public async Task SetBrowserAssistConsentAsync(string task, bool granted, int generation, CancellationToken ct)
    {
        var (purpose, version, _) = BrowserAssistPolicy.Consent(task);
        string uid;
        lock (sync)
        {
            if (generation != SessionGeneration || Current is null) throw new InvalidOperationException("登录状态已变化，请重试");
            uid = Current.Uid;
        }
        var path = "/api/account/consents/" + Uri.EscapeDataString(purpose);
        if (!granted) await EditAssistConsentsAsync(uid, purpose, new AssistConsent(version, false), ct);
        await SessionSendAsync(granted ? HttpMethod.Put : HttpMethod.Delete, path, granted ? new { version } : null, generation, null, ct);
        if (granted) await EditAssistConsentsAsync(uid, purpose, new AssistConsent(version, true), ct);
    }

    /// <summary>
    /// Runs one assist tool for the session of <paramref name="generation"/> and returns its answer. The input
    /// must pass <see cref="BrowserAssistPolicy.Validate"/> (ArgumentException); without consent held here it is
    /// refused before sending with BrowserAssistLocalException.
    /// </summary>
    public async Task<string> BrowserAssistAsync(string task, string? text, string? target, byte[]? media, int generation, CancellationToken ct)
    {
        BrowserAssistPolicy.Validate(task, text, target, media);
        var (purpose, version, _) = BrowserAssistPolicy.Consent(task);
        var uid = Current?.Uid ?? throw new InvalidOperationException("登录状态已变化，请重试");
        if (!HeldConsent(await ReadAssistConsentsAsync(ct), uid, purpose, version))
            throw new BrowserAssistLocalException("请阅读并同意本项内容处理说明后继续。");
        var body = new { task, text, target, media = media is null ? null : Convert.ToBase64String(media) };
        var reply = await SessionSendAsync(HttpMethod.Post, "/app/v1/browser/assist", body, generation, null, ct);
        return reply.GetProperty("text").GetString() ?? throw new InvalidDataException("Invalid assist reply.");
    }

    /// <summary>
    /// After the service's consent to <paramref name="purpose"/> was withdrawn: forgets the voice-input consent kept
    /// here when that is the purpose. True when one was kept and is now gone.
    /// </summary>
    public async Task<bool> ResetVoiceInputConsentForPurposeAsync(string purpose, CancellationToken ct)
    {
        if (purpose != BrowserAssistPolicy.Consent("transcribe").Purpose || Current?.Uid is not { } uid) return false;
        return await EditAssistConsentsAsync(uid, purpose, null, ct);
    }

    private void CheckOwner(string uid, int generation)
    {
        if (Current?.Uid != uid || generation != SessionGeneration) throw new InvalidOperationException("登录状态已变化，请重试");
    }

    private static bool HeldConsent(Dictionary<string, Dictionary<string, AssistConsent>> all, string uid, string purpose, string version) =>
        all.TryGetValue(uid, out var own) && own.TryGetValue(purpose, out var held) && held.Granted && held.Version == version;

    private async Task<Dictionary<string, Dictionary<string, AssistConsent>>> ReadAssistConsentsAsync(CancellationToken ct)
    {
        var data = await secure.ReadAsync(AssistConsentName, ct);
        return data is null ? [] : JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, AssistConsent>>>(data, ApiJson.Options)
            ?? throw new InvalidDataException("Assist consent is damaged.");
    }

    /// <summary>Sets (or with null removes) one kept consent; true when something changed.</summary>
    private async Task<bool> EditAssistConsentsAsync(string uid, string purpose, AssistConsent? value, CancellationToken ct)
    {
        await assistConsentGate.WaitAsync(ct);
        try
        {
            var all = await ReadAssistConsentsAsync(ct);
            var own = all.TryGetValue(uid, out var held) ? held : all[uid] = [];
            var changed = value is null ? own.Remove(purpose) : !own.TryGetValue(purpose, out var old) || old != value;
            if (value is not null) own[purpose] = value;
            if (changed) await secure.WriteAsync(AssistConsentName, JsonSerializer.SerializeToUtf8Bytes(all, ApiJson.Options), ct);
            return changed;
        }
        finally { assistConsentGate.Release(); }
    }

    private sealed record SearchConsent(string Uid, int Generation, bool Web, bool Ai);

    private sealed record AssistConsent(string Version, bool Granted);
}
